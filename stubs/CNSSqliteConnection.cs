// Stand-in for the SQL Server provider's connection: the SQL Server client cannot be had here,
// so this one opens a SQLite file (ConnectParams.DataSource) through Mono.Data.Sqlite.
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.Stubs
{
    /// <summary>
    /// Connection to one SQLite file; its database is always "main".
    /// </summary>
    public class CNSSqliteConnection : CNSConnection
    {
        public CNSSqliteConnection()
        {
        }

        /// <summary>
        /// A missing file fails instead of being created.
        /// </summary>
        public override void Connect()
        {
            Disconnect();
            SqliteConnection connection = new SqliteConnection("Data Source=" + DataSource + ";FailIfMissing=True");
            connection.Open();
            m_idbConnection = connection;
        }

        public override DbCommand CreateDbCommand(string query)
        {
            // SQL Server's "SELECT TOP n ...", which the library writes for a row limit, runs as
            // SQLite's "SELECT ... LIMIT n".
            Match top = Regex.Match(query, @"^SELECT TOP (\d+) ");
            if (top.Success)
                query = "SELECT " + query.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            return new SqliteCommand(query, (SqliteConnection)m_idbConnection);
        }

        public override DataTable ExecuteQuery(string cmdText, SortedList slParameters)
        {
            if (!Connected)
                Connect();
            using (DbCommand command = CreateDbCommand(cmdText))
            {
                if (slParameters != null)
                {
                    foreach (DictionaryEntry parameter in slParameters)
                        ((SqliteCommand)command).Parameters.AddWithValue((string)parameter.Key, parameter.Value);
                }
                // Filled by hand: DataTable.Load asks for column metadata that pragma functions lack.
                DataTable table = new DataTable();
                using (DbDataReader reader = command.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                        table.Columns.Add(reader.GetName(i), typeof(object));
                    object[] values = new object[reader.FieldCount];
                    while (reader.Read())
                    {
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                }
                return table;
            }
        }

        public override void ExecuteNonQuery(string cmdText, IDbTransaction tran)
        {
            if (!Connected)
                Connect();
            using (DbCommand command = CreateDbCommand(cmdText))
            {
                command.Transaction = (DbTransaction)tran;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Databases and schemas are both the attached databases of the file.
        /// </summary>
        public override ArrayList GetList(SQLObject type)
        {
            ArrayList list = new ArrayList();
            if (type != SQLObject.Database && type != SQLObject.Databases && type != SQLObject.Schema && type != SQLObject.Schemas)
                return list;
            foreach (DataRow row in ExecuteQuery("SELECT name FROM pragma_database_list").Rows)
                list.Add(row["name"]);
            return list;
        }
    }
}
