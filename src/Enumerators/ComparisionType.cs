/*
 * Byte-backed comparison categories; Comparision is explicitly zero and the others follow in
 * sequence.
 */
namespace Quest.DataCompare.PL.Enumerators
{
    public enum ComparisionType : byte
    {
        Comparision = 0,

        Convertable,

        Uncomparion,

        StringTypesDifferLength
    }
}
