// Stand-in for the SQL Server provider's server node: SQL Server cannot be had here, so this
// one serves a SQLite file through CNSSqliteConnection.
using System;
using Mono.Data.Sqlite;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.Stubs
{
    /// <summary>
    /// A SQLite file seen as a server with one database, "main".
    /// </summary>
    public class TASqliteServer : TAServer
    {
        public TASqliteServer(string fileName)
        {
            Connection = new CNSSqliteConnection();
            ConnectParams parameters = new ConnectParams();
            parameters.DataSource = fileName;
            parameters.CurrentDB = "main";
            Connection.SetConnectionOptions(parameters);
        }

        public override string Quote(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        public override ServerType ServerType
        {
            get { return ServerType.SqlServer; }
        }

        protected override TADatabase newDbObject()
        {
            return new TASqliteDatabase();
        }

        public override string BeginTranStatement
        {
            get { return "BEGIN TRANSACTION;"; }
        }

        public override string CommitStatement
        {
            get { return "COMMIT TRANSACTION;"; }
        }

        public override bool IsSpecificSqlException(Exception e)
        {
            return e is SqliteException;
        }
    }
}
