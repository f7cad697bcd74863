namespace Quest.DataCompare.PL.DataCompareOptions
{
    /// <summary>
    /// Where a sync script begins and commits its transactions.
    /// </summary>
    public enum TranType
    {
        NoTransactions,
        EachTableInTransaction,
        EachNOperationsInTransaction,
        WholeScriptInTransaction
    }
}
