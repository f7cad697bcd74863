namespace Quest.DataCompare.PL
{
    /// <summary>
    /// Row counts of a compare, or of a generated script. Fields, so they can be passed by ref.
    /// </summary>
    public class RowCounts
    {
        public int RowsEquals;
        public int RowsSourceOnly;
        public int RowsTargetOnly;
        public int RowsModified;
        public int RowsSourceConflict;
        public int RowsTargetConflict;

        public RowCounts()
        {
        }

        public RowCounts(int rowsEquals, int rowsSourceOnly, int rowsTargetOnly, int rowsModified,
            int rowsSourceConflict, int rowsTargetConflict)
        {
            RowsEquals = rowsEquals;
            RowsSourceOnly = rowsSourceOnly;
            RowsTargetOnly = rowsTargetOnly;
            RowsModified = rowsModified;
            RowsSourceConflict = rowsSourceConflict;
            RowsTargetConflict = rowsTargetConflict;
        }
    }
}
