/*
 * Holds one on/off flag for each comparison outcome: equal, source-only, target-only, modified and
 * conflict. The constructor sets each flag from its matching argument.
 */
namespace Quest.DataCompare.PL
{
	/// <summary>
	/// Grouping data to compare
	/// </summary>
	public struct DataToCompare
	{
		public bool CmpEquals;
		public bool CmpSourceOnly;
		public bool CmpTargetOnly;
		public bool CmpModified;
		public bool CmpConflict;
		public DataToCompare(bool equals, bool sourceOnly, bool targetOnly, bool modified, bool conflict)
		{
			CmpEquals = equals;
			CmpSourceOnly = sourceOnly;
			CmpTargetOnly = targetOnly;
			CmpModified = modified;
			CmpConflict = conflict;
		} 
	}
}
