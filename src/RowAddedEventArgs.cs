using System;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// Raised by a DataKeeper for each row it stores.
    /// </summary>
    public class RowAddedEventArgs : EventArgs
    {
        public RowAddedEventArgs(int rowIndex, object[] row)
        {
            RowIndex = rowIndex;
            Row = row;
        }

        public int RowIndex { get; private set; }
        public object[] Row { get; private set; }
    }
}
