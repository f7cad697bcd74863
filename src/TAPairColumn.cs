using System;
namespace Quest.DataCompare.PL
{
	/// <summary>
	/// Only captions and flags are serialized; Source and Target come back as null after
	/// deserialization.
	/// </summary>
	[Serializable]
	public class TAPairColumn
	{
		public TAPairColumn()
		{
		}

		/// <summary>
		/// Caption for Source column in PairName.
		/// </summary>
		public string CaptionSource
		{
			get{return m_CaptionSource;}
			set{m_CaptionSource = value;}
		}
		/// <summary>
		/// Caption for Target column in PairName.
		/// </summary>
		public string CaptionTarget
		{
			get{return m_CaptionTarget;}
			set{m_CaptionTarget = value;}
		}
		/// <summary>
		/// Need To Compare.
		/// </summary>
		public bool NeedCompare
		{
			get{return m_NeedCompare;}
			set{m_NeedCompare = value;}
		}
		/// <summary>
		/// Is Key Column.
		/// </summary>
		public bool IsKeyColumn
		{
			get{return m_IsKeyColumn;}
			set{m_IsKeyColumn = value;}
		}
		/// <summary>
		/// Pair name.
		/// </summary>
		public string PairName
		{
			// Example: captions "ID" and "CUST_ID" give "ID - CUST_ID".
			get{return m_CaptionSource + " - " + m_CaptionTarget;}
		}
		/// <summary>
		/// Source TAColumn.
		/// </summary>
		public TAColumn Source
		{
			get{return m_Source;}
			set
			{
				// Setting a column also overwrites its caption with the column name; clearing it
				// clears the caption.
				if (value != null)
				{
					m_Source = value;
					m_CaptionSource = value.Name;
				}
				else
				{
					m_Source = null;
					m_CaptionSource = null;
				}
			}
		}
		/// <summary>
		/// Target TAColumn.
		/// </summary>
		public TAColumn Target
		{
			get{return m_Target;}
			set
			{
				if (value != null)
				{
					m_Target = value;
					m_CaptionTarget = value.Name;
				}
				else
				{
					m_Target = null;
					m_CaptionTarget = null;
				}
			}
		}

		private bool m_NeedCompare = false;
		private bool m_IsKeyColumn = false;
		private string m_CaptionSource = null;
		private string m_CaptionTarget = null;

		[NonSerialized]
		private TAColumn m_Source = null;

		[NonSerialized]
		private TAColumn m_Target = null;

	}
}
