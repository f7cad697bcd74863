/*
 * Flag-style column states: each nonzero value is a single bit, so states can be OR-combined.
 */
namespace Quest.DataCompare.PL
{
    public enum ColumnStatus
    {
        None = 0x0,
        Sync = 0x1,
        Key = 0x2,
        Source = 0x4,
        Target = 0x8,
        Compared = 0x10,
        ConflictType = 0x20,
        Differ = 0x40
    }
}
