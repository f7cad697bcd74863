/*
 * Copies every setting of an existing column pair and adds one unique name for each side; these
 * names are fixed at construction and are read-only.
 */
namespace Quest.DataCompare.PL
{
	internal class TAPairColumnWithUniqueNames : TAPairColumn
	{
		public TAPairColumnWithUniqueNames (TAPairColumn pcPairColumn, string sUniqueSourceName, string sUniqueTargetName)
		{
			Source = pcPairColumn.Source;
			Target = pcPairColumn.Target;
			NeedCompare = pcPairColumn.NeedCompare;
			IsKeyColumn = pcPairColumn.IsKeyColumn;
			// Captions are copied after Source and Target, because those setters overwrite
			// captions with the column names.
			CaptionSource = pcPairColumn.CaptionSource;
			CaptionTarget = pcPairColumn.CaptionTarget;
			m_UniqueSourceName = sUniqueSourceName;
			m_UniqueTargetName = sUniqueTargetName;
		}

		public string UniqueSourceName
		{
			get	{return m_UniqueSourceName;}
		}

		public string UniqueTargetName
		{
			get	{return m_UniqueTargetName;}
		}

		private string m_UniqueSourceName = null;
		private string m_UniqueTargetName = null;
	}
}
