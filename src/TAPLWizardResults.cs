/*
 * Keeps the summary shown for one compared table or view: the pair's name, entity type, the pair
 * itself, an error message, and six row counts copied from its comparison result. The main
 * constructor reads the counts from pair.DataDiff unless error is set, and the default constructor
 * gives an empty entry with zero counts.
 */
using System;

using Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.PL
{
	/// <summary>
	/// TAPairLine used for representing
	/// </summary>
	public class TAPLWizardResults
	{
		//databaseName
		string m_Name;

		int m_Equal;
		int m_Different;
		int m_TargetOnly;
		int m_SourceOnly;
		int m_SourceConflicted;
		int m_TargetConflicted;

		//Type of object (Database or Schema)
		SQLObject m_Type;

		//reference to tableORview
		TAPairObjectWithColumns m_PairTableOrView;
		string m_ErrorMessage = string.Empty;

		/// <summary>
		/// pair must not be null, since its PairName and EntityType are always read, and its
		/// DataDiff as well when error is false.
		/// </summary>
		public TAPLWizardResults(TAPairObjectWithColumns pair, bool error, string errorMessage)
		{
			//copy values
			m_Name = pair.PairName;

			if (!error)
			{
				m_Equal = pair.DataDiff.RCounts.RowsEquals;
				m_Different = pair.DataDiff.RCounts.RowsModified;
				m_TargetOnly = pair.DataDiff.RCounts.RowsTargetOnly;
				m_SourceOnly = pair.DataDiff.RCounts.RowsSourceOnly;
				// Conflict counts come from the row counts of the source and target conflict sets,
				// not from RCounts.
				m_SourceConflicted = pair.DataDiff.SourceConflict.RowCount;
				m_TargetConflicted = pair.DataDiff.TargetConflict.RowCount;
			}
			else
			{
				// With error set, DataDiff is never read and one chained assignment sets every
				// count to -1, so an errored entry differs from one with real zero counts.
				m_Equal =
				m_Different =
				m_TargetOnly =
				m_SourceOnly =
				m_SourceConflicted =
				m_TargetConflicted = -1;
			}

			m_Type = pair.EntityType;

			m_PairTableOrView = pair;
			// The message is stored as given in both cases, so it may be non-empty even when error
			// is false.
			m_ErrorMessage = errorMessage;
		}

		public TAPLWizardResults()
		{
			m_Name = string.Empty;
			m_Equal = 0;
			m_Different = 0;
			m_TargetOnly = 0; 
			m_SourceOnly = 0;
			m_SourceConflicted = 0; 
			m_TargetConflicted = 0;
			m_Type = SQLObject.Unknown;
			m_ErrorMessage = string.Empty; 
			// The default entry has no pair, so PairTable returns null until it is set.
			m_PairTableOrView = null; 
		}

		/// <summary>
		/// Name
		/// </summary>
		public string Name
		{
			get { return m_Name; }
			set
			{
				if (m_Name != value)
					m_Name = value;
			}
		}

		
		/// <summary>
		/// Equal
		/// </summary>
		public int Equal
		{
			get { return m_Equal; }
			set
			{
				if (m_Equal != value)
					m_Equal = value;
			}
		}

		/// <summary>
		/// Different
		/// </summary>
		public int Different
		{
			get { return m_Different; }
			set
			{
				if (m_Different != value)
					m_Different = value;
			}
		}

		/// <summary>
		/// Only in Source
		/// </summary>
		public int SourceOnly
		{
			get { return m_SourceOnly; }
			set
			{
				if (m_SourceOnly != value)
					m_SourceOnly = value;
			}
		}

		/// <summary>
		/// Only in Target
		/// </summary>
		public int TargetOnly
		{
			get { return m_TargetOnly; }
			set
			{
				if (m_TargetOnly != value)
					m_TargetOnly = value;
			}
		}

		/// <summary>
		/// Source Conflicted
		/// </summary>
		public int SourceConflicted
		{
			get { return m_SourceConflicted; }
			set
			{
				if (m_SourceConflicted != value)
					m_SourceConflicted = value;
			}
		}

		/// <summary>
		/// Target Conflicted
		/// </summary>
		public int TargetConflicted
		{
			get { return m_TargetConflicted; }
			set
			{
				if (m_TargetConflicted != value)
					m_TargetConflicted = value;
			}
		}

		/// <summary>
		/// ErrorMessage
		/// </summary>
		public string ErrorMessage
		{
			get { return m_ErrorMessage; }
			set { m_ErrorMessage = value; }
		}

		/// <summary>
		/// TableOrView
		/// </summary>
		public TAPairObjectWithColumns PairTable
		{
			get { return m_PairTableOrView; }
			set { m_PairTableOrView = value; }
		}

		/// <summary>
		/// EntityType
		/// </summary>
		public SQLObject EntityType
		{
			get { return m_Type; }
			set { m_Type = value; }
		}

	}
}
