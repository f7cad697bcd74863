// Stand-in for the SQL Server provider's column node: maps the declared (SQL Server) type names
// of SQLite columns to the library's common types.
using System.Text.RegularExpressions;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.Stubs
{
    /// <summary>
    /// A column of a SQLite table or view, typed by its declared type.
    /// </summary>
    public class TASqliteColumn : TAColumn
    {
        private readonly string m_nativeTypeName;
        private readonly CommonDatatype m_type;
        private readonly bool m_identity;
        private int m_length;

        public TASqliteColumn(string nativeTypeName)
        {
            m_nativeTypeName = nativeTypeName;
            // For example "nvarchar(20)" is a String of length 20, "int identity" an identity Integer.
            Match match = Regex.Match(nativeTypeName.ToLowerInvariant(), @"^\s*(\w+)\s*(?:\(\s*(\d+))?");
            m_identity = Regex.IsMatch(nativeTypeName, @"\bidentity\b", RegexOptions.IgnoreCase);
            m_type = mapType(match.Groups[1].Value);
            if (match.Groups[2].Success)
                m_length = int.Parse(match.Groups[2].Value);
        }

        private static CommonDatatype mapType(string baseType)
        {
            switch (baseType)
            {
                case "int": case "integer": case "bigint": case "smallint": case "tinyint":
                    return CommonDatatype.Integer;
                case "bit":
                    return CommonDatatype.Bool;
                case "decimal": case "numeric": case "money":
                    return CommonDatatype.Decimal;
                case "float": case "real":
                    return CommonDatatype.Float;
                case "char": case "varchar": case "nchar": case "nvarchar": case "text":
                    return CommonDatatype.String;
                case "datetime": case "datetime2": case "smalldatetime":
                    return CommonDatatype.DateTime;
                case "date":
                    return CommonDatatype.Date;
                case "time":
                    return CommonDatatype.TimeSpan;
                case "datetimeoffset":
                    return CommonDatatype.DateTimeWithZone;
                case "uniqueidentifier":
                    return CommonDatatype.GUID;
                case "binary": case "varbinary": case "image": case "blob":
                    return CommonDatatype.BLOB;
                case "timestamp": case "rowversion":
                    return CommonDatatype.Timestamp;
                case "xml":
                    return CommonDatatype.XML;
                default:
                    return CommonDatatype.Unsupported;
            }
        }

        public override int Length
        {
            get { return m_length; }
            set { m_length = value; }
        }

        public override string NativeTypeName
        {
            get { return m_nativeTypeName; }
        }

        public override bool IsTypeSupported
        {
            get { return m_type != CommonDatatype.Unsupported; }
        }

        public override CommonDatatype GetCompatibleType()
        {
            return m_type;
        }

        public override bool CanUseAsKeyColumn()
        {
            return IsTypeSupported && m_type != CommonDatatype.BLOB && m_type != CommonDatatype.XML;
        }

        public override bool IsTypeBlob()
        {
            return m_type == CommonDatatype.BLOB;
        }

        public override bool IsTypeTimestamp()
        {
            return m_type == CommonDatatype.Timestamp;
        }

        public override bool IsTypeGUID()
        {
            return m_type == CommonDatatype.GUID;
        }

        public override bool IsActualForIgnoreCase()
        {
            return m_type == CommonDatatype.String;
        }

        public override bool IsActualForIgnoreWhitespace()
        {
            return m_type == CommonDatatype.String;
        }

        public override bool IsActualForIgnoreIdentity()
        {
            return m_identity;
        }

        public override string GetStringForSelect(string uniqueName)
        {
            return NameQuotedForSelect + " AS " + uniqueName;
        }

        /// <summary>
        /// Orders as the target column's type when the two types differ, so both sides of a key
        /// come in the same order.
        /// </summary>
        public override string GetStringForOrderBy(string uniqueName, CommonDatatype targetColumnDataType)
        {
            if (targetColumnDataType == m_type)
                return uniqueName;
            switch (targetColumnDataType)
            {
                case CommonDatatype.Integer:
                case CommonDatatype.Bool:
                    return "CAST(" + uniqueName + " AS INTEGER)";
                case CommonDatatype.Decimal:
                case CommonDatatype.Float:
                    return "CAST(" + uniqueName + " AS REAL)";
                default:
                    return "CAST(" + uniqueName + " AS TEXT)";
            }
        }
    }
}
