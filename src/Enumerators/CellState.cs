/*
 * Cell comparison states; NotEqual is first, so default(CellState) reads as NotEqual.
 */
namespace Quest.DataCompare.PL.Enumerators
{
    public enum CellState
    {
        NotEqual,
        Equal,
        NotCompared,
        EqualOptionally,
        NotComparedOptionally
    }
}
