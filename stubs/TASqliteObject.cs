// Stand-in for the SQL Server provider's table and view node, on SQLite: record counts, filter
// checks and the SQL literals that sync scripts are written with.
using System;
using System.Globalization;
using System.Text;
using Mono.Data.Sqlite;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.Stubs
{
    /// <summary>
    /// A table or a view of a SQLite file.
    /// </summary>
    public class TASqliteObject : TAObjectWithColumns
    {
        private readonly SQLObject m_itemType;

        public TASqliteObject(SQLObject itemType)
        {
            m_itemType = itemType;
        }

        public override SQLObject ItemType
        {
            get { return m_itemType; }
        }

        private string QualifiedName
        {
            get { return Container.NameQuoted + "." + NameQuoted; }
        }

        public override string GetQueryForRecordCount(string whereClause)
        {
            return "SELECT COUNT(*) FROM " + QualifiedName + (string.IsNullOrEmpty(whereClause) ? string.Empty : " WHERE " + whereClause);
        }

        /// <summary>
        /// The filter is valid when SQLite runs a query with it.
        /// </summary>
        public override bool CheckCustomFilter(string filterText, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                Connection.ExecuteQuery("SELECT 1 FROM " + QualifiedName + " WHERE " + filterText + " LIMIT 0");
                return true;
            }
            catch (SqliteException e)
            {
                errorMessage = e.Message;
                return false;
            }
        }

        public override object GetDataObject(string Key)
        {
            return Columns[Key];
        }

        protected override string StatementDelimiter
        {
            get { return ";"; }
        }

        /// <summary>
        /// Writes the value as a SQL literal.
        /// </summary>
        protected override void ConvertDataToSQLString(object data, TAColumn targetColumn, ScriptKeeper sk)
        {
            string literal;
            if (data == null)
                literal = "NULL";
            else if (data is bool)
                literal = (bool)data ? "1" : "0";
            else if (data is byte[])
                literal = "X'" + BitConverter.ToString((byte[])data).Replace("-", string.Empty) + "'";
            else if (data is DateTime)
                literal = quote(((DateTime)data).ToString(targetColumn.GetCompatibleType() == CommonDatatype.Date
                    ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture));
            else if (data is DateTimeOffset)
                literal = quote(((DateTimeOffset)data).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture));
            else if (data is double)
                literal = ((double)data).ToString("R", CultureInfo.InvariantCulture);
            else if (data is float)
                literal = ((float)data).ToString("R", CultureInfo.InvariantCulture);
            else if (data is string && isNumber(targetColumn.GetCompatibleType()))
                // as in SQL Server, a text value goes into a numeric column only as a number
                literal = Convert.ToDecimal(data, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            else if (data is string || data is Guid || data is TimeSpan)
                literal = quote(Convert.ToString(data, CultureInfo.InvariantCulture));
            else
                literal = Convert.ToString(data, CultureInfo.InvariantCulture);
            sk.Write(literal);
        }

        private static bool isNumber(CommonDatatype type)
        {
            return type == CommonDatatype.Integer || type == CommonDatatype.Decimal || type == CommonDatatype.Float;
        }

        private static string quote(string text)
        {
            return "'" + text.Replace("'", "''") + "'";
        }
    }
}
