/*
 * Describes a chosen sheet range for comparison: name, start and finish rows and columns, an
 * action code and a list of key columns. The full constructor snapshots these values into a clone.
 * IsDefaultValueSheet compares against that snapshot and RestoreDefaultRange copies it back, so
 * edits to the range can be detected and undone.
 */
using System;
using System.Collections;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// This class store information about selected sheets in Excel Workbook of compared table
    /// </summary>
    public class DataSheets : ICloneable
    {
        string _sheetName;
        int _startRow, _finishRow, _startColumn, _finishColumn, _selectedAction;
        /// <summary>
        /// Set only by the full constructor; the parameterless constructor and Clone leave it null,
        /// so IsDefaultValueSheet and RestoreDefaultRange work only on objects made with the full
        /// constructor.
        /// </summary>
        DataSheets _originalDataSheets;//store default border row
        ArrayList _keyColumns; //Store key columns which are selected in sheets

        public DataSheets( string sheetName, int startRow, int finishRow, int startColumn, int finishColumn, int selectedAction)
        {
            _sheetName = sheetName;
            _startRow = startRow;
            _startColumn = startColumn;
            _finishRow = finishRow;
            _finishColumn = finishColumn;
            _selectedAction = selectedAction;
            _keyColumns = new ArrayList();
            // Cloning after every field is assigned makes the snapshot hold the starting values,
            // including an empty key list.
            _originalDataSheets = (DataSheets)this.Clone();
        }

        /// <summary>
        /// Leaves every field at its default: null name and key list, zero range and action.
        /// </summary>
        public DataSheets()
        {
        }

        public string SheetName
        {
            get { return _sheetName; }
            set { _sheetName = value; }
        }

        public ArrayList KeyColumns
        {
            get { return _keyColumns; }
            set { _keyColumns = value; }
        }

        public int StartRow
        {
            get { return _startRow; }
            set { _startRow = value; }
        }

        public int FinishRow
        {
            get { return _finishRow; }
            set { _finishRow = value; }
        }

        public int StartColumn
        {
            get { return _startColumn; }
            set { _startColumn = value; }
        }

        public int FinishColumn
        {
            get { return _finishColumn; }
            set { _finishColumn = value; }
        }

        public int SelectedAction
        {
            get { return _selectedAction; }
            set { _selectedAction = value; }
        }

        #region ICloneable Members

        /// <summary>
        /// Copies the range and action and builds a new key list, so changes to either list do not
        /// show in the other; entries are read as int, so a non-int entry in KeyColumns throws
        /// InvalidCastException.
        /// </summary>
        public object Clone()
        {
            DataSheets dataSheets = new DataSheets();
            dataSheets.SheetName = this._sheetName;
            dataSheets.StartColumn = this._startColumn;
            dataSheets.FinishColumn = this._finishColumn;
            dataSheets.StartRow = this._startRow;
            dataSheets.FinishRow = this._finishRow;
            dataSheets.SelectedAction = this._selectedAction;
            dataSheets.KeyColumns = new ArrayList();
            foreach (int inx in this._keyColumns)
            {
                dataSheets.KeyColumns.Add(inx);
            }            
            
            return dataSheets;
        }

        /// <summary>
        /// Compares only the four range bounds and the action; sheet name and key columns do not
        /// affect the result.
        /// </summary>
        public bool IsDefaultValueSheet()
        {
            return (this.StartRow == _originalDataSheets.StartRow
                && this.StartColumn == _originalDataSheets.StartColumn
                && this.FinishRow == _originalDataSheets.FinishRow
                && this.FinishColumn == _originalDataSheets.FinishColumn
                && this.SelectedAction == _originalDataSheets.SelectedAction);
        }

        public void RestoreDefaultRange()
        {
            _startRow = _originalDataSheets._startRow;
            _startColumn = _originalDataSheets._startColumn;
            _finishRow = _originalDataSheets._finishRow;
            _finishColumn = _originalDataSheets._finishColumn;
            _selectedAction = _originalDataSheets._selectedAction;
        }
        #endregion
    }
}
