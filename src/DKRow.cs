namespace Quest.DataCompare.PL
{
	/// <summary>
	/// Quasi-row for datakeeper. 
	/// Can be used for access of values by index of column.
	/// Done for a big perfomance improvement of access on row.
	/// </summary>
	public class DKRow
	{
		private object[] m_row;
		private DataKeeper m_dk;
		private int m_rowIndex;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="dk">parent DataKeeper</param>
		/// <param name="row">array of value</param>
		public DKRow(DataKeeper dk, object[] row, int rowIndex)
		{
			m_dk = dk;
			m_row = row;
			m_rowIndex = rowIndex;
		}

		/// <summary>
		/// Item by index.
		/// </summary>
		public object this[int index]
		{
			// With a sync column, index 0 is the checkbox held by the DataKeeper and data values
			// sit one slot lower, so index 1 reads m_row[0].
			get 
			{
				//boolean column is always hardcoded to first index
				if (m_dk.SyncColumnExist && index == 0)
				{
					return m_dk.IsRowChecked(m_rowIndex);
				}
				//shift value indexes if needed
				if (m_dk.SyncColumnExist)
				{
					index--;
				}
				//retun value by index
				return m_row[index];
			}
			// Only the checkbox can be written, and only when a sync column exists; every other
			// assignment is ignored and m_row never changes.
			set
			{
				//if we have synch. column - we must set
				//value in our datakeeper to reflect our change
				if (m_dk.SyncColumnExist)
				{
					// The value must be a bool; any other type throws InvalidCastException.
					m_dk.CheckRow((bool)value, m_rowIndex);
				}
			}
		}

		/// <summary>
		/// Item by column name. Must be avoided for improving of perfomance. 
		/// </summary>
		public object this[string sName]
		{
			get 
			{ 
				// The sync column is matched by name before the lookup because its checkbox state
				// is not stored in m_row.
				if ( sName == m_dk.SyncColumnName )
				{
					return m_dk.IsRowChecked(m_rowIndex);
				}
				int index = m_dk.Columns.GetIndexByName(sName);
				// GetIndexByName counts the sync column, so the index is shifted down by one to
				// address m_row.
				return m_row[m_dk.SyncColumnExist ? index - 1 : index];
			}
			set
			{
				if ( sName == m_dk.SyncColumnName )
				{
					m_dk.CheckRow((bool)value, m_rowIndex);
				}
			}
		}

	}

}
