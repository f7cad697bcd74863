/*
 * Tests DataKeeper, its column list and several small value types one at a time. Each DataKeeper
 * test builds a keeper in a fresh folder and adds rows between BeginAddingRows and EndAddingRows.
 * It then reads them back with GetRow, and Dispose removes the folder after each test.
 * SmallTypesTests covers TextStorage in memory, spilled to a temp file and at a given path, as
 * well as CNSVersion parsing and ordering, DataSheets defaults and EventArgsAdv cloning.
 */
using System;
using System.IO;
using System.Text;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;
using Xunit;

// DataKeeper's row cache and TAPLRoot's server types are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quest.DataCompare.PL.Tests
{
    public class DataKeeperTests : IDisposable
    {
        /// <summary>
        /// Ends in a separator because the keeper's file path is this folder string with the
        /// keeper's name appended, as the check for m_folder + "gone" shows.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "dk_" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public void Dispose()
        {
            // xUnit makes a new instance for each test, so this runs after each test and removes
            // only that test's keeper files.
            DataKeeper.DeleteTemporaryFolder(m_folder);
        }

        /// <summary>
        /// The first column is the bool sync column named in the constructor. AddRow receives only
        /// the data values, so data position i lands at column i + 1 and the sync cell starts as
        /// false.
        /// </summary>
        private DataKeeper newKeeper(string name, int dataColumns)
        {
            DataKeeper dk = new DataKeeper(m_folder, name, true, "sync", null, null);
            dk.Columns.Add(new DKColumn("sync", typeof(bool)));
            for (int i = 0; i < dataColumns; i++)
                dk.Columns.Add(new DKColumn("c" + i, typeof(object)));
            return dk;
        }

        [Fact]
        public void RowsOfEveryStoredTypeComeBack()
        {
            Guid guid = Guid.NewGuid();
            DateTime date = new DateTime(2020, 2, 29, 13, 14, 15);
            DateTimeOffset offset = new DateTimeOffset(date, TimeSpan.FromHours(2));
            // Seventeen values: positions 0 to 14 are plain values checked by value and by type,
            // and 15 and 16 are the library's cell and conflict types, checked through their
            // properties.
            object[] row = { 1, 2L, "text", date, 3.5m, 4.25, true, new byte[] { 1, 2, 3 }, (byte)7, (short)-8,
                guid, TimeSpan.FromMinutes(90), DBNull.Value, null, offset,
                new DataCell("cell", CellState.NotEqual), new ConflictField(ConflictTypes.CannotCompare, "why") };
            DataKeeper dk = newKeeper("types", row.Length);
            dk.BeginAddingRows();
            dk.AddRow(row);
            dk.EndAddingRows();

            DKRow back = dk.GetRow(0);
            Assert.Equal(false, back[0]);
            for (int i = 0; i < 15; i++)
            {
                // A null stored as data comes back as DBNull.Value, so position 13 expects DBNull.
                object expected = row[i] ?? DBNull.Value;
                Assert.Equal(expected, back[i + 1]);
                Assert.Equal(expected.GetType(), back[i + 1].GetType());
            }
            DataCell cell = (DataCell)back[16];
            Assert.Equal("cell", cell.Value);
            Assert.Equal(CellState.NotEqual, cell.Status);
            ConflictField conflict = (ConflictField)back[17];
            Assert.Equal(ConflictTypes.CannotCompare, conflict.Type);
            Assert.Equal("why", conflict.Message);
            // Lookup by name accounts for the sync column: "c2" is data position 2, which sits at
            // row index 3.
            Assert.Equal("text", back["c2"]);
        }

        [Fact]
        public void RowsPastOneReadBlockAndBackAgain()
        {
            DataKeeper dk = newKeeper("big", 2);
            dk.BeginAddingRows();
            // Each of the 200 rows carries about 4000 characters, roughly 800,000 in all, so reads
            // must go past the first stored block.
            string filler = new string('x', 4000);
            for (int i = 0; i < 200; i++)
                dk.AddRow(new object[] { i, filler + i });
            dk.EndAddingRows();

            // Reads jump forward and then back to earlier rows rather than following insertion
            // order.
            foreach (int i in new[] { 0, 150, 199, 1, 130, 60 })
            {
                DKRow row = dk.GetRow(i);
                Assert.Equal(i, row[1]);
                Assert.Equal(filler + i, row[2]);
            }
        }

        [Fact]
        public void CheckingAndUncheckingRows()
        {
            DataKeeper dk = newKeeper("check", 1);
            dk.BeginAddingRows();
            for (int i = 0; i < 5; i++)
                dk.AddRow(new object[] { i });
            dk.EndAddingRows();

            dk.CheckRow(true, 1);
            // Checking a row that is already checked does not count it again.
            dk.CheckRow(true, 1);
            // Writing the sync cell through a returned DKRow counts as checking, so row 3 brings
            // the count to 2.
            dk.GetRow(3)[0] = true;
            Assert.Equal(2, dk.CheckedRowCount);
            Assert.True(dk.IsRowChecked(1));
            Assert.Equal(true, dk.GetRow(3)["sync"]);

            dk.CheckAll(true);
            dk.CheckRow(false, 4);
            // Unchecking twice likewise lowers the count only once: 5 becomes 4.
            dk.CheckRow(false, 4);
            Assert.Equal(4, dk.CheckedRowCount);
            Assert.False(dk.IsRowChecked(4));
            dk.CheckRow(true, 4);
            Assert.Equal(5, dk.CheckedRowCount);
        }

        [Fact]
        public void DeletingItsFilesRemovesTheEmptyFolder()
        {
            DataKeeper dk = newKeeper("gone", 1);
            dk.BeginAddingRows();
            dk.AddRow(new object[] { 1 });
            dk.EndAddingRows();
            Assert.True(File.Exists(m_folder + "gone"));
            dk.DeleteDataKeeperFile();
            // Deleting the keeper's only file also removes the folder it leaves empty.
            Assert.False(Directory.Exists(m_folder));
        }

        [Fact]
        public void ColumnIndexesFollowARemove()
        {
            DKColumns columns = new DKColumns();
            columns.Add(new DKColumn("a", typeof(int)));
            columns.Add(new DKColumn("b", typeof(int)));
            columns.Add(new DKColumn("c", typeof(int)));
            columns.Remove("b");
            // Removing "b" moves "c" from index 2 to index 1, for both name lookup and position
            // lookup.
            Assert.Equal(1, columns.GetIndexByName("c"));
            Assert.Equal("c", columns[1].ColumnName);
            Assert.False(columns.Contains("b"));
        }
    }

    public class SmallTypesTests
    {
        [Fact]
        public void TextStorageInMemorySpilledAndOnDisk()
        {
            // The Memory location keeps even a 30000-character text in memory.
            using (TextStorage memory = new TextStorage(StorageLocation.Memory))
            {
                string longText = new string('m', 30000);
                memory.Text = longText;
                Assert.Equal(longText, memory.Text);
            }

            // Counts SC_*.tmp files in the temp folder to see when the default storage spills to a
            // file.
            int before = Directory.GetFiles(Path.GetTempPath(), "SC_*.tmp").Length;
            using (TextStorage spilled = new TextStorage())
            {
                spilled.Text = "short";
                // A five-character text creates no file.
                Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "SC_*.tmp").Length);
                string longText = new string('s', 20481);
                spilled.Text = longText;
                // A text of 20481 characters creates exactly one file.
                Assert.Equal(before + 1, Directory.GetFiles(Path.GetTempPath(), "SC_*.tmp").Length);
                Assert.Equal(longText, spilled.Text);
                spilled.Text = null;
                Assert.Null(spilled.Text);
            }
            // Disposing removes the spill file.
            Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "SC_*.tmp").Length);

            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            using (TextStorage disk = new TextStorage(path))
            {
                disk.Text = "on disk";
                // Text is written to the given file as UTF-16.
                Assert.Equal("on disk", File.ReadAllText(path, Encoding.Unicode));
                Assert.Equal("on disk", disk.Text);
            }
            // Disposing also deletes a file whose path was given.
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void VersionParsingAndOrdering()
        {
            CNSVersion version = new CNSVersion("10.2.30-beta");
            // The "-beta" suffix is dropped, and the three numeric parts are parsed.
            Assert.Equal(new[] { 10, 2, 30 }, new[] { version.Major, version.Minor, version.BuildNumber });
            version.Value = "7";
            // Missing minor and build parts read as zero.
            Assert.Equal(new[] { 7, 0, 0 }, new[] { version.Major, version.Minor, version.BuildNumber });
            Assert.True(CNSVersion.Compare("2.0.0", "1.9.99") > 0);
            // Parts compare as numbers, so 2 < 10 makes 1.2 lower than 1.10.
            Assert.True(CNSVersion.Compare("1.2", "1.10") < 0);
            // A missing trailing part counts as zero.
            Assert.Equal(0, CNSVersion.Compare("3.1", "3.1.0"));
            // Any version ranks above null, by int.MaxValue.
            Assert.Equal(int.MaxValue, version.CompareTo((CNSVersion)null));
            Assert.Throws<ApplicationException>(() => new CNSVersion("abc"));
        }

        [Fact]
        public void DataSheetsRestoreTheirDefaultRange()
        {
            // StartRow 1 and SelectedAction 0, as asserted below, come from this constructor and
            // are what RestoreDefaultRange returns to.
            DataSheets sheet = new DataSheets("Sheet1", 1, 10, 2, 5, 0);
            Assert.True(sheet.IsDefaultValueSheet());
            sheet.StartRow = 3;
            sheet.SelectedAction = 1;
            Assert.False(sheet.IsDefaultValueSheet());
            sheet.RestoreDefaultRange();
            Assert.True(sheet.IsDefaultValueSheet());
            Assert.Equal(1, sheet.StartRow);
            Assert.Equal(0, sheet.SelectedAction);
        }

        /// <summary>
        /// A tag that derives from MarshalByRefObject and implements ICloneable is the one kind
        /// that EventArgsAdv.Clone copies.
        /// </summary>
        private class CloneableRemote : MarshalByRefObject, ICloneable
        {
            public object Clone()
            {
                return new CloneableRemote();
            }
        }

        [Fact]
        public void EventArgsCloneCopiesOnlyRemoteTags()
        {
            CloneableRemote remote = new CloneableRemote();
            EventArgsAdv copy = (EventArgsAdv)new EventArgsAdv(remote).Clone();
            Assert.NotSame(remote, copy.Tag);
            Assert.IsType<CloneableRemote>(copy.Tag);

            object plain = new object();
            Assert.Same(plain, ((EventArgsAdv)new EventArgsAdv(plain).Clone()).Tag);

            // MemoryStream derives from MarshalByRefObject but is not ICloneable, so cloning with
            // it as the tag throws.
            Assert.Throws<InvalidOperationException>(() => new EventArgsAdv(new MemoryStream()).Clone());
        }
    }
}
