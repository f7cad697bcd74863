/*
 * Runs whole compare-and-synchronize cycles between two SQLite files made for each test. compared
 * builds the source and target databases, joins them through TestData.Root, compares them and
 * checks every difference row. generate writes a sync script to sync.sql, and execute connects to
 * the side being changed, runs the script and returns the error text, which is empty on success.
 * Tests then read the tables back, or inspect script blocks through blocks, where transaction
 * markers shrink to one letter. Options cover row selection, transaction grouping, extraction
 * limits, duplicate keys and stream output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.DataCompareOptions;
using Xunit;

namespace Quest.DataCompare.PL.Tests
{
    public class SyncTests : IDisposable
    {
        /// <summary>
        /// Holds the temporary folder with both database files and the compare cache; Dispose
        /// deletes it.
        /// </summary>
        private readonly TestData m_data = new TestData();
        private string m_source;
        private string m_target;

        public void Dispose()
        {
            m_data.Dispose();
        }

        private const string People = "CREATE TABLE people (id int PRIMARY KEY, name nvarchar(20) NOT NULL, city text)";
        private const string Pets = "CREATE TABLE pets (id int PRIMARY KEY, name text)";

        /// <summary>
        /// people: 1 equal, 2 different (city), 3 and 5 source only, 4 and 6 target only;
        /// pets: 2 source only.
        /// </summary>
        private TAPLRoot compared()
        {
            m_source = m_data.NewDb("source", People, Pets,
                "INSERT INTO people VALUES (1, 'Ann', 'Oslo'), (2, 'Bob', 'Rome'), (3, 'Cy', 'Kyiv'), (5, 'Eve', 'Bonn')",
                "INSERT INTO pets VALUES (1, 'Rex'), (2, 'Tom')");
            m_target = m_data.NewDb("target", People, Pets,
                "INSERT INTO people VALUES (1, 'Ann', 'Oslo'), (2, 'Bob', 'Roma'), (4, 'Dee', 'Lima'), (6, 'Fay', 'Riga')",
                "INSERT INTO pets VALUES (1, 'Rex')");
            return comparedAgain(TestData.Root(m_source, m_target));
        }

        private TAPLRoot comparedAgain(TAPLRoot root)
        {
            m_data.Compare(root);
            foreach (TAPairObjectWithColumns pair in root.TableList)
            {
                TADataDifference diff = pair.DataDiff;
                // Checks every row in all five keepers, so a script covers every difference unless
                // a test unchecks rows afterwards.
                foreach (DataKeeper dk in new[] { diff.Source, diff.Target, diff.Differ, diff.SourceConflict, diff.TargetConflict })
                    dk.CheckAll(true);
            }
            return root;
        }

        private ScriptKeeper generate(TAPLRoot root, bool forward, SynchOptions options)
        {
            // Every call writes to the same sync.sql in the test folder, which is why the loops
            // below close each script before generating the next.
            ScriptKeeper script = root.InitScript("sync.sql", m_data.Folder, null);
            root.GenerateScript(script, forward, root.TableList, options, new TestProgress());
            return script;
        }

        private string execute(TAPLRoot root, bool forward, ScriptKeeper script, SynchOptions options, bool abortOnError)
        {
            (forward ? root.TargetServer : root.SourceServer).Connection.Connect();
            return root.ExecuteScript(forward, script, options, abortOnError, new TestProgress());
        }

        /// <summary>
        /// The blocks of a script, trimmed; transaction markers as "B" and "C".
        /// </summary>
        private static List<string> blocks(ScriptKeeper script)
        {
            List<string> list = new List<string>();
            for (int i = 0; i < script.StatementCount; i++)
            {
                bool marker;
                string text = script.GetBlock(i, out marker).Trim();
                // Marker blocks shrink to their first letter, so "BEGIN TRANSACTION;" becomes "B".
                // This lets tests compare block sequences such as "B I I C".
                list.Add(marker ? text.Substring(0, 1) : text);
            }
            return list;
        }

        private static string table(string path, string name)
        {
            // Builds one string per table: rows joined by spaces, and values within a row joined
            // by "|".
            return string.Join(" ", TestData.Rows(path, "SELECT * FROM " + name + " ORDER BY id"));
        }

        [Fact]
        public void ForwardSyncOfCheckedRowsOnly()
        {
            TAPLRoot root = compared();
            TADataDifference people = TestData.Pair(root, "people").DataDiff;
            people.Source.CheckAll(false);
            // The source-only people rows are ids 3 and 5; only index 1, id 5, stays checked.
            // Unchecking target index 0 spares id 4 and leaves id 6 to be deleted.
            people.Source.CheckRow(true, 1);
            people.Target.CheckRow(false, 0);
            SynchOptions options = new SynchOptions();
            ScriptKeeper script = generate(root, true, options);
            Assert.Equal(string.Empty, execute(root, true, script, options, true));

            Assert.Equal("1|Ann|Oslo 2|Bob|Rome 4|Dee|Lima 5|Eve|Bonn", table(m_target, "people"));
            Assert.Equal("1|Rex 2|Tom", table(m_target, "pets"));
            RowCounts counts = options.GeneratedRowCounts;
            // Source-only counts id 5 plus pet 2, modified counts id 2, and target-only counts id
            // 6.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { counts.RowsSourceOnly, counts.RowsModified, counts.RowsTargetOnly });
            // Forward sync leaves the source untouched.
            Assert.Equal("1|Ann|Oslo 2|Bob|Rome 3|Cy|Kyiv 5|Eve|Bonn", table(m_source, "people"));
        }

        [Fact]
        public void ReverseSyncMakesTheSourceEqualToTheTarget()
        {
            TAPLRoot root = compared();
            SynchOptions options = new SynchOptions();
            options.TransactionType = TranType.WholeScriptInTransaction;
            Assert.Equal(string.Empty, execute(root, false, generate(root, false, options), options, true));

            // Marks the changed source for update and refreshes it before comparing again; every
            // result must then show zero differences.
            root.SourceServer.NeedUpdate = true;
            root.RefreshServers(new TestProgress(), null);
            root.RefreshTablelist(false, false);
            foreach (TAPLWizardResults result in m_data.Compare(root))
                Assert.Equal(new[] { 0, 0, 0 }, new[] { result.Different, result.SourceOnly, result.TargetOnly });
            Assert.Equal(table(m_target, "people"), table(m_source, "people"));
            // Reverse sync deleted Tom, whom only the source had.
            Assert.Equal("1|Rex", table(m_source, "pets"));
        }

        [Fact]
        public void ScriptTextOfEachStatement()
        {
            TAPLRoot root = compared();
            TAPairObjectWithColumns people = TestData.Pair(root, "people");
            // With name left out of comparison, row 2 differs only in city, and the inserts list
            // only id and city.
            people.ColumnPairs.Single(c => c.CaptionSource == "name").NeedCompare = false;
            comparedAgain(root);
            SynchOptions options = new SynchOptions();
            options.SchemaQualify = true;
            options.ScriptHeader = true;
            List<string> script = blocks(generate(root, true, options));

            Assert.StartsWith("/*", script[0]);
            Assert.Contains("Synchronizes main with main", script[0]);
            // Statements come in the order inserts, updates, deletes for people, then pets. Line
            // endings are normalized so the check does not depend on them.
            Assert.Equal(new[] {
                "INSERT INTO [main].[people] ([id], [city])\nVALUES (3, 'Kyiv');",
                "INSERT INTO [main].[people] ([id], [city])\nVALUES (5, 'Bonn');",
                "UPDATE [main].[people] SET [city] = 'Rome' WHERE [id] = 2;",
                "DELETE FROM [main].[people] WHERE [id] = 4;",
                "DELETE FROM [main].[people] WHERE [id] = 6;",
                "INSERT INTO [main].[pets] ([id], [name])\nVALUES (2, 'Tom');" }, script.Skip(1).Select(s => s.Replace("\r\n", "\n")));
        }

        [Fact]
        public void ConflictResolversReplaceDuplicateKeyRows()
        {
            m_source = m_data.NewDb("source", "CREATE TABLE dup (id int, v text)", "INSERT INTO dup VALUES (1, 'a'), (1, 'b'), (2, 'c')");
            m_target = m_data.NewDb("target", "CREATE TABLE dup (id int, v text)", "INSERT INTO dup VALUES (1, 'z'), (2, 'c'), (2, 'd')");
            TAPLRoot root = TestData.Root(m_source, m_target);
            TAPairObjectWithColumns pair = TestData.Pair(root, "dup");
            // The dup table has no primary key, so id is marked as the key by hand. The source
            // repeats key 1 and the target repeats key 2.
            pair.ColumnPairs[0].IsKeyColumn = true;
            pair.NeedCompare = true;
            comparedAgain(root);
            // The setting is static; it starts false here, and the run must leave it true.
            Settings.ConflictRecordsInScript = false;

            SynchOptions options = new SynchOptions();
            Assert.Equal(string.Empty, execute(root, true, generate(root, true, options), options, true));
            Assert.True(Settings.ConflictRecordsInScript);
            // The target ends with exactly the source rows: 'z' and 'd' are gone, and both key-1
            // rows are present.
            Assert.Equal(new[] { "1|a", "1|b", "2|c" }, TestData.Rows(m_target, "SELECT * FROM dup ORDER BY id, v"));
        }

        [Fact]
        public void ConversionErrorsStayInsideTheirComment()
        {
            // A text value headed for an int column in the target, containing the sequence that
            // closes a comment.
            m_source = m_data.NewDb("source", "CREATE TABLE t (id int PRIMARY KEY, n text)", "INSERT INTO t VALUES (1, '5 */ 6')");
            m_target = m_data.NewDb("target", "CREATE TABLE t (id int PRIMARY KEY, n int)");
            List<string> script = blocks(generate(comparedAgain(TestData.Root(m_source, m_target)), true, new SynchOptions()));
            string comment = script.Single(b => b.StartsWith("/*"));
            // The value shows with a space between * and /, so it cannot close the comment early.
            Assert.Contains("(Original value is 5 * / 6)", comment);
            // The only closing sequence is the block's last two characters.
            Assert.Equal(comment.Length - 2, comment.IndexOf("*/"));
        }

        [Fact]
        public void TransactionMarkersFollowTheTransactionType()
        {
            TAPLRoot root = compared();
            // The statement order for the checked rows: people inserts 3 and 5, update 2, deletes
            // 4 and 6, then the pets insert.
            string rows = "I I U D D";
            Dictionary<TranType, string> expected = new Dictionary<TranType, string> {
                { TranType.NoTransactions, rows + " I" },
                { TranType.EachTableInTransaction, "B " + rows + " C B I C" },
                { TranType.EachNOperationsInTransaction, "B I I C B U D C B D I C" },
                { TranType.WholeScriptInTransaction, "B " + rows + " I C" } };
            foreach (KeyValuePair<TranType, string> type in expected)
            {
                SynchOptions options = new SynchOptions();
                options.TransactionType = type.Key;
                options.NStatements = 2;
                ScriptKeeper script = generate(root, true, options);
                Assert.Equal(type.Value, string.Join(" ", blocks(script).Select(b => b.Substring(0, 1))));
                // When transactions are used, BEGIN is the very first block, with no header before
                // it.
                Assert.Equal(type.Key == TranType.NoTransactions ? -1 : 0, blocks(script).IndexOf("B"));
                bool marker;
                if (type.Key != TranType.NoTransactions)
                    Assert.Equal("BEGIN TRANSACTION;", script.GetBlock(0, out marker));
                script.CloseScriptFile();
            }
        }

        [Fact]
        public void ExecutionRollsBackAFailingTransaction()
        {
            TAPLRoot root = compared();
            // The trigger makes the target refuse the insert of id 3, which is the first people
            // statement.
            TestData.Execute(m_target, "CREATE TRIGGER refuse BEFORE INSERT ON people WHEN NEW.id = 3 BEGIN SELECT RAISE(ABORT, 'row 3 refused'); END");
            SynchOptions options = new SynchOptions();
            options.TransactionType = TranType.EachTableInTransaction;

            string errors = execute(root, true, generate(root, true, options), options, false);
            Assert.Contains("row 3 refused", errors);
            // With each table in its own transaction, the failure rolls back all of people.
            // Because abortOnError is false, execution goes on, and pets, in its own transaction,
            // still gets Tom.
            Assert.Equal("1|Ann|Oslo 2|Bob|Roma 4|Dee|Lima 6|Fay|Riga", table(m_target, "people"));
            Assert.Equal("1|Rex 2|Tom", table(m_target, "pets"));

            // Removes Tom so the next run shows whether execution reached pets.
            TestData.Execute(m_target, "DELETE FROM pets WHERE id = 2");
            options.TransactionType = TranType.NoTransactions;
            errors = execute(root, true, generate(root, true, options), options, true);
            Assert.Contains("row 3 refused", errors);
            // Without transactions and with abortOnError, execution stops at the refused insert,
            // so pets is never touched.
            Assert.Equal("1|Rex", table(m_target, "pets"));

            errors = execute(root, true, generate(root, true, options), options, false);
            Assert.Contains("row 3 refused", errors);
            // Without abortOnError every other statement runs: 2 is updated, 5 inserted, 4 and 6
            // deleted, and only 3 is missing.
            Assert.Equal("1|Ann|Oslo 2|Bob|Rome 5|Eve|Bonn", table(m_target, "people"));
            Assert.Equal("1|Rex 2|Tom", table(m_target, "pets"));
        }

        [Fact]
        public void ExtractionTypesLimitTheScriptedRows()
        {
            TAPLRoot root = compared();
            // The full sequence would be I I U D D I. Two from the top gives I I, and 50 percent
            // of six gives the first three. Every second record takes positions 2, 4 and 6, giving
            // I D I. Three per table gives I I U from people plus the pets insert.
            Dictionary<RowsScriptType, string> expected = new Dictionary<RowsScriptType, string> {
                { RowsScriptType.RecordsFromTop, "I I" },
                { RowsScriptType.PercentsFromTop, "I I U" },
                { RowsScriptType.EachNRecord, "I D I" },
                { RowsScriptType.RecordsPerTable, "I I U I" } };
            foreach (KeyValuePair<RowsScriptType, string> type in expected)
            {
                SynchOptions options = new SynchOptions();
                options.ExtractionType = type.Key;
                options.ExtractionNumber = type.Key == RowsScriptType.PercentsFromTop ? 50 : type.Key == RowsScriptType.RecordsPerTable ? 3 : 2;
                ScriptKeeper script = generate(root, true, options);
                Assert.Equal(type.Value, string.Join(" ", blocks(script).Select(b => b.Substring(0, 1))));
                RowCounts counts = options.GeneratedRowCounts;
                // The generated counts must match exactly the statements kept.
                Assert.Equal(type.Value.Count(c => c == 'I'), counts.RowsSourceOnly);
                Assert.Equal(type.Value.Count(c => c == 'U'), counts.RowsModified);
                Assert.Equal(type.Value.Count(c => c == 'D'), counts.RowsTargetOnly);
                script.CloseScriptFile();
            }
        }

        [Fact]
        public void StreamScriptAndCleanUp()
        {
            TAPLRoot root = compared();
            SynchOptions options = new SynchOptions();
            options.TransactionType = TranType.WholeScriptInTransaction;
            ScriptKeeper file = generate(root, true, options);
            string path = Path.Combine(m_data.Folder, "sync.sql");
            string fileText = File.ReadAllText(path);

            MemoryStream stream = new MemoryStream();
            // Stream output in UTF-8, with 30 as the in-memory size, must give the same text and
            // blocks as the file script.
            ScriptKeeper streamed = root.GenerateScript(stream, Encoding.UTF8, 30, true, root.TableList, options, new TestProgress());
            Assert.Equal(fileText, Encoding.UTF8.GetString(stream.ToArray()));
            Assert.Equal(blocks(file), blocks(streamed));
            Assert.Equal(30, options.ScriptSizeInMemory);
            // GeneratedScriptSize counts the bytes written to the stream.
            Assert.Equal(stream.Length, options.GeneratedScriptSize);

            root.DeleteScriptFile(path);
            Assert.False(File.Exists(path));
            // The compare keepers' files stay in the cache folder until DeleteDataKeeperFiles
            // removes them together with the folder.
            Assert.NotEmpty(Directory.GetFiles(m_data.Cache));
            root.DeleteDataKeeperFiles(m_data.Cache);
            Assert.False(Directory.Exists(m_data.Cache));
        }
    }
}
