namespace Quest.DataCompare.PL
{
	/// <summary>
	/// Two names are equal only when both schema and object name match exactly, case-sensitively,
	/// with null matching null.
	/// </summary>
	public class CNSFullName
	{
		public CNSFullName()
		{
		}

		public CNSFullName(string sSchemaName, string sObjectName)
		{
			m_sSchemaName = sSchemaName;
			m_sObjectName = sObjectName;
		}

		/// <summary>
		/// Compares schema and object name with another full name.
		/// </summary>
		/// <returns>true if both parts are equal</returns>
		public virtual bool IsEquals(CNSFullName cnsFullName)
		{
			// A null argument is never equal, even when both parts of this name are null.
			if (cnsFullName == null) return false;
			return m_sSchemaName == cnsFullName.m_sSchemaName && m_sObjectName == cnsFullName.m_sObjectName;
		}

		protected string m_sSchemaName;
		protected string m_sObjectName;
		/// <summary>
		/// Schema name
		/// </summary>
		public string Schema
		{
			get { return m_sSchemaName; }
			set { m_sSchemaName = value; }
		}
		/// <summary>
		/// Name
		/// </summary>
		public string Name
		{
			get { return m_sObjectName; }
			set { m_sObjectName = value; }
		}

	}
}
