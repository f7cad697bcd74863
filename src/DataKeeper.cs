/*
 * Stores the rows of a comparison result in two temporary files: a data file of tagged, serialized
 * cells and a positions file holding each row's 8-byte start offset. It reads rows back in blocks
 * through a static cache shared by all instances. Rows are written only between BeginAddingRows
 * and EndAddingRows, and EndAddingRows records the data length that block reads use to find the
 * end. Check state is kept as a default plus a dictionary of exceptions. IO failures while opening
 * or writing go to a retry callback, and a refusal becomes ProgressCancelException.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;


using Quest.DataCompare.PL.Progress;
using Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.PL
{
    public class DataKeeper
    {
        /// <summary>
        /// Width of one positions-file entry: each row's start offset is written as an Int64, so
        /// row n's entry sits at byte n * 8.
        /// </summary>
        private const int POSITION_FIELD_SIZE = 8;
        /// <summary>
        /// Target span in bytes (256 KiB) of one cached read; readFromFile keeps adding rows until
        /// the offsets covered reach this size or the data ends.
        /// </summary>
        private const int READ_BLOCK_SIZE = 262144;

        /// <summary>
        /// One tag byte written before each value; serializeRow and deserializeRow must map each
        /// tag to the same payload layout, and values with no tag of their own go through
        /// BinaryFormatter as Other.
        /// </summary>
        private enum DataType : byte {
            Other = 0,
            DBNull = 1,
            Bool = 2,
            Byte = 3,
            Int16 = 4,
            Int32 = 5,
            Int64 = 6,
            Decimal = 7,
            Double = 8,
            DateTime = 9,
            String = 10,
            Binary = 11,
            GUID = 12,
            TimeSpan = 13
        }

        DKColumns m_Columns;
        /// <summary>
        /// Number of cells deserializeRow reads per row, set by BeginAddingRows.
        /// </summary>
        int m_realColumnCount;

        string m_sTempFolder;
        string m_sFilename;

        /// <summary>
        /// Writers over the two file streams, usable only between BeginAddingRows and
        /// EndAddingRows.
        /// </summary>
        BinaryWriter m_dataWriter;
        BinaryWriter m_posWriter;

        BinaryFormatter m_writeFormatter;

        string m_sSyncColumnName;
        bool m_bSyncColumnExist = false;

        FileStream m_fsFileStr;
        FileStream m_posFileStr;
        bool m_bAddingRows;
        /// <summary>
        /// Data file length taken by EndAddingRows; readFromFile uses it as the end offset once the
        /// positions file runs out.
        /// </summary>
        long m_fileLength;

        /// <summary>
        /// Check state is a default (m_checked) plus a dictionary of rows whose state differs from
        /// it, so CheckAll costs nothing per row.
        /// </summary>
        bool m_checked;
        Dictionary<int, bool> m_checkedRowsDic = new Dictionary<int, bool>();

        int m_rowCount;

        /// <summary>
        /// Filled from the first row serialized and then used for every later write and read, so
        /// each column must keep the same DataCell layout in all rows.
        /// </summary>
        bool[] m_isDataCell; //is cell value wrapper type(DataCell) or object type ?

        ConfirmRetryHandler confirmRetry;
        EventHandler<RowAddedEventArgs> rowAdded;

        public DataKeeper(string sTempFolder, string sShortFileName, bool bSyncColumnExist, string sSyncColumnName,
            ConfirmRetryHandler retryHandler, EventHandler<RowAddedEventArgs> dkRowAddedHandler) {
            m_Columns = new DKColumns();

            m_sTempFolder = sTempFolder;
            m_sFilename = sShortFileName;

            m_bSyncColumnExist = bSyncColumnExist;
            m_sSyncColumnName = sSyncColumnName;

            m_writeFormatter = new BinaryFormatter();
            // The read formatter uses the Binder below, which resolves types by short assembly
            // name.
            m_readFormatter = new BinaryFormatter();
            m_readFormatter.Binder = new Binder();

            confirmRetry = retryHandler;
            rowAdded = dkRowAddedHandler;
        }

        /// <summary>
        /// Setting a row back to the default removes its exception; any other change adds one.
        /// Setting a row to the state it already has leaves it as it is.
        /// </summary>
        public void CheckRow(bool check, int rowIndex) {
            if (check == m_checked) {
                m_checkedRowsDic.Remove(rowIndex);
            } else {
                m_checkedRowsDic[rowIndex] = check;
            }
        }

        public void CheckAll(bool check) {
            // A new default makes all earlier exceptions void, so the dictionary is replaced as
            // well.
            m_checked = check;
            m_checkedRowsDic = new Dictionary<int, bool>();
        }

        public bool IsRowChecked(int rowIndex) {
            // Example: with default false and row 5 in the dictionary, row 5 reads as checked and
            // every other row as unchecked.
            return m_checkedRowsDic.ContainsKey(rowIndex) ? !m_checked : m_checked;
        }

        public int CheckedRowCount {
            get {
                // Example: with the default checked, 100 rows and 3 exceptions, 97 rows count as
                // checked; with the default unchecked the count is just the 3 exceptions.
                return m_checked ? m_rowCount - m_checkedRowsDic.Count : m_checkedRowsDic.Count;
            }
        }

        public void BeginAddingRows() {
            // A sync column is left out of the stored cell count; 5 columns with a sync column
            // give 4 cells read back per row.
            int count = m_bSyncColumnExist ? m_Columns.Count - 1 : m_Columns.Count;
            BeginAddingRows(count);
        }

        public void BeginAddingRows(int realColumnCount) {
            m_bAddingRows = true;

            this.m_realColumnCount = realColumnCount;

            // Opening is retried while the handler answers true; without a handler the original
            // exception is rethrown, and an answer of false becomes ProgressCancelException.
            bool retry = true;
            while (retry) {
                try {
                    if (!Directory.Exists(m_sTempFolder))
                        Directory.CreateDirectory(m_sTempFolder);

                    // FileMode.Create truncates any earlier file of the same name, so the data
                    // file starts empty; one left open by a failed try is closed first.
                    if (m_fsFileStr != null)
                        m_fsFileStr.Close();
                    m_fsFileStr = new FileStream(m_sTempFolder + m_sFilename, FileMode.Create);
                    // The positions file sits beside the data file with "p" appended to its name;
                    // both are created empty.
                    m_posFileStr = new FileStream(positionsFilePath, FileMode.Create);

                    m_fsFileStr.Seek(0, SeekOrigin.Begin);
                    m_posFileStr.Seek(0, SeekOrigin.Begin);

                    m_dataWriter = new BinaryWriter(m_fsFileStr);
                    m_posWriter = new BinaryWriter(m_posFileStr);

                    retry = false;
                }
                catch (UnauthorizedAccessException e) {
                    if (confirmRetry != null)
                        retry = confirmRetry(e.Message);
                    else
                        throw;

                    if (!retry)
                        throw new ProgressCancelException();
                }
                catch (IOException e) {
                    if (confirmRetry != null)
                        retry = confirmRetry(e.Message);
                    else
                        throw;

                    if (!retry)
                        throw new ProgressCancelException();
                }
            }
        }

        public void EndAddingRows() {
            // The flag makes any call after the first do nothing.
            if (this.m_bAddingRows) {
                m_bAddingRows = false;

                // The positions writer is flushed so readFromFile, which opens that file
                // separately, sees every entry.
                if (m_posWriter != null)
                    m_posWriter.Flush();

                // The length is read before Close, since a closed FileStream can no longer report
                // it.
                if (m_fsFileStr != null)
                    m_fileLength = m_fsFileStr.Length;

                // Errors while closing are ignored so the positions file is still closed after a
                // failure on the data file.
                try {
                    if (m_fsFileStr != null)
                        m_fsFileStr.Close();
                }
                catch (IOException) { }

                try {
                    if (m_posFileStr != null)
                        m_posFileStr.Close();
                }
                catch (IOException) { }
            }
        }

        public void AddRow(object[] row) {
            // The row's start offset is written before its data, so entry n holds where row n
            // begins; if row 0 takes 40 bytes, the entries read 0 then 40. Both writers must
            // exist, so this runs only between BeginAddingRows and EndAddingRows.
            writeToStream(m_posFileStr, delegate {
                m_posWriter.Write(m_fsFileStr.Position);
            });

            writeToStream(m_fsFileStr, delegate { serializeRow(row); });

            m_rowCount++;
            // Raised after the count grows, so the reported index is m_rowCount - 1, which is 0
            // for the first row.
            OnRowAdded(row);
        }

        private void writeToStream(Stream stream, EventHandler serialize) {
            // The start position is kept so each retry rewinds the stream and overwrites whatever
            // the failed try had written.
            long curPos = stream.Position;
            bool retry = true;
            while (retry) {
                try {
                    if (stream.Position != curPos)
                        stream.Position = curPos;

                    serialize(this, EventArgs.Empty);

                    retry = false;
                }
                catch (IOException e) {
                    if (confirmRetry != null)
                        retry = confirmRetry(e.Message);
                    else
                        throw;

                    if (!retry)
                        throw new ProgressCancelException();
                }
            }
        }

        public DKRow GetRow(int rowIndex) {
            // The cache holds at most two blocks of one file: on a different file name the
            // previous block is dropped and nothing is reused; on the same name a hit in the
            // current or previous block returns at once, and on a miss the current block becomes
            // the previous one before a new block is read starting at rowIndex.
            string curDataSource = s_dkIdentifier;

            if (s_dkIdentifier != m_sFilename) {
                s_dkIdentifier = m_sFilename;
                s_previousBlockRows = new Dictionary<int, DKRow>();
            } else {
                if (s_currentBlockRows.ContainsKey(rowIndex))
                    return s_currentBlockRows[rowIndex];

                if (s_previousBlockRows.ContainsKey(rowIndex))
                    return s_previousBlockRows[rowIndex];

                s_previousBlockRows = s_currentBlockRows;
            }

            // The outgoing block is passed to readFromFile so rows it already holds are reused
            // rather than deserialized again; reuse is allowed only when curDataSource shows the
            // same file was cached before this call.
            Dictionary<int, DKRow> previousBlockRows = s_currentBlockRows;
            s_currentBlockRows = new Dictionary<int, DKRow>();

            readFromFile(s_currentBlockRows, rowIndex, curDataSource == s_dkIdentifier, previousBlockRows);

            // The requested row is the first row of the new block and is never in either old
            // block, so it was deserialized and this lookup finds it.
            return s_currentBlockRows[rowIndex];
        }

        private void readFromFile(Dictionary<int, DKRow> blockRows, int firstRowIndex, bool sameDataSource, Dictionary<int, DKRow> previousBlockRows) {
            int rowsInBlock = 0;
            long startBlockPos;

            using (FileStream posFileStr = new FileStream(positionsFilePath, FileMode.Open, FileAccess.Read)) {
                // Example: row 10's entry starts at byte 80 of the positions file.
                posFileStr.Seek(firstRowIndex * POSITION_FIELD_SIZE, SeekOrigin.Begin);

                BinaryReader posReader = new BinaryReader(posFileStr);

                startBlockPos = posReader.ReadInt64();
                long nextRowPos;
                // Example: with 100-byte rows from offset 0, entries 100, 200 and so on are read
                // until 100 * n reaches 262144, first at n = 2622, so the block holds 2622 rows
                // spanning 262200 bytes. Past the last entry the data length is used instead,
                // which ends the loop with the last row counted.
                do {
                    try {
                        nextRowPos = posReader.ReadInt64();
                    } catch (EndOfStreamException) {
                        nextRowPos = m_fileLength;
                    }
                    
                    rowsInBlock++;
                } while (nextRowPos - startBlockPos < READ_BLOCK_SIZE && nextRowPos != m_fileLength);
            }

            using (FileStream dataFileStr = new FileStream(m_sTempFolder + m_sFilename, FileMode.Open, FileAccess.Read)) {
                dataFileStr.Seek(startBlockPos, SeekOrigin.Begin);

                BinaryReader dataReader = new BinaryReader(dataFileStr);

                bool continueDeserializing = false;
                for (int i = 0; i < rowsInBlock; i++) {
                    int rowInd = firstRowIndex + i;
                    // Once a row is taken from the previous block the data reader has not moved
                    // past it, so later rows can't be deserialized in order; from then on only
                    // rows found in the previous block are added.
                    if (sameDataSource && previousBlockRows.ContainsKey(rowInd)) {
                        blockRows.Add(rowInd, previousBlockRows[rowInd]);
                        continueDeserializing = true;
                    } else if (!continueDeserializing) {
                        object[] row = deserializeRow(dataFileStr, dataReader);

                        DKRow dkRow = new DKRow(this, row, rowInd);
                        blockRows.Add(rowInd, dkRow);
                    }
                }
            }
        }

        private void serializeRow(object[] row) {
            if (m_isDataCell == null) {
                m_isDataCell = new bool[row.Length];

                for (int i = 0; i < row.Length; i++)
                    m_isDataCell[i] = row[i] is DataCell;
            }

            for (int i = 0; i < row.Length; i++) {
                object val;
                if (row[i] is DataCell) {
                    DataCell dC = (DataCell)row[i];
                    // A DataCell writes its status byte ahead of the type tag, which is why reads
                    // consult m_isDataCell before reading the tag.
                    m_dataWriter.Write((byte)dC.Status);
                    val = dC.Value;
                } else
                    val = row[i];

                // null and DBNull share one tag, so a null cell comes back as DBNull.Value.
                if (val is System.DBNull || val == null)
                    m_dataWriter.Write((byte)DataType.DBNull);
                else if (val is int) {
                    m_dataWriter.Write((byte)DataType.Int32);
                    m_dataWriter.Write((int)val);
                } else if (val is long) {
                    m_dataWriter.Write((byte)DataType.Int64);
                    m_dataWriter.Write((long)val);
                } else if (val is string) {
                    m_dataWriter.Write((byte)DataType.String);
                    // BinaryWriter writes a string with a length prefix, which ReadString uses to
                    // find its end.
                    m_dataWriter.Write((string)val);
                } else if (val is DateTime) {
                    m_dataWriter.Write((byte)DataType.DateTime);
                    // ToBinary keeps the DateTime Kind along with the ticks, and FromBinary
                    // restores both.
                    m_dataWriter.Write(((DateTime)val).ToBinary());
                } else if (val is decimal) {
                    m_dataWriter.Write((byte)DataType.Decimal);
                    m_dataWriter.Write((decimal)val); //number
                } else if (val is Double) {
                    m_dataWriter.Write((byte)DataType.Double);
                    m_dataWriter.Write((Double)val);  //float
                } else if (val is bool) {
                    m_dataWriter.Write((byte)DataType.Bool);
                    m_dataWriter.Write((bool)val);
                } else if (val is byte[]) {
                    m_dataWriter.Write((byte)DataType.Binary);
                    // Byte arrays get an Int32 length prefix so the reader knows how many bytes
                    // follow.
                    m_dataWriter.Write(((byte[])val).Length);
                    m_dataWriter.Write((byte[])val);
                } else if (val is Byte) {
                    m_dataWriter.Write((byte)DataType.Byte);
                    m_dataWriter.Write((byte)val);
                } else if (val is Int16) {
                    m_dataWriter.Write((byte)DataType.Int16);
                    m_dataWriter.Write((Int16)val);
                } else if (val is Guid) {
                    m_dataWriter.Write((byte)DataType.GUID);
                    // A Guid is written as its 16-byte array, matching the fixed ReadBytes(16) on
                    // the read side.
                    byte[] gAr = ((Guid)val).ToByteArray();
                    m_dataWriter.Write(gAr);
                } else if (val is TimeSpan) {
                    m_dataWriter.Write((byte)DataType.TimeSpan);
                    long ticks = ((TimeSpan)val).Ticks;
                    m_dataWriter.Write(ticks);
                } else {
                    // Any value matching none of the types above is written by BinaryFormatter
                    // straight into the data stream after the Other tag.
                    m_dataWriter.Write((byte)DataType.Other);
                    m_writeFormatter.Serialize(m_fsFileStr, val);
                }
            }
        }

        private BinaryFormatter m_readFormatter;
        public BinaryFormatter ReadFormatter {
            get { return m_readFormatter; }
        }

        private object[] deserializeRow(FileStream fs, BinaryReader dataReader) {
            // Each row must have been written with exactly this many cells, since rows in a block
            // are read one after another without seeking to each row's offset.
            object[] row = new object[m_realColumnCount];

            for (int i = 0; i < m_realColumnCount; i++) {
                CellState state = CellState.NotCompared;
                if (m_isDataCell[i]) {
                    // The status byte exists only for columns flagged in m_isDataCell and comes
                    // before the type tag, mirroring serializeRow.
                    state = (CellState)dataReader.ReadByte();
                }

                DataType dt = (DataType)dataReader.ReadByte();
                object val;
                switch (dt) {
                    case DataType.DBNull:
                        val = System.DBNull.Value;
                        break;

                    case DataType.Int32:
                        val = dataReader.ReadInt32();
                        break;

                    case DataType.Int64:
                        val = dataReader.ReadInt64();
                        break;

                    case DataType.String:
                        val = dataReader.ReadString();
                        break;

                    case DataType.DateTime:
                        val = DateTime.FromBinary(dataReader.ReadInt64());
                        break;

                    case DataType.Decimal:
                        val = dataReader.ReadDecimal();
                        break;

                    case DataType.Double:
                        val = dataReader.ReadDouble();
                        break;

                    case DataType.Bool:
                        val = dataReader.ReadBoolean();
                        break;

                    case DataType.Binary: {
                            int byteCount = dataReader.ReadInt32();
                            val = dataReader.ReadBytes(byteCount);
                            break;
                        }

                    case DataType.Byte:
                        val = dataReader.ReadByte();
                        break;

                    case DataType.Int16:
                        val = dataReader.ReadInt16();
                        break;

                    case DataType.GUID: {
                            byte[] gAr = dataReader.ReadBytes(16);
                            val = new Guid(gAr);
                            break;
                        }

                    case DataType.TimeSpan: {
                            long ticks = dataReader.ReadInt64();
                            val = new TimeSpan(ticks);
                            break;
                        }
                    default:
                        // Tag Other, and any tag not listed, is read by BinaryFormatter from the
                        // underlying FileStream, with the Binder resolving its type.
                        val = m_readFormatter.Deserialize(fs);
                        break;
                }

                // DataCell columns are rebuilt with the stored status; other columns hold the bare
                // value.
                row[i] = m_isDataCell[i] ? new DataCell(val, state) : val;
            }

            return row;
        }

        protected void OnRowAdded(object[] row) {
            if (rowAdded != null)
                rowAdded(this, new RowAddedEventArgs(m_rowCount - 1, row));
        }

        private class Binder : SerializationBinder {
            System.Reflection.Assembly[] m_ayAssemblies;

            public Binder() {
                // The assembly list is taken once when the binder is built, so assemblies loaded
                // later are not searched.
                m_ayAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            }

            public override Type BindToType(string assemblyName, string typeName) {
                Type typeToDeserialize = null;

                String sShortAssemblyName = assemblyName.Substring(0, assemblyName.IndexOf(','));

                foreach (System.Reflection.Assembly ayAssembly in m_ayAssemblies) {
                    if (sShortAssemblyName == ayAssembly.FullName.Substring(0, ayAssembly.FullName.IndexOf(','))) {
                        typeToDeserialize = ayAssembly.GetType(typeName);
                        break;
                    }
                }

                return typeToDeserialize;
            }
        }

        #region row cache

        /// <summary>
        /// Shared by every DataKeeper: the current and previous blocks of rows read by GetRow, for
        /// the file named by s_dkIdentifier.
        /// </summary>
        private static Dictionary<int, DKRow> s_currentBlockRows = new Dictionary<int, DKRow>();
        private static Dictionary<int, DKRow> s_previousBlockRows = new Dictionary<int, DKRow>();

        private static string s_dkIdentifier = null;
        #endregion

        public Quest.DataCompare.PL.DKColumns Columns {
            get { return m_Columns; }
        }

        public FileStream FileStr {
            // The write stream; null before BeginAddingRows and closed after EndAddingRows.
            get { return m_fsFileStr; }
        }

        public int RowCount {
            get { return m_rowCount; }
        }

        public string Filename {
            get { return m_sFilename; }
        }

        public string TempFolder {
            get { return m_sTempFolder; }
        }

        public bool AddingRows {
            get { return m_bAddingRows; }
        }

        public bool SyncColumnExist {
            get { return m_bSyncColumnExist; }
        }

        public string SyncColumnName {
            get { return m_sSyncColumnName; }
        }

        string positionsFilePath {
            // Paths are built by plain concatenation, so the temp folder string needs a trailing
            // separator for the files to land inside it.
            get { return m_sTempFolder + m_sFilename + "p"; }
        }

        public static void DeleteTemporaryFolder(string sTempFolder) {
            DeleteTemporaryFolder(sTempFolder, false);
        }

        public static void DeleteTemporaryFolder(string sTempFolder, bool deleteOnlyIfEmpty) {
            if (Directory.Exists(sTempFolder))
                try {
                    // With deleteOnlyIfEmpty, a folder holding any file or subfolder is kept;
                    // otherwise it is deleted recursively. Failures are logged, not thrown.
                    if (!deleteOnlyIfEmpty || (Directory.GetDirectories(sTempFolder).Length == 0 && Directory.GetFiles(sTempFolder).Length == 0))
                        Directory.Delete(sTempFolder, true);
                } catch {
                    Settings.LogError(Settings.Log__CannotDeleteTempDir);
                }
        }

        public void DeleteDataKeeperFile() {
            if (File.Exists(m_sTempFolder + m_sFilename))
                try {
                    File.Delete(m_sTempFolder + m_sFilename);
                } catch {
                    Settings.LogError(Settings.Log__CannotDeleteTempFile);
                }

            if (File.Exists(positionsFilePath))
                try {
                    File.Delete(positionsFilePath);
                } catch {
                    Settings.LogError(Settings.Log__CannotDeleteTempFile);
                }

            // The folder is removed only when no files remain in it; a failure, such as from a
            // leftover subfolder, is logged.
            if (Directory.Exists(m_sTempFolder) && Directory.GetFiles(m_sTempFolder).Length == 0) 
                try {
                    Directory.Delete(m_sTempFolder);
                }
                catch {
                    Settings.LogError(Settings.Log__CannotDeleteTempDir);
                }
        }
    }
}
