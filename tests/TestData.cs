/*
 * Shared helpers for the data compare tests. TestData owns a temporary folder per instance,
 * holding the SQLite files made by NewDb and a cache subfolder where Compare keeps its row files.
 * Root joins two database files into a TAPLRoot with its table list filled. The two Rows helpers
 * turn query results or DataKeeper rows into "|"-joined strings for assertions. TestProgress
 * stands in for a progress display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.CommonThings;
using Quest.DataCompare.PL.DataCompareOptions;
using Quest.DataCompare.PL.Progress;
using Quest.DataCompare.Stubs;

namespace Quest.DataCompare.PL.Tests
{
    /// <summary>
    /// Records what the library reports to a progress object.
    /// </summary>
    public class TestProgress : ICommandProgress
    {
        /// <summary>
        /// Holds every message the library reports, in order; only SetMessage and SetStepInterval
        /// record anything.
        /// </summary>
        public List<string> Messages = new List<string>();
        public int StepMax;
        public void SetCaption(string caption) { }
        public void SetMessage(string message) { Messages.Add(message); }
        public void SetDescription(string description) { }
        public void SetIndexInterval(int min, int max) { }
        /// <summary>
        /// Keeps only the latest upper bound.
        /// </summary>
        public void SetStepInterval(int min, int max) { StepMax = max; }
        public int CurrentIndex { get; set; }
        public int CurrentStep { get; set; }
    }

    /// <summary>
    /// SQLite files made by each test, and a TAPLRoot over two of them, as an application joins it.
    /// </summary>
    public class TestData : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "dctest_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Compare passes this folder to FillResults for its keeper files.
        /// </summary>
        public string Cache { get { return Path.Combine(Folder, "cache"); } }

        public TestData()
        {
            Directory.CreateDirectory(Folder);
        }

        public void Dispose()
        {
            // Deletes recursively, so the database files and the cache go with the folder.
            Directory.Delete(Folder, true);
        }

        public string NewDb(string name, params string[] statements)
        {
            string path = Path.Combine(Folder, name + ".db");
            // Opening a SQLite connection creates the file when it does not exist, so the
            // statements build a new database.
            Execute(path, statements);
            return path;
        }

        public static void Execute(string path, params string[] statements)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                foreach (string statement in statements)
                    new SqliteCommand(statement, connection).ExecuteNonQuery();
            }
        }

        public static List<string> Rows(string path, string query)
        {
            List<string> rows = new List<string>();
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                using (SqliteDataReader reader = new SqliteCommand(query, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        // string.Join writes a DBNull value as an empty string, so a NULL column
                        // shows as nothing between separators.
                        rows.Add(string.Join("|", values));
                    }
                }
            }
            return rows;
        }

        public static TAPLRoot Root(string source, string target)
        {
            TAPLRoot root = new TAPLRoot();
            root.SourceServer = new TASqliteServer(source);
            root.TargetServer = new TASqliteServer(target);
            // Servers are refreshed before the table list, and AutoMapping then fills TableList,
            // which Pair searches by source table caption.
            root.RefreshServers(new TestProgress(), null);
            root.RefreshTablelist(true, true);
            root.AutoMapping();
            return root;
        }

        public static TAPairObjectWithColumns Pair(TAPLRoot root, string name)
        {
            // Returns null when no pair has that source name.
            return root.TableList.Find(p => p.CaptionSourceTable == name);
        }

        public System.Collections.ArrayList Compare(TAPLRoot root, ComparisionOptions options = null,
            ICommandProgress progress = null, EventHandler<RowAddedEventArgs> rowAdded = null, int rowLimit = -1)
        {
            // Keeper files land in Cache, which StreamScriptAndCleanUp later expects
            // DeleteDataKeeperFiles to remove.
            return root.FillResults(null, new CompareTypesOptions(), options ?? new ComparisionOptions(), Cache,
                null, progress, null, rowAdded, false, rowLimit);
        }

        /// <summary>
        /// The data values of every row of a keeper, joined by "|" (the sync column left out).
        /// </summary>
        public static List<string> Rows(DataKeeper dk)
        {
            List<string> rows = new List<string>();
            // Starts at column 1 when the keeper has a sync column, so only data values appear.
            int first = dk.SyncColumnExist ? 1 : 0;
            for (int i = 0; i < dk.RowCount; i++)
            {
                DKRow row = dk.GetRow(i);
                List<string> values = new List<string>();
                for (int c = first; c < dk.Columns.Count; c++)
                    values.Add(Convert.ToString(row[c]));
                rows.Add(string.Join("|", values));
            }
            return rows;
        }
    }
}
