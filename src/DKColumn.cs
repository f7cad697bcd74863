/*
 * Extends DataColumn with two integer properties, MaxLength and MaxLengthRowIndex, which start at
 * zero and hold whatever callers assign.
 */
using System;
using System.Data;

namespace Quest.DataCompare.PL
{
    public class DKColumn : System.Data.DataColumn
    {
        public DKColumn(string columnName, System.Type dataType)
            : base(columnName, dataType)
        {
        }
        public Int32 MaxLength
        {
            get;
            set;
        }

        public Int32 MaxLengthRowIndex
        {
            get;
            set;
        }
    }
}
