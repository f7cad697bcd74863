/*
 * Row-selection modes for scripting; Default is first, so it equals zero.
 */
namespace Quest.DataCompare.PL.DataCompareOptions
{
    public enum RowsScriptType
    {
        Default,
        PercentsFromTop,
        RecordsFromTop,
        EachNRecord,
        RecordsPerTable
    }
}
