namespace Quest.DataCompare.PL.DataCompareOptions
{
    /// <summary>
    /// How a sync script is written, and what the last generation wrote.
    /// </summary>
    public class SynchOptions
    {
        public bool SchemaQualify { get; set; }
        public bool ScriptHeader { get; set; }
        public bool ScriptUseDatabase { get; set; }
        public bool DisableTriggers { get; set; }
        public bool DisableForeignKeys { get; set; }
        public bool DropCreatePrimaryKeysIndexesUniqueConstraints { get; set; }
        public TranType TransactionType { get; set; }
        /// <summary>
        /// Statements per transaction for EachNOperationsInTransaction.
        /// </summary>
        public int NStatements { get; set; }
        public RowsScriptType ExtractionType { get; set; }
        /// <summary>
        /// N records, N percent, every N-th record or N records per table, by ExtractionType.
        /// </summary>
        public int ExtractionNumber { get; set; }

        public RowCounts GeneratedRowCounts { get; set; }
        public long GeneratedScriptSize { get; set; }
        public long ScriptSizeInMemory { get; set; }
    }
}
