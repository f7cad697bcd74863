/*
 * Two conflict kinds; Duplicate is zero, so it is the default value.
 */
namespace Quest.DataCompare.PL.Enumerators
{
    public enum ConflictTypes
    {
        Duplicate,
        CannotCompare
    }
}
