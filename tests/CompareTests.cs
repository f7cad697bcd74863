/*
 * Runs the data-compare library end to end on SQLite files through the TASqlite stub classes, and
 * checks what it reads, pairs, compares and reports. xUnit creates a new CompareTests instance for
 * each test and calls Dispose afterwards, so every test gets its own TestData and database files.
 * Most tests follow the same path: build a source and a target file with NewDb, join them with
 * TestData.Root, take one table pair with TestData.Pair and adjust it, run m_data.Compare, then
 * check the counts of a TAPLWizardResults and the rows kept in the pair's DataDiff.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.DataCompareOptions;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.Stubs;
using Xunit;

namespace Quest.DataCompare.PL.Tests
{
    public class CompareTests : IDisposable
    {
        private readonly TestData m_data = new TestData();

        public void Dispose()
        {
            m_data.Dispose();
        }

        /// <summary>
        /// id is the primary key, so it becomes the key of automatic mapping. photo is a blob for
        /// the IgnoreBlobs checks, and note has a default so that DataDefault can be read back.
        /// </summary>
        private const string People = "CREATE TABLE people (id int PRIMARY KEY, name nvarchar(20) NOT NULL, note text DEFAULT 'none', photo blob)";

        /// <summary>
        /// Traced by id: 1 is identical on both sides, 2 differs in case, in the whitespace of note
        /// and in photo, 3 exists only in the source and 4 only in the target. This gives one row
        /// for each of Equal, Different, SourceOnly and TargetOnly.
        /// </summary>
        private TAPLRoot peopleRoot()
        {
            string source = m_data.NewDb("source", People,
                "INSERT INTO people VALUES (1, 'Ann', 'a', X'01'), (2, 'Bob', 'b b', X'02'), (3, 'Cy', 'c', NULL)");
            string target = m_data.NewDb("target", People,
                "INSERT INTO people VALUES (1, 'Ann', 'a', X'01'), (2, 'BOB', 'bb', X'FF'), (4, 'Dee', 'd', NULL)");
            return TestData.Root(source, target);
        }

        [Fact]
        public void ServerStructureIsLoaded()
        {
            // codes has one column per type family and a geometry column that matches no type
            // name, so that column must map to Unsupported.
            string path = m_data.NewDb("structure", People,
                "CREATE TABLE codes (code varchar(8) UNIQUE, amount decimal(10,2), at datetime, flag bit, id uniqueidentifier, shape geometry)",
                "CREATE VIEW names AS SELECT name FROM people");
            TAPLRoot root = new TAPLRoot();
            root.SourceServer = new TASqliteServer(path);
            root.TargetServer = new TASqliteServer(path);
            // Both servers open the same file, yet the asserts below expect the object list to
            // limit only the source side. The source holds just people, while the target still
            // holds codes, people and the view.
            root.RefreshServers(new TestProgress(), new List<DatabaseObject> { new DatabaseObject { OwnerName = "main", Name = "people" } });

            TADatabase source = root.SourceServer.SelectedDatabase;
            Assert.Equal(new[] { "people" }, source.Tables.Select(t => t.Name));
            Assert.Empty(source.Views);
            TADatabase target = root.TargetServer.SelectedDatabase;
            Assert.Equal(new[] { "codes", "people" }, target.Tables.Select(t => t.Name));
            TAObjectWithColumns view = (TAObjectWithColumns)target.Views["names"];
            Assert.Equal(SQLObject.View, view.ItemType);
            Assert.Same(target, view.Container);
            // a node of the same type and name under the same parent is equal, and hashes alike
            Assert.Contains(new TASqliteObject(SQLObject.View) { Name = "names", Parent = target }, new HashSet<CNSNode>(target.Views));

            TAObjectWithColumns people = (TAObjectWithColumns)target.Tables["people"];
            Assert.Equal(SQLObject.Table, people.ItemType);
            Assert.Equal(new[] { "id", "name", "note", "photo" }, people.Columns.Select(c => c.Name));
            TAColumn id = (TAColumn)people.Columns["id"];
            TAColumn name = (TAColumn)people.Columns["name"];
            Assert.True(id.IsInPrimaryKey);
            Assert.False(id.IsNullable);
            // id has no NOT NULL in the DDL, yet it is expected to be non-nullable because it is
            // in the primary key. name is non-nullable through its own NOT NULL.
            Assert.False(name.IsNullable);
            // The length comes from the number in nvarchar(20).
            Assert.Equal(20, name.Length);
            // The default is kept as written in the DDL, quotes included.
            Assert.Equal("'none'", ((TAColumn)people.Columns["note"]).DataDefault);

            TAObjectWithColumns codes = (TAObjectWithColumns)target.Tables["codes"];
            // Only code has a single-column UNIQUE index, so only code is flagged Unique.
            Assert.True(((TAColumn)codes.Columns["code"]).Unique);
            Assert.False(((TAColumn)codes.Columns["amount"]).Unique);
            Assert.Equal(new[] { CommonDatatype.String, CommonDatatype.Decimal, CommonDatatype.DateTime, CommonDatatype.Bool, CommonDatatype.GUID, CommonDatatype.Unsupported },
                codes.Columns.Select(c => ((TAColumn)c).GetCompatibleType()).ToArray());
        }

        [Fact]
        public void ComparisonTypeFollowsTheMatrix()
        {
            TAPLRoot root = new TAPLRoot();
            // int and bigint share the Integer type, so they compare directly. varchar against int
            // can only be converted. int against datetime cannot be compared, and neither can an
            // Unsupported column against anything.
            Assert.Equal(ComparisionType.Comparision, root.GetComparisonType(new TASqliteColumn("int"), new TASqliteColumn("bigint")));
            Assert.Equal(ComparisionType.Convertable, root.GetComparisonType(new TASqliteColumn("varchar(5)"), new TASqliteColumn("int")));
            Assert.Equal(ComparisionType.Uncomparion, root.GetComparisonType(new TASqliteColumn("int"), new TASqliteColumn("datetime")));
            Assert.Equal(ComparisionType.Uncomparion, root.GetComparisonType(new TASqliteColumn("geometry"), new TASqliteColumn("varchar(5)")));
            // Only a source string longer than the target's gives StringTypesDifferLength; 5
            // against 9 is a plain comparison.
            Assert.Equal(ComparisionType.StringTypesDifferLength, root.GetComparisonType(new TASqliteColumn("varchar(9)"), new TASqliteColumn("varchar(5)")));
            Assert.Equal(ComparisionType.Comparision, root.GetComparisonType(new TASqliteColumn("varchar(5)"), new TASqliteColumn("varchar(9)")));
        }

        [Fact]
        public void AutomaticMappingChoosesKeysAndPartners()
        {
            string source = m_data.NewDb("source", People,
                "CREATE TABLE codes (code varchar(8) UNIQUE, label text, extra int)",
                "CREATE TABLE loose (a int, b int)",
                "CREATE VIEW names AS SELECT name FROM people");
            string target = m_data.NewDb("target", People,
                "CREATE TABLE codes (code varchar(8) UNIQUE, label text)",
                "CREATE TABLE loose (a int, b int)",
                "CREATE VIEW names AS SELECT name FROM people");
            TAPLRoot root = TestData.Root(source, target);

            // Tables are expected in name order, followed by the view.
            Assert.Equal(new[] { "codes", "loose", "people", "names" }, root.TableList.Select(p => p.CaptionSourceTable));
            TAPairObjectWithColumns people = TestData.Pair(root, "people");
            Assert.True(people.NeedCompare);
            // The caption lists the key pair, which here comes from the primary key.
            Assert.Equal("id - id", people.CaptionPairColumns);

            TAPairObjectWithColumns codes = TestData.Pair(root, "codes");
            Assert.True(codes.NeedCompare);
            // codes has no primary key, so its single unique column is taken as the key.
            Assert.Equal("code - code", codes.CaptionPairColumns);
            // extra exists only in the source table, so it gets no partner and is left out of the
            // compare.
            TAPairColumn extra = codes.ColumnPairs.Single(c => c.CaptionSource == "extra");
            Assert.Null(extra.Target);
            Assert.False(extra.NeedCompare);

            // loose has neither a primary key nor a unique column, so no key is found and the pair
            // is not compared.
            Assert.False(TestData.Pair(root, "loose").NeedCompare);
            TAPairObjectWithColumns names = TestData.Pair(root, "names");
            Assert.Equal(SQLObject.View, names.EntityType);
            Assert.True(names.NeedCompare);
            // The view has no index at all, yet it is expected to be compared with its only column
            // as key.
            Assert.Equal("name - name", names.CaptionPairColumns);
        }

        [Fact]
        public void SavedPairListIsRestored()
        {
            TAPLRoot root = peopleRoot();
            TAPairObjectWithColumns saved = TestData.Pair(root, "people");
            saved.ColumnPairs.Single(c => c.CaptionSource == "note").NeedCompare = false;
            saved.CustomFilterSource = "id < 3";

            // The pair list is round-tripped through BinaryFormatter, as when a saved comparison
            // is loaded. The asserts after RefreshTablelist expect the copies to be bound again to
            // the live table and column nodes, with the filter and the unchecked note column kept.
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, root.TableList);
            stream.Position = 0;
            List<TAPairObjectWithColumns> list = (List<TAPairObjectWithColumns>)formatter.Deserialize(stream);
            Assert.Equal("main.people", list[0].CaptionTargetSchemaAndTable);

            TAPLRoot restored = new TAPLRoot();
            restored.SourceServer = root.SourceServer;
            restored.TargetServer = root.TargetServer;
            restored.GetTableListFromAnother(list);
            restored.RefreshTablelist(false, false);

            TAPairObjectWithColumns pair = TestData.Pair(restored, "people");
            Assert.Same(root.TargetServer.SelectedDatabase.Tables["people"], pair.Target);
            Assert.Equal("id < 3", pair.CustomFilterSource);
            Assert.Same(pair.Target.Columns["photo"], pair.ColumnPairs.Single(c => c.CaptionSource == "photo").Target);
            Assert.False(pair.ColumnPairs.Single(c => c.CaptionSource == "note").NeedCompare);

            TAPLWizardResults result = (TAPLWizardResults)m_data.Compare(restored)[0];
            // The source filter id < 3 leaves ids 1 and 2, which give one equal and one different
            // row. The unfiltered target adds id 4, which is target-only, and id 3 is filtered out
            // of the source, so SourceOnly is 0.
            Assert.Equal(new[] { 1, 1, 0, 1 }, new[] { result.Equal, result.Different, result.SourceOnly, result.TargetOnly });
        }

        [Fact]
        public void RowsAreSortedIntoKeepers()
        {
            TAPLRoot root = peopleRoot();
            TestProgress progress = new TestProgress();
            TAPLWizardResults result = (TAPLWizardResults)m_data.Compare(root, null, progress)[0];

            Assert.Equal("people - people", result.Name);
            Assert.Equal(new[] { 1, 1, 1, 1, 0, 0 }, new[] { result.Equal, result.Different, result.SourceOnly, result.TargetOnly, result.SourceConflicted, result.TargetConflicted });
            TADataDifference diff = TestData.Pair(root, "people").DataDiff;
            // TestData.Rows joins cell values with '|'. A NULL shows as empty and a blob shows as
            // its type name.
            Assert.Equal(new[] { "3|Cy|c|" }, TestData.Rows(diff.Source));
            Assert.Equal(new[] { "4|Dee|d|" }, TestData.Rows(diff.Target));
            Assert.Equal(new[] { "1|Ann|a|System.Byte[]" }, TestData.Rows(diff.Equal));

            // The values show the row layout: cell 1 holds the key, and each compared column then
            // takes two cells, source before target. That puts name in cells 2 and 3, note in 4
            // and 5, and photo from 6 on.
            DKRow differ = diff.Differ.GetRow(0);
            Assert.Equal("2", differ[1].ToString());
            Assert.Equal(new[] { "Bob", "BOB", "b b", "bb" }, new[] { differ[2], differ[3], differ[4], differ[5] }.Select(c => ((DataCell)c).Value));
            Assert.Equal(CellState.NotEqual, ((DataCell)differ[2]).Status);
            Assert.Equal(CellState.NotEqual, ((DataCell)differ[6]).Status);

            // record counts: 3 source rows and 3 target rows
            Assert.Contains("ROW_COUNT", progress.Messages);
            Assert.Equal(6, progress.StepMax);
            // The progress must reach its maximum, with all six rows stepped.
            Assert.Equal(6, progress.CurrentStep);
        }

        [Fact]
        public void IgnoreOptionsMakeRowsEqual()
        {
            TAPLRoot root = peopleRoot();
            ComparisionOptions options = new ComparisionOptions();
            options.IgnoreCase = true;
            options.IgnoreWhitespace = true;
            options.IgnoreBlobs = true;
            TAPLWizardResults result = (TAPLWizardResults)m_data.Compare(root, options)[0];
            // Ignoring case turns BOB into Bob, ignoring whitespace turns 'b b' into bb, and
            // ignoring blobs hides 02 against FF. Row 2 therefore becomes equal.
            Assert.Equal(new[] { 2, 0 }, new[] { result.Equal, result.Different });

            // the equal keeper also keeps the target values that were compared loosely
            TADataDifference diff = TestData.Pair(root, "people").DataDiff;
            Assert.Equal("2|Bob|b b|System.Byte[]", TestData.Rows(diff.Equal)[1]);
            Assert.Equal(new object[] { "BOB", "bb" }, new[] { diff.Equal.GetRow(1)[4], diff.Equal.GetRow(1)[5] });

            // With blobs compared again, row 2 differs only in photo. diff was fetched before this
            // compare, so the asserts rely on the pair refilling that same difference object.
            options.IgnoreBlobs = false;
            result = (TAPLWizardResults)m_data.Compare(root, options)[0];
            Assert.Equal(new[] { 1, 1 }, new[] { result.Equal, result.Different });
            DKRow differ = diff.Differ.GetRow(0);
            Assert.Equal(CellState.Equal, ((DataCell)differ[2]).Status);
            Assert.Equal(CellState.NotEqual, ((DataCell)differ[6]).Status);
        }

        [Fact]
        public void CustomFiltersLimitTheRows()
        {
            TAPLRoot root = peopleRoot();
            TAPairObjectWithColumns pair = TestData.Pair(root, "people");
            pair.CustomFilterSource = "id <> 3";
            pair.CustomFilterTarget = "id < 4";
            TAPLWizardResults result = (TAPLWizardResults)m_data.Compare(root)[0];
            // Each filter leaves ids 1 and 2 on its side, which gives one equal and one different
            // row and nothing one-sided.
            Assert.Equal(new[] { 1, 1, 0, 0 }, new[] { result.Equal, result.Different, result.SourceOnly, result.TargetOnly });

            // a row limit of 2 reads the first 2 rows by key of each side, after the filter: source 2 and 3, target 1 and 2
            pair.CustomFilterSource = "id <> 1";
            // A null filter reads the whole target table.
            pair.CustomFilterTarget = null;
            result = (TAPLWizardResults)m_data.Compare(root, null, null, null, 2)[0];
            // Key 2 is on both sides and differs, key 3 is read only from the source, and key 1
            // only from the target. This gives 0, 1, 1, 1.
            Assert.Equal(new[] { 0, 1, 1, 1 }, new[] { result.Equal, result.Different, result.SourceOnly, result.TargetOnly });
        }

        [Fact]
        public void DuplicateAndIncomparableKeysAreConflicts()
        {
            string source = m_data.NewDb("source", "CREATE TABLE dup (k int, v text)", "INSERT INTO dup VALUES (1, 'a'), (1, 'b'), (2, 'c'), (3, 'x')",
                "CREATE TABLE mixed (k text PRIMARY KEY, v text)", "INSERT INTO mixed VALUES ('abc', 'x'), ('5', 'y')");
            string target = m_data.NewDb("target", "CREATE TABLE dup (k int, v text)", "INSERT INTO dup VALUES (1, 'a'), (2, 'c'), (3, 'y'), (3, 'z')",
                "CREATE TABLE mixed (k int PRIMARY KEY, v text)", "INSERT INTO mixed VALUES (5, 'y')");
            TAPLRoot root = TestData.Root(source, target);
            TAPairObjectWithColumns dup = TestData.Pair(root, "dup");
            // dup has no primary key or unique column, so the test sets the key by hand and turns
            // the compare on.
            dup.ColumnPairs[0].IsKeyColumn = true;
            dup.NeedCompare = true;

            ArrayList results = m_data.Compare(root);
            TAPLWizardResults dupResult = (TAPLWizardResults)results[0];
            Assert.Equal("dup - dup", dupResult.Name);
            // Any key that is duplicated on either side puts all its rows on both sides into
            // conflict. Key 1 gives source 1a and 1b plus target 1a, key 3 gives source 3x plus
            // target 3y and 3z, and only key 2 stays equal.
            Assert.Equal(new[] { 1, 3, 3 }, new[] { dupResult.Equal, dupResult.SourceConflicted, dupResult.TargetConflicted });
            // Substring(0, 4) keeps just the key and value, dropping the conflict cells that
            // follow.
            Assert.Equal(new[] { "1|a|", "1|b|", "3|x|" }, TestData.Rows(dup.DataDiff.SourceConflict).Select(r => r.Substring(0, 4)));
            Assert.Equal(ConflictTypes.Duplicate, ((ConflictField)dup.DataDiff.TargetConflict.GetRow(0)[3]).Type);

            TAPLWizardResults mixedResult = (TAPLWizardResults)results[1];
            // The text key '5' matches the integer 5 and is equal. 'abc' cannot be compared with
            // an integer key, so it becomes a source conflict with no target counterpart.
            Assert.Equal(new[] { 1, 1, 0 }, new[] { mixedResult.Equal, mixedResult.SourceConflicted, mixedResult.TargetConflicted });
            ConflictField conflict = (ConflictField)TestData.Pair(root, "mixed").DataDiff.SourceConflict.GetRow(0)[3];
            Assert.Equal(ConflictTypes.CannotCompare, conflict.Type);
            Assert.Equal("abc", conflict.SourceValue);
        }

        [Fact]
        public void UnsupportedColumnGivesAnErrorResult()
        {
            string source = m_data.NewDb("source", "CREATE TABLE shapes (id int PRIMARY KEY, shape geometry)");
            string target = m_data.NewDb("target", "CREATE TABLE shapes (id int PRIMARY KEY, shape geometry)");
            TAPLRoot root = TestData.Root(source, target);
            TAPairObjectWithColumns pair = TestData.Pair(root, "shapes");
            TAPairColumn shape = pair.ColumnPairs[1];
            // Automatic mapping leaves a geometry column out, so the test pairs and enables it by
            // hand to force the error.
            Assert.False(shape.NeedCompare);
            shape.Target = (TAColumn)pair.Target.Columns["shape"];
            shape.NeedCompare = true;

            ArrayList errors = new ArrayList();
            TAPLWizardResults result = (TAPLWizardResults)root.FillResults(null, new Quest.DataCompare.PL.CommonThings.CompareTypesOptions(),
                new ComparisionOptions(), m_data.Cache, errors, null, null, null, false, -1)[0];
            // A failed pair reports -1 instead of counts, and adds exactly one entry to the error
            // list passed in.
            Assert.Equal(-1, result.Equal);
            Assert.Contains("not supported", result.ErrorMessage);
            Assert.Single(errors);
        }

        [Fact]
        public void CancelledCompareStopsAndALaterOneRunsInFull()
        {
            string rows = "INSERT INTO people (id, name) VALUES " + string.Join(", ", Enumerable.Range(1, 50).Select(i => "(" + i + ", 'n" + i + "')"));
            // zother sorts after people, so it is compared second and is skipped when the first
            // compare is cancelled.
            string source = m_data.NewDb("source", People, rows, "CREATE TABLE zother (id int PRIMARY KEY)", "INSERT INTO zother VALUES (1)");
            string target = m_data.NewDb("target", People, "CREATE TABLE zother (id int PRIMARY KEY)", "INSERT INTO zother VALUES (1)");
            TAPLRoot root = TestData.Root(source, target);

            // The callback cancels while people is still being read, so only one result comes back
            // and fewer than 50 source-only rows are counted.
            ArrayList results = m_data.Compare(root, null, new TestProgress(), (sender, e) => { if (e.RowIndex == 4) root.CancelDataRead(); });
            Assert.Single(results);
            Assert.True(((TAPLWizardResults)results[0]).SourceOnly < 50);

            TestProgress progress = new TestProgress();
            results = m_data.Compare(root, null, progress);
            Assert.Equal(2, results.Count);
            Assert.Contains("ROW_COUNT", progress.Messages);
            // The cancel must not carry over to the next compare. 52 steps are 50 source rows of
            // people, none in the target, and one row of zother on each side.
            Assert.Equal(52, progress.StepMax);
            Assert.Equal(50, TestData.Pair(root, "people").DataDiff.RCounts.RowsSourceOnly);
            Assert.Equal(1, ((TAPLWizardResults)results[1]).Equal);
        }

        [Fact]
        public void TestConnectionReportsAMissingFile()
        {
            string message;
            Assert.True(new TASqliteServer(m_data.NewDb("good")).Connection.TestConnection(out message));
            // The stub connection opens files with FailIfMissing, so a path with no file fails and
            // reports a message instead of creating an empty database.
            Assert.False(new TASqliteServer(Path.Combine(m_data.Folder, "missing.db")).Connection.TestConnection(out message));
            Assert.NotEmpty(message);
        }
    }
}
