/*
 * Compares the rows of a paired source and target table and sorts each row into one of six
 * DataKeeper bins: equal, source-only, target-only, differing in non-key values, and key conflicts
 * or duplicates on each side. CompareData builds the keeper column layouts and two SELECT queries
 * ordered by the key columns, opens both readers on parallel threads, then walks them as a merge
 * join. The side with the smaller key is filed as an orphan and advanced, while matching keys are
 * checked for duplicates and then compared column by column. CancelCompare can stop the walk from
 * another thread, and GetFieldsForUpdate maps differ-keeper positions for synchronization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using System.Xml;
using System.Text;
using Quest.DataCompare.PL.DataCompareOptions;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.Progress;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// Holds one comparison's whole state in instance fields: the column split, the six keepers,
    /// the commands and readers, and the reusable row buffers. Each CompareData call rebuilds
    /// these, so two concurrent calls on one instance would overwrite each other's state.
    /// </summary>
    public class TADataDifference
    {
        /// <summary>
        /// Message text read from resources once, when the type is first used.
        /// </summary>
        public static readonly string PL_TADataDifference_Exception = Quest.DataCompare.PL.Helpers.ResStrHelper.GetResString("PL_TADataDifference_Exception");

        /// <summary>
        /// Name of the bool column placed first in every keeper; code that maps a keeper column
        /// index to a reader column index subtracts one to skip it.
        /// </summary>
        public static readonly string s_sSyncColName = "___Synchronize___";
        /// <summary>
        /// Suffixes added to a non-key column's unique name to form its source and target columns
        /// in the differ keeper, e.g. source3#1 and target3#2.
        /// </summary>
        private static readonly string s_sDiffColsSourceExt = "#1";
        private static readonly string s_sDiffColsTargetExt = "#2";
        public readonly string sBracket = "'";

        /// <summary>
        /// Thrown by ReadRow when the cancel flag is seen; CompareData catches it without
        /// rethrowing, so the finally block closes the keepers and the rows and counts gathered so
        /// far stay available.
        /// </summary>
        private class UserCanceledException : Exception
        {
        }

        /// <summary>
        /// Merge-walk state shared by the read and add helpers: the current row of each reader
        /// (null once that reader is exhausted), the row read just before it, and whether each
        /// reader's last read produced a row.
        /// </summary>
        private class ComparisonContext
        {
            public bool SourceReaderAlive;
            public bool TargetReaderAlive;
            public object[] RowSource;
            public object[] RowTarget;
            /// <summary>
            /// ReadRow copies the current row here before every read, so after both sides advance
            /// past a key match these hold the matched pair.
            /// </summary>
            public object[] RowSourcePrevious;
            public object[] RowTargetPrevious;
            public DataToCompare CompareFlags;
            public ComparisionOptions CmpOptions;
            public ICommandProgress Progress;
        }

        /// <summary>
        /// The order of this list sets the ORDER BY and the leading reader columns; CompareRowKeys
        /// compares row[i] with row[i] for every i below its count.
        /// </summary>
        private List<TAPairColumnWithUniqueNames> m_arrKeyColumns;//массив ключевых колонок
        /// <summary>
        /// Non-key pairs follow the keys in the select list, so non-key i sits at reader index key
        /// count + i.
        /// </summary>
        private List<TAPairColumnWithUniqueNames> m_arrNotKeyColumns;//массив неключевых колонок
        private TAPairObjectWithColumns m_Owner;//таблица coбственик данного outputDataSet'a

        private DataKeeper m_dkEquals;//DataKeeper для равных записей
        private DataKeeper m_dkSourceOnly;//DataKeeper для записей,которые присутствуют только в source
        private DataKeeper m_dkTargetOnly;//DataKeeper для записей,которые присутствуют только в target
        private DataKeeper m_dkDifferent;//DataKeeper для записей,которые являются одинаковыми только по ключам
        private DataKeeper m_dkConflictSource;//DataKeeper для конфликтных записей,которые присутствуют в source
        private DataKeeper m_dkConflictTarget;//DataKeeper для конфликтных записей,которые присутствуют в target

        #region Private fields

        DbCommand m_sourceCommand, m_targetCommand;
        DbDataReader m_sourceReader, m_targetReader;
        Exception m_sourceException, m_targetException;
        /// <summary>
        /// Differ-keeper row buffer without the sync column: keys first, then a source and a target
        /// DataCell for each non-key column; one buffer is reused for every differing row.
        /// </summary>
        object[] m_arrObjUnion;//массив для записей
        /// <summary>
        /// Equals-keeper row buffer: the whole source row followed by the target values of the
        /// columns listed in m_targetIndexesForEqualsDK.
        /// </summary>
        object[] m_arrObjEqual;// массив для записей сравниваемых объектов
        /// <summary>
        /// Parallel to m_arrNotKeyColumns; a true entry keeps that column from deciding whether a
        /// row differs.
        /// </summary>
        bool[] m_columnIgnoreList; // признаки колонок, игнорируемых при сравнении
        /// <summary>
        /// Reader indexes of columns whose target value can differ from the source even in an equal
        /// row (case, whitespace or ignored columns), so equal rows store both values.
        /// </summary>
        List<int> m_targetIndexesForEqualsDK;//для добавления записей в таблицу для равных записей
        private RowCounts m_RCounts;
        /// <summary>
        /// Volatile because CancelCompare sets it from another thread while the comparing thread
        /// polls it in ReadRow.
        /// </summary>
        private volatile bool m_cancelCompare;

        #endregion

        #region Public Methods & Properties

        /// <summary>
        /// Конструктор класса, которому передается таблица - владелец,
        /// чтобы потом из нее взять все данные для выполнения запросов.
        /// </summary>
        /// <param name="owner">Таблица -владелец.</param>
        public TADataDifference(TAPairObjectWithColumns owner)
        {
            // Only stores the owner; column pairs, tables, filters and connections are read from
            // it on each CompareData call.
            m_Owner = owner;
        }

        /// <summary>
        /// Возвращает таблицу равных записей
        /// </summary>
        public DataKeeper Equal
        {
            get { return m_dkEquals; }
        }

        /// <summary>
        /// Возвращает таблицу записей,присутствующих только в Source
        /// </summary>
        public DataKeeper Source
        {
            get { return m_dkSourceOnly; }
        }

        /// <summary>
        /// Возвращает таблицу записей,присутствующих только в Target
        /// </summary>
        public DataKeeper Target
        {
            get { return m_dkTargetOnly; }
        }

        /// <summary>
        /// Возвращает таблицу записей,у которых одинаковые ключи,но при этом записи различаются
        /// </summary>
        public DataKeeper Differ
        {
            get { return m_dkDifferent; }
        }

        /// <summary>
        /// Возвращает таблицу конфликтных записей из Source
        /// </summary>
        public DataKeeper SourceConflict
        {
            get { return m_dkConflictSource; }
        }

        public DataKeeper TargetConflict
        {
            get { return m_dkConflictTarget; }
        }

        /// <summary>
        /// Возвращает и задает значение,ссылку на таблицу-владельца
        /// </summary>
        public TAPairObjectWithColumns Owner
        {
            get { return m_Owner; }
            set { m_Owner = value; }
        }

        /// <summary>
        /// Отдает количество записей в таблице,полученных после выполнения функции CompareData.
        /// </summary>
        public RowCounts RCounts
        {
            get { return m_RCounts; }
        }

        /// <summary>
        /// Builds one select-list item ending in a comma, "&lt;quoted name&gt; as source1," for a
        /// column; with a null column only the " as &lt;alias&gt;," part is produced.
        /// </summary>
        protected virtual string AddColumnToSelect( TAColumn col, string uniqueName)
        {
            string sTemp = "";

            if (col != null)
                sTemp = col.NameQuotedForSelect + " as " + uniqueName + ",";
            else
                sTemp = " as " + uniqueName + ",";

            return sTemp;
        }

        /// <summary>
        /// Meant to be called from another thread: it raises the flag the merge loop checks, then
        /// asks both commands to cancel so a running query can stop early.
        /// </summary>
        public void CancelCompare()
        {
            m_cancelCompare = true;
            if (m_sourceCommand != null)
                m_sourceCommand.Cancel();
            if (m_targetCommand != null)
                m_targetCommand.Cancel();
        }

        /// <summary>
        /// Runs one full comparison, and its steps depend on their order. The key/non-key split
        /// must exist before the queries and keeper columns are built, sync columns go in before
        /// CreateQueryTexts so they sit at index 0, the ignore list is filled before
        /// OrganizeColumns reads it, and the row buffers are sized only after the readers open.
        /// </summary>
        public void CompareData(DataToCompare compareFlags, ComparisionOptions cmpOptions,
            string FileCacheFolder, ICommandProgress progress, ConfirmRetryHandler retryHandler, EventHandler<RowAddedEventArgs> dkRowAddedHandler, bool extractDataOnly, int rowLimit)
        {
            // Initialize row counts; a cancel of an earlier compare does not stop this one
            m_RCounts = new RowCounts();
            m_cancelCompare = false;
            
            // Set the columns for comparison.
            IList<TAPairColumnWithUniqueNames> listForSelect = CreateUniqueNamesForColumns(m_Owner.ColumnPairs);
            TAObjectWithColumns iTableSource = m_Owner.Source;
            TAObjectWithColumns iTableTarget = m_Owner.Target;

            m_arrKeyColumns = new List<TAPairColumnWithUniqueNames>();
            m_arrNotKeyColumns = new List<TAPairColumnWithUniqueNames>();
            FillColumnsArrays(listForSelect);

            // FileCacheFolder must contain {0}. Example: "cache\{0}.dat" gives the mask "cache\"
            // and the suffix "{0}.dat", which becomes "Source_.dat" for the source-only keeper;
            // without {0}, LastIndexOf returns -1 and Substring throws.
            string fileCacheFolderMask = FileCacheFolder.Substring(0, FileCacheFolder.LastIndexOf("{0}"));
            string sSuffix = FileCacheFolder.Substring(FileCacheFolder.LastIndexOf("{0}"));
            // The source-only, target-only, differ and conflict keepers get true as the third
            // argument and the equals keeper gets false; all share the sync column name, retry
            // handler and row-added handler.
            m_dkSourceOnly = new DataKeeper(fileCacheFolderMask, string.Format(sSuffix, "Source_"), true, s_sSyncColName, retryHandler, dkRowAddedHandler);
            m_dkTargetOnly = new DataKeeper(fileCacheFolderMask, string.Format(sSuffix, "Target_"), true, s_sSyncColName, retryHandler, dkRowAddedHandler);
            m_dkEquals = new DataKeeper(fileCacheFolderMask, string.Format(sSuffix, "Equals_"), false, s_sSyncColName, retryHandler, dkRowAddedHandler);
            m_dkDifferent = new DataKeeper(fileCacheFolderMask, string.Format(sSuffix, "Differ_"), true, s_sSyncColName, retryHandler, dkRowAddedHandler);
            m_dkConflictSource = new DataKeeper(fileCacheFolderMask, string.Format(sSuffix, "ConflictSource_"), true, s_sSyncColName, retryHandler, dkRowAddedHandler);
            m_dkConflictTarget = new DataKeeper(fileCacheFolderMask, string.Format(sSuffix, "ConflictTarget_"), true, s_sSyncColName, retryHandler, dkRowAddedHandler);

            // Create synchronization column
            CreateSyncColumn(m_dkSourceOnly);
            CreateSyncColumn(m_dkTargetOnly);
            CreateSyncColumn(m_dkConflictSource);
            CreateSyncColumn(m_dkConflictTarget);

            string sSqlSource;
            string sSqlTarget;
            // Also adds the key and non-key columns to the source-only, target-only and both
            // conflict keepers, in select-list order.
            CreateQueryTexts(iTableSource, iTableTarget, 
                out sSqlSource, out sSqlTarget, extractDataOnly, rowLimit);
            
            // Must run before OrganizeColumns, which reads m_columnIgnoreList to tag the equals
            // columns.
            FillColumnIgnoreList(cmpOptions);
            OrganizeColumns(cmpOptions);

            if (progress != null)
                progress.SetMessage("EXEC");

            // Blocks until both readers are open or a query fails; a failure is logged and
            // rethrown from there, before any keeper has begun adding rows.
            ExecuteQuery(iTableSource, iTableTarget, sSqlSource, sSqlTarget);

            // A cancel during query execution returns with empty keepers; the commands are
            // cancelled before the readers are closed, as at the end of the compare.
            if (m_cancelCompare)
            {
                m_sourceCommand.Cancel();
                m_targetCommand.Cancel();
                m_sourceReader.Close();
                m_targetReader.Close();
                Settings.LogInfo(Settings.Log__ComparisonCanceled);
                return;
            }

            if (progress != null)
                progress.SetMessage("COMPARE");

            // Needs m_sourceReader.FieldCount, so it can only run after the queries have opened.
            CreateArraysForDiffAndEqualData();

            try
            {
                // The equals keeper gets the buffer length, which can exceed its column count by
                // the extra target values.
                DataKeepersBeginAddingRows(m_arrObjEqual.Length);

                var context = new ComparisonContext();
                context.CompareFlags = compareFlags;
                context.CmpOptions = cmpOptions;
                context.Progress = progress;
                // Buffers are sized from the readers. ReadRow replaces a current row with null at
                // end of data, while the previous-row buffers are only ever copied into.
                context.RowSource = new object[m_sourceReader.FieldCount];
                context.RowTarget = new object[m_targetReader.FieldCount];
                context.RowSourcePrevious = new object[m_sourceReader.FieldCount];
                context.RowTargetPrevious = new object[m_sourceReader.FieldCount];

                // Reads one row from each side first, so every loop pass compares the current
                // source row with the current target row.
                ReadRowFromSource(context);
                ReadRowFromTarget(context);

                // Merge join: each pass consumes at least one row, and the loop ends only when
                // both readers are exhausted. It relies on both queries returning rows in the key
                // order CompareRowKeys uses; rows in another order would be reported as orphans on
                // both sides.
                while (context.SourceReaderAlive || context.TargetReaderAlive)
                {
                    ConflictField conflict;
                    // An exhausted side reads as null and counts as bigger, so the other side's
                    // remaining rows drain as orphans. Example: source keys 1,3 and target keys
                    // 1,2: 1=1 is compared, 3>2 makes 2 target-only, then the target ends and 3
                    // becomes source-only.
                    CompareResult result = CompareRowKeys(context.RowSource, context.RowTarget, cmpOptions, out conflict);

                    switch (result)
                    {
                        case CompareResult.SourceIsBigger:
                            // target is smaller <=> record exists in target only
                            AddTargetOnlyRow(context);
                            ReadRowFromTarget(context);
                            break;

                        case CompareResult.TargetIsBigger:
                            // source is smaller <=> record exists in source only
                            AddSourceOnlyRow(context);
                            ReadRowFromSource(context);
                            break;

                        // Reading both sides first moves the matched pair into the previous-row
                        // buffers, so the duplicate check can compare each new row with the
                        // matched key, and the data compare then uses those previous rows.
                        case CompareResult.Equal:
                            // record exist in both connections, both records has been read here
                            
                            // read next records
                            ReadRowFromSource(context);
                            ReadRowFromTarget(context);

                            // If either side repeats the key, every row with that key on both
                            // sides goes to the conflict keepers and no data compare happens.
                            if (!CheckForDuplicatedRow(context))
                            {
                                // duplicated rows weren't found in both source and target
                                // compare current record values
                                CompareRowData(context.RowSourcePrevious, context.RowTargetPrevious, cmpOptions, compareFlags);
                            }
                            break;

                        // A key that cannot be converted or ordered is filed only as a source
                        // conflict. Only the source advances, so the same target row meets the
                        // next source row.
                        case CompareResult.CantCompare:
                            // record could not be compared
                            AddConflictRow(compareFlags, m_dkConflictSource, context.RowSource, conflict, ref m_RCounts.RowsSourceConflict);
                            ReadRowFromSource(context);
                            break;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Rethrown before the general handler so an aborting thread is not logged as a
                // reading error.
                throw;
            }
            catch (UserCanceledException)
            {
            }
            catch (ProgressCancelException)
            {
                // Ends the keepers and deletes their files before rethrowing; the finally block
                // then runs EndAddingRows again and closes the readers.
                DataKeepersEndAddingRows();
                DataKeepersDeleteTempFiles();
                throw;
            }
            catch (Exception exc)
            {
                Settings.LogError(Settings.Log__TableReadingError);
                Settings.LogException(exc);
                throw;
            }
            finally
            {
                // Reader cleanup
                DataKeepersEndAddingRows();
                // Cancelling first lets Close skip reading through rows that are still unread.
                m_sourceCommand.Cancel();
                m_targetCommand.Cancel();
                // Close errors are only logged, so the second reader is still closed and an
                // exception already in flight is not replaced.
                try
                {
                    m_sourceReader.Close(); // Close SqlDataReader.
                }
                catch (SqlException exc)
                {
                    Settings.LogException(exc);
                }
                try
                {
                    m_targetReader.Close(); // Close SqlDataReader.
                }
                catch (SqlException exc)
                {
                    Settings.LogException(exc);
                }
                if (m_cancelCompare)
                {
                    Settings.LogInfo(Settings.Log__ComparisonCanceled);
                }
            }

            // Reached only after success or a user cancel. Removes the sync column that
            // OrganizeColumns put into the equals keeper.
            m_dkEquals.Columns.Remove(s_sSyncColName);
            // recommended by MSDN as a way to release file locks
            GC.Collect();
        }

        #endregion

		/// <summary>
		/// Result of a key or value comparison, seen from the source: SourceIsBigger means the
		/// target row sorts first, so in the merge that target row has no match. CantCompare means
		/// the values could not be converted or ordered.
		/// </summary>
		private enum CompareResult
		{
			Equal = 0,
			SourceIsBigger = 1,
			TargetIsBigger = 2,
			CantCompare = 3
		}

		/// <summary>
		/// Compares keys of two rows.
		/// </summary>
		/// <param name="row1">First row to compare.</param>
		/// <param name="row2">Second row to compare.</param>
		/// <param name="cmpOptions">Data compare options.</param>
		private CompareResult CompareRowKeys(object[] row1, object[] row2, ComparisionOptions cmpOptions,
			out ConflictField conflict)
        {
            // Keys are the first m_arrKeyColumns.Count entries of a reader row, and the first key
            // pair that is not Equal decides, so keys compare as a tuple. A null row is an
            // exhausted reader and sorts after any real row.
            conflict = null;
            if (row1 == null)
            {
                return CompareResult.SourceIsBigger;
            }
            else
            {
                if (row2 == null)
                {
                    return CompareResult.TargetIsBigger;
                }
                else
                {
					// Example with keys (A,B): (1,5) against (1,7) is Equal on A and then
					// TargetIsBigger on B, which is returned.
					for (int i = 0; i < m_arrKeyColumns.Count; i++)
					{
						var result = compareValues(row1[i], row2[i], cmpOptions, m_arrKeyColumns[i], true, out conflict);
						if (result != CompareResult.Equal)
						{
							return result; 
						}
                    }
                }
            }
            return CompareResult.Equal;
        }

		/// <summary>
		/// Compares data columns of two rows.
		/// </summary>
		/// <param name="rowSource">First row to compare.</param>
		/// <param name="rowTarget">Second row to compare.</param>
		/// <param name="cmpOptions">Data compare options.</param>
		private void CompareRowData(object[] rowSource, object[] rowTarget, ComparisionOptions cmpOptions,
			DataToCompare compareFlags)
        {
            // Any result other than Equal marks a column as differing, including CantCompare from
            // a failed conversion.
            var isDiffer = false;
            var arrDiffColumns = new BitArray(m_arrNotKeyColumns.Count);

			for (int i = 0; i < m_arrNotKeyColumns.Count; i++)
			{
				var sourceColName = m_arrNotKeyColumns[i].UniqueSourceName;
				var targetColName = m_arrNotKeyColumns[i].UniqueTargetName;
				// The source-only and target-only keepers find a column by name; their index minus
				// one (for the sync column) is the column's index in the reader row.
				object objSourceVal = rowSource[m_dkSourceOnly.Columns.GetIndexByName(sourceColName) - 1];
				object objTargetVal = rowTarget[m_dkTargetOnly.Columns.GetIndexByName(targetColName) - 1];

				ConflictField conflict;
				// Ignored columns are skipped before compareValues runs, so their values never
				// make a row differ.
				if (!m_columnIgnoreList[i] &&
					compareValues(objSourceVal, objTargetVal, cmpOptions, m_arrNotKeyColumns[i], false, out conflict) !=
					CompareResult.Equal)
				{
					//table for rows which diff only by keys,so we don't care about not key columns
					if (!m_dkDifferent.Columns[sourceColName + s_sDiffColsSourceExt].ExtendedProperties.Contains("OnlyEqualRecords"))
						m_dkDifferent.Columns[sourceColName + s_sDiffColsSourceExt].ExtendedProperties.Add("OnlyEqualRecords", false);

					// The property is added only the first time a row differs in this column, on
					// both its #1 and #2 columns; columns that never differ don't get it.
					if (!m_dkDifferent.Columns[targetColName + s_sDiffColsTargetExt].ExtendedProperties.Contains("OnlyEqualRecords"))
						m_dkDifferent.Columns[targetColName + s_sDiffColsTargetExt].ExtendedProperties.Add("OnlyEqualRecords", false);

					isDiffer = true;
					arrDiffColumns[i] = true;
				}
			}

			if (isDiffer)
            {   // values are different

                // Save differences if needed
                if (compareFlags.CmpModified)
                {
					// Keys come from the source row, which matched the target's under the key
					// comparison.
					for (int i = 0; i < m_arrKeyColumns.Count; i++)
						m_arrObjUnion[i] = rowSource[i];
                
					for (int i = 0; i < m_arrNotKeyColumns.Count; i++)
					{
						// Example with 2 keys: non-key 1 reads reader index 3 from both rows and
						// fills buffer slots 4 and 5, which match differ keeper columns 5 and 6,
						// after its sync column.
						int dkCol = (i * 2) + m_arrKeyColumns.Count;
						int srcCol = i + m_arrKeyColumns.Count;

						bool ignored = m_columnIgnoreList[i];
						bool diff = arrDiffColumns[i];
						// Every cell carries a state, so a stored row shows which columns were
						// ignored, which differed and which matched.
						CellState state = ignored ? CellState.NotCompared : diff ? CellState.NotEqual : CellState.Equal;
						m_arrObjUnion[dkCol] = new DataCell(rowSource[srcCol], state);
						m_arrObjUnion[dkCol + 1] = new DataCell(rowTarget[srcCol], state);
                    }

					m_dkDifferent.AddRow(m_arrObjUnion);
                }

                // Counted even when CmpModified is off and the row is not stored.
                m_RCounts.RowsModified++;
            }
            else
            {
                if (compareFlags.CmpEquals)
                {
                    // values are equal
                    rowSource.CopyTo(m_arrObjEqual, 0);
                    // Source values fill slots 0 to FieldCount-1. While the sync column is still
                    // in the equals keeper, startIdx equals FieldCount, so target values of
                    // flagged columns follow. Example: 3 columns with index 2 flagged gives [s0,
                    // s1, s2, t2].
                    int startIdx = m_dkEquals.Columns.Count - 1;
                    for (int i = 0; i < m_targetIndexesForEqualsDK.Count; i++)
                    {
                        var targetObj = rowTarget.GetValue(m_targetIndexesForEqualsDK[i]);
                        m_arrObjEqual.SetValue(targetObj, startIdx + i);
                    }
                    m_dkEquals.AddRow(m_arrObjEqual);
                }

                // Counted even when CmpEquals is off and the row is not stored.
                m_RCounts.RowsEquals++;
            }
        }

		/// <summary>
		/// Compares two values and returns which of them is bigger, or CantCompare
		/// </summary>
		private CompareResult compareValues(object source, object target, ComparisionOptions cmpOptions,
			TAPairColumnWithUniqueNames columnPair, bool comparingKeys, out ConflictField conflict)
        {
            conflict = null;

            // Null and DBNull sort before any value and are equal to each other, for keys and data
            // alike.
            if (isNull(source))
            {
                if (isNull(target))
                    return CompareResult.Equal;
                return CompareResult.TargetIsBigger;
            }
            else
            {
                if (isNull(target))
                    return CompareResult.SourceIsBigger;
            }

            #region Explicit compares (uses 'if' instead 'switch-case')

            // When exactly one side is Excel, a numeric-typed column's values become doubles if
            // their text parses, so "5" read from Excel can match 5 from the other server.
            if (TAPLRoot.SourceServerType != TAPLRoot.TargetServerType)
            { //it can help to compare number fields from Excel to other types
                if (TAPLRoot.SourceServerType == ServerType.Excel ||
                    TAPLRoot.TargetServerType == ServerType.Excel)
                {
                    source = ParseToDoubleFromExcelString(source, columnPair.Source.GetCompatibleType());
                    target = ParseToDoubleFromExcelString(target, columnPair.Target.GetCompatibleType());
                }
            }

            // Converts the source to the target's runtime type so both sides compare as one type.
            // If that fails the result is CantCompare, and conflict details are filled in only for
            // keys.
            if (!CastSourceValueToTarget(ref source, target, columnPair, comparingKeys, out conflict))
            {
                return CompareResult.CantCompare;
            }

            int iCommandResult;

            // Branches on the target's type, which after a successful cast is also the source's
            // type.
            if (target is string)
            {
                iCommandResult = compareStrings((string)source, (string)target, cmpOptions, comparingKeys);
            }
            else if (target is byte[])
            {
                iCommandResult = compareBytes((byte[])source, (byte[])target, comparingKeys);
            }
			else if (!comparingKeys)
			{
				// numeric comparison by string representation
				if (target is float || target is double)
				{
					// Non-key floating values are equal only when their default string forms
					// match. Every non-key branch returns 0 or 1, so data comparisons give Equal
					// or SourceIsBigger and never an order.
					iCommandResult = source.ToString() == target.ToString() ? 0 : 1;
				}
				else
				{
					iCommandResult = source.Equals(target) ? 0 : 1;
				}
			}
            else
            {
                // Keys need a real order for the merge; CastSourceValueToTarget has already
                // rejected key values that aren't IComparable.
                iCommandResult = ((IComparable)source).CompareTo(target);
            }

            if (iCommandResult > 0)
                return CompareResult.SourceIsBigger;
            else if (iCommandResult < 0)
                return CompareResult.TargetIsBigger;
            
            return CompareResult.Equal;

            #endregion
        }

        private bool isNull(object value)
        {
            return value == null || value == DBNull.Value;
        }

		/// <summary>
		/// Explicit type casting; it is required for comparison of types with the same .NET data types,
		/// specifically for CHAR/NCHAR comparison, when SQL Server implicitly adds padding white space characters.
		/// </summary>
        private bool CastSourceValueToTarget(ref object source, object target, TAPairColumnWithUniqueNames columnPair,
			bool comparingKeys, out ConflictField conflict)
        {
            conflict = null;

            // Values of the same runtime type, such as two strings or two Int64 values, need no
            // conversion.
            if (source.GetType() == target.GetType())
                return true;

            try
            {
                // Example: an Int32 source against an Int64 target becomes Int64. A Guid source
                // against a string target throws, because Guid is not IConvertible, and becomes a
                // conflict.
                source = Convert.ChangeType(source, target.GetType());
            }
            catch (Exception ex)
            {
                if (comparingKeys)
                {
                    conflict = new ConflictField(ConflictTypes.CannotCompare, ex.Message) {
                            SourceColumn = columnPair.Source.Name,
                            TargetColumn = columnPair.Target.Name,
                            SourceType = columnPair.Source.NativeTypeName,
                            TargetType = columnPair.Target.NativeTypeName };

                    // Values of 50 characters or more are shown as their first 50 characters
                    // followed by "...".
                    string sVal = source.ToString();
                    string tVal = target.ToString();
                    if (sVal.Length >= 50)
                        sVal = sVal.Substring(0, 50) + "...";
                    if (tVal.Length >= 50)
                        tVal = tVal.Substring(0, 50) + "...";

                    conflict.SourceValue = sVal;
                    conflict.TargetValue = tVal;
                }
                return false;
            }

            // Converted keys must also be orderable for the merge; non-key values only need
            // Equals.
            if (comparingKeys && !(source is IComparable))
            {
                conflict = new ConflictField(ConflictTypes.CannotCompare, "Source value can't be compared with target.") {
                            SourceColumn = columnPair.Source.Name,
                            TargetColumn = columnPair.Target.Name,
                            SourceType = columnPair.Source.NativeTypeName,
                            TargetType = columnPair.Target.NativeTypeName };
                return false;
            }

            return true;
        }

        private int compareStrings(string source, string target, ComparisionOptions cmpOptions, bool comparingKeys)
        {
            // Case and whitespace options apply only to non-key values. Keys always compare
            // exactly, so an option can never make two distinct keys match.
            if (cmpOptions.IgnoreWhitespace && !comparingKeys)
            {
                source = trimAllWhiteSpace(source);
                target = trimAllWhiteSpace(target);
            }

            // With IgnoreCase, "Abc" and "aBC" compare as 0 in a data column but differ as keys.
            StringComparison comparison = (cmpOptions.IgnoreCase && !comparingKeys) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return String.Compare(source, target, comparison);
        }

        private int compareBytes(byte[] source, byte[] target, bool comparingKeys)
        {
            // For data columns, a length mismatch counts as a difference at once, without
            // scanning.
            if (!comparingKeys && source.LongLength != target.LongLength)
            {
                return 1;
            }

            // Keys compare byte by byte as unsigned values, and on a shared prefix the shorter
            // array is smaller: {1,2} < {1,2,3}, and {1,3} > {1,2,9}.
            long minLength = Math.Min(source.LongLength, target.LongLength);
            for (long i = 0; i < minLength; ++i)
            {
                if (source[i] != target[i])
                    return source[i].CompareTo(target[i]);
            }

            if (source.LongLength != target.LongLength)
            {
                return source.LongLength < target.LongLength ? -1 : 1;
            }

            return 0;
        }

        /// <summary>
        /// Finds duplicated rows in compared data and adds them to a special bin
        /// </summary>
        /// <returns>true if duplicated rows were found</returns>
        private bool CheckForDuplicatedRow(ComparisonContext c)
        {
            // Called just after both sides advanced past a matching pair, so the previous-row
            // buffers hold the matched rows and the current rows follow them.
            ConflictField conflict;
            bool sourceDup = CompareRowKeys(c.RowSource, c.RowSourcePrevious, c.CmpOptions, out conflict) == CompareResult.Equal;
            bool targetDup = CompareRowKeys(c.RowTarget, c.RowTargetPrevious, c.CmpOptions, out conflict) == CompareResult.Equal;

            // Both matched rows are filed as Duplicate conflicts even when only one side repeats,
            // since no single pairing can be chosen.
            if (sourceDup || targetDup)
            {
                // dup records are added to data keeper
                AddDuplicatedSourceRow(c.RowSourcePrevious, c);
                AddDuplicatedTargetRow(c.RowTargetPrevious, c);

                // process duplicated rows
                while (sourceDup || targetDup)
                {
                    // Each pass advances only the sides still repeating. A side stops at its first
                    // row with a new key or at end of data, where a null row never compares Equal.
                    // Example: source keys 1,1,2 and target keys 1,2 file two source rows and one
                    // target row, then the merge resumes with 2 against 2.
                    if (sourceDup)
                    {
                        AddDuplicatedSourceRow(c.RowSource, c);
                        ReadRowFromSource(c);
                        sourceDup = CompareRowKeys(c.RowSource, c.RowSourcePrevious, c.CmpOptions, out conflict) == CompareResult.Equal;
                    }
                    if (targetDup)
                    {
                        AddDuplicatedTargetRow(c.RowTarget, c);
                        ReadRowFromTarget(c);
                        targetDup = CompareRowKeys(c.RowTarget, c.RowTargetPrevious, c.CmpOptions, out conflict) == CompareResult.Equal;
                    }
                }
                return true;
            }

            return false;
        }
        
        private void ReadRowFromSource(ComparisonContext c)
        {
            c.SourceReaderAlive = ReadRow(m_sourceReader, ref c.RowSource, c.RowSourcePrevious, c.Progress);
        }

        private void ReadRowFromTarget(ComparisonContext c)
        {
            c.TargetReaderAlive = ReadRow(m_targetReader, ref c.RowTarget, c.RowTargetPrevious, c.Progress);
        }

        /// <summary>
        /// Copies the current row into prevRow before reading, so prevRow always holds the row the
        /// caller last saw. The cancel flag is checked before Read, after a successful Read and
        /// before returning. Progress advances only for rows actually read.
        /// </summary>
        private bool ReadRow(DbDataReader reader, ref object[] row, object[] prevRow, ICommandProgress progress)
        {
            row.CopyTo(prevRow, 0);

            if (m_cancelCompare) throw new UserCanceledException();

			var result = reader.Read();

			if (result)
            {
                if (m_cancelCompare) throw new UserCanceledException();

                // use GetValues as it works faster than GetValue()
                reader.GetValues(row);
            }
            else
            {
                // Setting the caller's row to null through ref is how CompareRowKeys later sees
                // this side as exhausted.
                row = null;
            }

            if (m_cancelCompare) throw new UserCanceledException();

            if ((progress != null) && (result))
            {
                progress.CurrentStep++;
                progress.CurrentIndex++;
            }

			return result;
        }

		/// <summary>
		/// Counted whether or not CmpSourceOnly stores the row; AddTargetOnlyRow works the same way
		/// for the target.
		/// </summary>
		private void AddSourceOnlyRow(ComparisonContext c)
		{
			if (c.CompareFlags.CmpSourceOnly)
			{
				m_dkSourceOnly.AddRow(c.RowSource);
			}
			m_RCounts.RowsSourceOnly++;
		}

		private void AddTargetOnlyRow(ComparisonContext c)
		{
			if (c.CompareFlags.CmpTargetOnly)
			{
				m_dkTargetOnly.AddRow(c.RowTarget);
			}
			m_RCounts.RowsTargetOnly++;
		}

		private void AddDuplicatedSourceRow(object[] row, ComparisonContext c)
		{
            AddDuplicatedRow(row, m_dkConflictSource, c.CompareFlags, ref m_RCounts.RowsSourceConflict);
		}

		private void AddDuplicatedTargetRow(object[] row, ComparisonContext c)
		{
			AddDuplicatedRow(row, m_dkConflictTarget, c.CompareFlags, ref m_RCounts.RowsTargetConflict);
		}

		/// <summary>
		/// Duplicates share the conflict keepers with unconvertible keys and are told apart by the
		/// ConflictField's type.
		/// </summary>
		private void AddDuplicatedRow(object[] row, DataKeeper dk, DataToCompare compareFlags, ref int rowCount)
        {
            var conflict = new ConflictField(ConflictTypes.Duplicate);
            AddConflictRow(compareFlags, dk, row, conflict, ref rowCount);
        }

        /// <summary>
        /// The counter rises even when CmpConflict is off; only storage is skipped. The row is
        /// copied into an array one longer, whose last slot holds the ConflictField, matching the
        /// ConflictField column that OrganizeColumns adds last to both conflict keepers.
        /// </summary>
        private void AddConflictRow(DataToCompare compareFlags, DataKeeper dk, object[] row, ConflictField conflict, ref int rowCount)
        {
            rowCount++;
            if (!compareFlags.CmpConflict)
                return;

            var extendedRow = new object[row.Length + 1];
            row.CopyTo(extendedRow, 0);
            extendedRow[row.Length] = conflict;

            dk.AddRow(extendedRow);
        }

        /// <summary>
        /// Returns a string with all whites spaces (tab, space, cr and lf) removed
        /// </summary>
        private string trimAllWhiteSpace(string value)
        {
            // Removes every character Char.IsWhiteSpace accepts, inner ones too: "a b\tc\r\n"
            // becomes "abc".
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                Char ch = value[i];
                if (!Char.IsWhiteSpace(ch))
                {
                    result.Append(ch);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Converts the all string in object to the double to Excel object.
        /// </summary>
        /// <param name="obj">The object or value for compare</param>
        private object ParseToDoubleFromExcelString(object obj, CommonDatatype type)
        {
            // Converts only columns whose compatible type is Integer or Float, and only when the
            // text parses as a double: "12.5" becomes 12.5, while "n/a" is returned unchanged.
            double i;

            switch (type)
            {
                case CommonDatatype.Integer:
                case CommonDatatype.Float:
                    if (double.TryParse(obj.ToString(), out i))
                        obj = Convert.ToDouble(obj.ToString().ToLower());
                    break;
            }
            return obj;
        }

        #region Query functions

        /// <summary>
        /// Builds both SELECT statements and, in the same pass, adds matching columns to the
        /// source-only, target-only and conflict keepers. Keys come first and non-keys after, in
        /// list order, so reader columns and keeper columns after the sync column line up by
        /// position.
        /// </summary>
        private void CreateQueryTexts(TAObjectWithColumns iTableSource, TAObjectWithColumns iTableTarget, 
            out string sQuerySource, out string sQueryTarget, bool extractDataOnly, int rowLimit)
        {
            string sKeySource = string.Empty;
            string sKeyTarget = string.Empty;
            string sOrderSource = string.Empty;
            string sOrderTarget = string.Empty;

            #region prepare key columns

            for (int i = 0; i < m_arrKeyColumns.Count; i++)
			{
				var columnPair = m_arrKeyColumns[i];
				var sourceColumn = columnPair.Source;
				sKeySource += sourceColumn.GetStringForSelect(m_arrKeyColumns[i].UniqueSourceName) + ",";

				var targetColumn = columnPair.Target;
				sKeyTarget += targetColumn.GetStringForSelect(m_arrKeyColumns[i].UniqueTargetName) + ",";
                
				// Both ORDER BY clauses use the target column's compatible type, so both sides
				// sort a key as the same type.
				var commonDataType = m_arrKeyColumns[i].Target.GetCompatibleType();
				sOrderSource += sourceColumn.GetStringForOrderBy(m_arrKeyColumns[i].UniqueSourceName, commonDataType) + ",";
				sOrderTarget += targetColumn.GetStringForOrderBy(m_arrKeyColumns[i].UniqueTargetName, commonDataType) + ",";

                var SourceColName = m_arrKeyColumns[i].Source.Name;
                var TargetColName = m_arrKeyColumns[i].Target.Name;
                // Captions name a column together with its counterpart: source Id and target ID
                // give "Id(ID)" on the source side and "ID(Id)" on the target side.
                CreateUsualColumn(m_dkSourceOnly, m_arrKeyColumns[i].UniqueSourceName,
                        GetSourceName(SourceColName, TargetColName), SourceColName, m_arrKeyColumns[i].Source.GetCompatibleType());

				CreateUsualColumn(m_dkTargetOnly, m_arrKeyColumns[i].UniqueTargetName,
                        GetTargetName(SourceColName, TargetColName), TargetColName, m_arrKeyColumns[i].Target.GetCompatibleType());

				CreateUsualColumn(m_dkConflictSource, m_arrKeyColumns[i].UniqueSourceName,
						GetSourceName(SourceColName, TargetColName), SourceColName, m_arrKeyColumns[i].Source.GetCompatibleType());

				CreateUsualColumn(m_dkConflictTarget, m_arrKeyColumns[i].UniqueTargetName,
						GetTargetName(SourceColName, TargetColName), TargetColName, m_arrKeyColumns[i].Target.GetCompatibleType());
			}

            sOrderSource = sOrderSource.TrimEnd(',');
            sOrderTarget = sOrderTarget.TrimEnd(',');
            #endregion

            #region prepare not key columns

			for (int i = 0; i < m_arrNotKeyColumns.Count; i++)
			{
				var columnPair = m_arrNotKeyColumns[i];
				var sourceColumn = columnPair.Source;
				var targetColumn = columnPair.Target;

				sKeySource += sourceColumn.GetStringForSelect(m_arrNotKeyColumns[i].UniqueSourceName) + ",";
				sKeyTarget += targetColumn.GetStringForSelect(m_arrNotKeyColumns[i].UniqueTargetName) + ",";

				var SourceColName = m_arrNotKeyColumns[i].Source.Name;
				var TargetColName = m_arrNotKeyColumns[i].Target.Name;

				CreateUsualColumn(m_dkSourceOnly, m_arrNotKeyColumns[i].UniqueSourceName,
				                  GetSourceName(SourceColName, TargetColName), SourceColName, m_arrNotKeyColumns[i].Source.GetCompatibleType());

				CreateUsualColumn(m_dkTargetOnly, m_arrNotKeyColumns[i].UniqueTargetName,
				                  GetTargetName(SourceColName, TargetColName), TargetColName, m_arrNotKeyColumns[i].Target.GetCompatibleType());

				CreateUsualColumn(m_dkConflictSource, m_arrNotKeyColumns[i].UniqueSourceName,
				                  GetSourceName(SourceColName, TargetColName), SourceColName, m_arrNotKeyColumns[i].Source.GetCompatibleType());

				CreateUsualColumn(m_dkConflictTarget, m_arrNotKeyColumns[i].UniqueTargetName,
				                  GetTargetName(SourceColName, TargetColName), TargetColName, m_arrNotKeyColumns[i].Target.GetCompatibleType());
			}
			sKeySource = sKeySource.TrimEnd(',');
			sKeyTarget = sKeyTarget.TrimEnd(',');
			#endregion

			string sCustomFilterSource = string.Empty;
			string sCustomFilterTarget = string.Empty;
			if (!string.IsNullOrEmpty(m_Owner.CustomFilterSource))
				sCustomFilterSource = " WHERE " + m_Owner.CustomFilterSource;
			if (!string.IsNullOrEmpty(m_Owner.CustomFilterTarget))
				sCustomFilterTarget = " WHERE " + m_Owner.CustomFilterTarget;

		    // A negative rowLimit means no TOP clause; 100 gives "SELECT TOP 100 source1,... FROM
		    // <container>.<table> WHERE <filter> ORDER BY ...".
		    string rowLimitStr = rowLimit >= 0 ? " TOP " + rowLimit : "";
            string sQueryBase = "SELECT" + rowLimitStr + " {0} FROM {1}.{2}";
            string sQuerySrcBase = sQueryBase + sCustomFilterSource;
            string sQueryTrgBase = sQueryBase + sCustomFilterTarget;

            // extractDataOnly leaves out ORDER BY, although the merge in CompareData depends on
            // that ordering.
            if (!extractDataOnly)
            {
                sQuerySrcBase += " ORDER BY " + sOrderSource;
                sQueryTrgBase += " ORDER BY " + sOrderTarget;
            }

            // {0} takes the select list, {1} the quoted container name and {2} the quoted table
            // name.
            sQuerySource = string.Format(sQuerySrcBase, sKeySource, iTableSource.Container.NameQuoted, iTableSource.NameQuoted);
            sQueryTarget = string.Format(sQueryTrgBase, sKeyTarget, iTableTarget.Container.NameQuoted, iTableTarget.NameQuoted);
        }

        /// <summary>
        /// The equals keeper gets the buffer length, since its rows can carry more values than it
        /// has columns.
        /// </summary>
        private void DataKeepersBeginAddingRows(int realColumnCountForEquals)
        {
            m_dkEquals.BeginAddingRows(realColumnCountForEquals);
            m_dkDifferent.BeginAddingRows();
            m_dkSourceOnly.BeginAddingRows();
            m_dkTargetOnly.BeginAddingRows();
            m_dkConflictSource.BeginAddingRows();
            m_dkConflictTarget.BeginAddingRows();
        }

        private void DataKeepersEndAddingRows()
        {
            m_dkTargetOnly.EndAddingRows();
            m_dkEquals.EndAddingRows();
            m_dkSourceOnly.EndAddingRows();
            m_dkDifferent.EndAddingRows();
            m_dkConflictSource.EndAddingRows();
            m_dkConflictTarget.EndAddingRows();
        }

        private void DataKeepersDeleteTempFiles()
        {
            m_dkTargetOnly.DeleteDataKeeperFile();
            m_dkEquals.DeleteDataKeeperFile();
            m_dkSourceOnly.DeleteDataKeeperFile();
            m_dkDifferent.DeleteDataKeeperFile();
            m_dkConflictSource.DeleteDataKeeperFile();
            m_dkConflictTarget.DeleteDataKeeperFile();
        }

		/// <summary>
		/// Take a array of TAPairColumn and return a array of TAPairColumnWithUniqueNames
		/// </summary>
		/// <param name="list">Source array of TAPairColumn</param>
		/// <returns>Return array of TAPairColumnWithUniqueNames where unique values are inserted.</returns>
		private IList<TAPairColumnWithUniqueNames> CreateUniqueNamesForColumns(IList<TAPairColumn> list)
        {
            // Numbers only complete pairs, so the numbers stay consecutive: pairs A, B (no target)
            // and C give source1/target1 to A and source2/target2 to C. The queries select under
            // these aliases and the keeper columns are named after them.
            IList<TAPairColumnWithUniqueNames> returnArr = new List<TAPairColumnWithUniqueNames>(list.Count);
            int pi = 0;
            foreach (TAPairColumn pair in list)
            {
                if (pair.Source != null && pair.Target != null)
                {
                    pi++;
                    returnArr.Add(new TAPairColumnWithUniqueNames(pair, "source" + pi.ToString(), "target" + pi.ToString()));
                }
            }
            return returnArr;
        }

        private void FillColumnIgnoreList(ComparisionOptions cmpOptions)
        {
            m_columnIgnoreList = new bool[m_arrNotKeyColumns.Count];
			for (int i = 0; i < m_arrNotKeyColumns.Count; i++)
			{
				m_columnIgnoreList[i] = false;
				TAColumn sourceColumn = m_arrNotKeyColumns[i].Source;
				TAColumn targetColumn = m_arrNotKeyColumns[i].Target;
			
				// A column is ignored when any enabled option matches either side; with
				// IgnoreGUID, a GUID on the target side alone is enough.
				if ((cmpOptions.IgnoreTimestamp && (sourceColumn.IsTypeTimestamp() || targetColumn.IsTypeTimestamp())) ||
					(cmpOptions.IgnoreGUID && (sourceColumn.IsTypeGUID() || targetColumn.IsTypeGUID())) ||
					(cmpOptions.IgnoreIdentityFields && (sourceColumn.IsActualForIgnoreIdentity() || targetColumn.IsActualForIgnoreIdentity())) ||
                    (cmpOptions.IgnoreBlobs && (sourceColumn.IsTypeBlob() || targetColumn.IsTypeBlob()))
				   )
				{
					m_columnIgnoreList[i] = true;
				}
			}
        }

        private void CreateArraysForDiffAndEqualData()
        {
            //for adding into differ and into equals tables
            m_arrObjUnion = new object[m_dkDifferent.Columns.Count - 1];// not recored for sync
            m_targetIndexesForEqualsDK = new List<int>();
            for (int i = 1; i < m_dkEquals.Columns.Count; i++)// we skip first recond, because it's recorded for sync
            {
                // i - 1 turns an equals-keeper index into a reader index.
                if (m_dkEquals.Columns[i].ExtendedProperties.Contains(@"SourceTargetDiffer"))
                    m_targetIndexesForEqualsDK.Add(i - 1);
            }

            //for adding into differ and into equals tables
            m_arrObjEqual = new object[m_sourceReader.FieldCount + m_targetIndexesForEqualsDK.Count];// not recored for sync
        }

        /// <summary>
        /// Connects each side if needed, then runs both queries at once on two threads so neither
        /// waits for the other; the calling thread polls Join every 50 ms until both finish.
        /// </summary>
        private void ExecuteQuery(TAObjectWithColumns iTableSource, TAObjectWithColumns iTableTarget, string sQuerySource, string sQueryTarget)
        {
            if (!iTableSource.Connection.Connected)
                iTableSource.Connection.Connect();

            if (!iTableTarget.Connection.Connected)
                iTableTarget.Connection.Connect();

            m_sourceCommand = iTableSource.Connection.CreateDbCommand(sQuerySource);
            m_targetCommand = iTableTarget.Connection.CreateDbCommand(sQueryTarget);

            m_sourceCommand.CommandTimeout = iTableSource.Connection.Parameters.ExecutionTimeout;
            m_targetCommand.CommandTimeout = iTableTarget.Connection.Parameters.ExecutionTimeout;

            m_sourceException = m_targetException = null;
            var threadFirst = new Thread(OpenFirstQuery);
            var threadSecond = new Thread(OpenSecondQuery);
            threadFirst.Start();
            threadSecond.Start();
            while (!threadFirst.Join(50)) { }
            while (!threadSecond.Join(50)) { }

            // The source failure is checked first, so if both queries fail only the source
            // exception is thrown; any reader that did open is closed before throwing.
            if (m_sourceException != null)
            {
                Settings.LogError(Settings.Log__TableReadingError);
                Settings.LogException(m_sourceException);
                if (m_sourceReader != null)
                    m_sourceReader.Close();
                if (m_targetReader != null)
                    m_targetReader.Close();
                throw m_sourceException;
            }
            if (m_targetException != null)
            {
                Settings.LogError(Settings.Log__TableReadingError);
                Settings.LogException(m_targetException);
                if (m_sourceReader != null)
                    m_sourceReader.Close();
                if (m_targetReader != null)
                    m_targetReader.Close();
                throw m_targetException;
            }
        }

        /// <summary>
        /// Runs on a worker thread; an exception is stored rather than thrown so ExecuteQuery can
        /// rethrow it on the calling thread. OpenSecondQuery does the same for the target.
        /// </summary>
        private void OpenFirstQuery()
        {
            try
            {
                m_sourceReader = m_sourceCommand.ExecuteReader(); // Initialize SqlDataReader.
            }
            catch (Exception ex)
            {
                m_sourceException = ex;
            }
        }

        private void OpenSecondQuery()
        {
            try
            {
                m_targetReader = m_targetCommand.ExecuteReader(); // Initialize SqlDataReader.
            }
            catch (Exception ex)
            {
                m_targetException = ex;
            }
        }

        #endregion

        #region Columns functions

        /// <summary>
        /// Maps the common type to the .NET type the keeper column holds, e.g. Bool becomes Int32,
        /// Integer becomes Int64 and Timestamp becomes DateTime. Caption and Name are kept as
        /// extended properties.
        /// </summary>
        private void CreateUsualColumn(DataKeeper table, string sUniqueName, string sCaption, string sName, CommonDatatype Type)
        {
            Type tpUsed = null;
            switch (Type)
            {
                case CommonDatatype.BLOB:
                    tpUsed = typeof(byte[]);
                    break;
                case CommonDatatype.Bool:
                    tpUsed = typeof(Int32);
                    break;
                case CommonDatatype.DateTime:
                case CommonDatatype.Timestamp:
                case CommonDatatype.Date:
                    tpUsed = typeof(DateTime);
                    break;

                case CommonDatatype.Decimal:
                    tpUsed = typeof(decimal);
                    break;

                case CommonDatatype.TimeSpan:
                    tpUsed = typeof(TimeSpan);
                    break;

                case CommonDatatype.Float:
                    tpUsed = typeof(double);
                    break;

                case CommonDatatype.GUID:
                    tpUsed = typeof(Guid);
                    break;

                case CommonDatatype.Integer:
                    tpUsed = typeof(Int64);
                    break;

                case CommonDatatype.String:
                    tpUsed = typeof(string);
                    break;
                
                case CommonDatatype.Unsupported:
                    tpUsed = typeof(object);
                    break;

                case CommonDatatype.XML:
                    tpUsed = typeof(XmlDataDocument);
                    break;

				case CommonDatatype.DateTimeWithZone:
					tpUsed = typeof(DateTimeOffset);
					break;
			}

			var col = new DKColumn(sUniqueName, tpUsed);
			col.ExtendedProperties.Add("Caption", sCaption);
			col.ExtendedProperties.Add("Name", sName);
			table.Columns.Add(col);
		}

		/// <summary>
		/// Adds the bool sync column tagged ColumnStatus.Sync; CompareData calls it before any
		/// other column is added, so it lands at index 0.
		/// </summary>
		private void CreateSyncColumn(DataKeeper dk)
        {
            DKColumn colSync = new DKColumn(s_sSyncColName, typeof(bool));
            dk.Columns.Add(colSync);
            dk.Columns[s_sSyncColName].ExtendedProperties.Add("Stat", ColumnStatus.Sync);
        }

		/// <summary>
		/// Only complete pairs with NeedCompare take part; the resulting key order sets the ORDER
		/// BY and the key positions in every row.
		/// </summary>
		private void FillColumnsArrays(IList<TAPairColumnWithUniqueNames> iPairColumns)
		{
			foreach (var columnPair in iPairColumns)
			{
				if (columnPair.Source != null && columnPair.Target != null && columnPair.NeedCompare)
				{
					if (columnPair.IsKeyColumn)
						m_arrKeyColumns.Add(columnPair);
					else
						m_arrNotKeyColumns.Add(columnPair);
				}
			}
		}

		private string GetSourceName(string Source, string Target)
		{
			return Source + "(" + Target + ")";
		}

		private string GetTargetName(string Source, string Target)
		{
			return Target + "(" + Source + ")";
		}

		private string GetPairName(string Source, string Target)
		{
			return Source + " - " + Target;
		}

		/// <summary>
		/// Builds the equals and differ layouts and tags every keeper's columns with a Stat. Equals
		/// pairs the i-th columns of the two orphan keepers, which CreateQueryTexts filled in the
		/// same order. Differ gets a sync column, one column per key and a #1/#2 pair per non-key,
		/// and both conflict keepers get a trailing ConflictField column.
		/// </summary>
		private void OrganizeColumns(ComparisionOptions cmpOptions)
		{
			DKColumn col;

			for (int i = 0; i < m_dkSourceOnly.Columns.Count; i++)
			{
				string sourceCol = m_dkSourceOnly.Columns[i].ColumnName;
				string targetCol = m_dkTargetOnly.Columns[i].ColumnName;

				// The sync column keeps its own name so it can be found and removed later; other
				// columns become e.g. "source2 - target2".
				string uniqueName = sourceCol == s_sSyncColName ? s_sSyncColName : GetPairName(sourceCol, targetCol);
				DKColumn newCol = new DKColumn(uniqueName, m_dkSourceOnly.Columns[i].DataType);
				if (m_dkSourceOnly.Columns[i].ExtendedProperties.Contains("Name") &&
					m_dkTargetOnly.Columns[i].ExtendedProperties.Contains("Name"))
				{
					string sourceName = m_dkSourceOnly.Columns[i].ExtendedProperties["Name"].ToString();
					string targetName = m_dkTargetOnly.Columns[i].ExtendedProperties["Name"].ToString();
					newCol.ExtendedProperties.Add("SourceName", sourceName);
					newCol.ExtendedProperties.Add("TargetName", targetName);
					newCol.ExtendedProperties.Add("Caption", GetPairName(sourceName, targetName));
				}
				m_dkEquals.Columns.Add(newCol);
			}
			m_dkEquals.Columns[s_sSyncColName].ExtendedProperties.Add("Stat", ColumnStatus.Sync);


			col = new DKColumn(s_sSyncColName, typeof(bool));
			m_dkDifferent.Columns.Add(col);
			// Defaults to true because the differ row buffer never fills the sync column.
			m_dkDifferent.Columns[s_sSyncColName].DefaultValue = true;
			m_dkDifferent.Columns[s_sSyncColName].ExtendedProperties.Add("Stat", ColumnStatus.Sync);

			for (int i = 0; i < m_arrKeyColumns.Count; i++)
			{
				var sourceCol = m_arrKeyColumns[i].Source.Name;
				var targetCol = m_arrKeyColumns[i].Target.Name;
				var sourceUName = m_arrKeyColumns[i].UniqueSourceName;
				var targetUName = m_arrKeyColumns[i].UniqueTargetName;

				// A key column takes the source column's data type, since CompareRowData copies
				// key values from the source row.
				DKColumn newCol = new DKColumn(GetPairName(sourceUName, targetUName), m_dkSourceOnly.Columns[sourceUName].DataType);
				newCol.ExtendedProperties.Add("Stat", ColumnStatus.Key);
				newCol.ExtendedProperties.Add("Name", GetPairName(sourceCol, targetCol));
				m_dkDifferent.Columns.Add(newCol);

				m_dkSourceOnly.Columns[sourceUName].ExtendedProperties.Add("Stat", ColumnStatus.Key);
				m_dkTargetOnly.Columns[targetUName].ExtendedProperties.Add("Stat", ColumnStatus.Key);
				m_dkConflictSource.Columns[sourceUName].ExtendedProperties.Add("Stat", ColumnStatus.Key);
				m_dkConflictTarget.Columns[targetUName].ExtendedProperties.Add("Stat", ColumnStatus.Key);
				m_dkEquals.Columns[GetPairName(sourceUName, targetUName)].ExtendedProperties.Add("Stat", ColumnStatus.Key);
			}

			for (int i = 0; i < m_arrNotKeyColumns.Count; i++)
			{
				string sourceCol = m_arrNotKeyColumns[i].Source.Name;
				string targetCol = m_arrNotKeyColumns[i].Target.Name;
				string sourceUName = m_arrNotKeyColumns[i].UniqueSourceName;
				string targetUName = m_arrNotKeyColumns[i].UniqueTargetName;

                DKColumn newColSource = new DKColumn(sourceUName + s_sDiffColsSourceExt, m_dkSourceOnly.Columns[sourceUName].DataType);
                DKColumn newColTarget = new DKColumn(targetUName + s_sDiffColsTargetExt, m_dkTargetOnly.Columns[targetUName].DataType);

                newColSource.ExtendedProperties.Add("Stat", ColumnStatus.Differ | ColumnStatus.Source);
                newColTarget.ExtendedProperties.Add("Stat", ColumnStatus.Differ | ColumnStatus.Target);

                newColSource.ExtendedProperties.Add("Name", sourceCol);
                newColTarget.ExtendedProperties.Add("Name", targetCol);

                newColSource.ExtendedProperties.Add("Neighbour", targetCol);
                newColTarget.ExtendedProperties.Add("Neighbour", sourceCol);

				m_dkDifferent.Columns.Add(newColSource);
				m_dkDifferent.Columns.Add(newColTarget);

				m_dkSourceOnly.Columns[sourceUName].ExtendedProperties.Add("Stat", ColumnStatus.Compared);
                m_dkTargetOnly.Columns[targetUName].ExtendedProperties.Add("Stat", ColumnStatus.Compared);
				m_dkConflictSource.Columns[sourceUName].ExtendedProperties.Add("Stat", ColumnStatus.Compared);
				m_dkConflictTarget.Columns[targetUName].ExtendedProperties.Add("Stat", ColumnStatus.Compared);

				var cp = m_dkEquals.Columns[GetPairName(sourceUName, targetUName)].ExtendedProperties;
				cp.Add("Stat", ColumnStatus.Compared);

				var sourceOrg = m_arrNotKeyColumns[i].Source;
				var targetOrg = m_arrNotKeyColumns[i].Target;
				// Flagged columns can hold different source and target text in an equal row, so
				// CreateArraysForDiffAndEqualData reserves a target slot for each.
				if ((cmpOptions.IgnoreWhitespace && (sourceOrg.IsActualForIgnoreWhitespace() || targetOrg.IsActualForIgnoreWhitespace())) ||
					(cmpOptions.IgnoreCase && (sourceOrg.IsActualForIgnoreCase() || targetOrg.IsActualForIgnoreCase())) ||
					(m_columnIgnoreList[i]))
				{
					cp.Add("SourceTargetDiffer", true);
				}
				// Tagged separately because ignored columns are also flagged SourceTargetDiffer.
				if (m_columnIgnoreList[i])
				{
					cp.Add("Ignored", true);
				}
			}

			DKColumn confColSource = new DKColumn("ConflictField", typeof(int));
			DKColumn confColTarget = new DKColumn("ConflictField", typeof(int));
			m_dkConflictSource.Columns.Add(confColSource);
			m_dkConflictTarget.Columns.Add(confColTarget);
			confColSource.ExtendedProperties.Add("Stat", ColumnStatus.ConflictType);
			confColTarget.ExtendedProperties.Add("Stat", ColumnStatus.ConflictType);
		}

        #endregion

		/// <summary>
		/// Describes where each value to sync sits in a differ-keeper row, using the column split
		/// from the last CompareData. Keys get FieldIndex 1 to k, just after the sync column.
		/// Non-key i points to its #1 source column when synchForward and to its #2 target column
		/// otherwise. Example with 2 keys: non-key 0 gets 3 or 4, and non-key 1 gets 5 or 6.
		/// </summary>
		public SyncDataContext GetFieldsForUpdate(bool synchForward, TAObjectWithColumns tableSource, TAObjectWithColumns tableTarget)
        {
            SyncDataContext res = new SyncDataContext();
            res.Fields = new List<SyncFieldsContainer>();
            res.Keys = new List<SyncFieldsContainer>();
            res.TableSource = tableSource;
            res.TableTarget = tableTarget;

            int counter = 1;
            //process key fields
            foreach (TAPairColumn pair in m_arrKeyColumns)
            {
                SyncFieldsContainer sf = new SyncFieldsContainer();
            
                string sourceColumnName, targetColumnName;
                // Syncing backward swaps the captions, so the target side supplies the values.
                if (synchForward)
                {
                    sourceColumnName = pair.CaptionSource;
                    targetColumnName = pair.CaptionTarget;
                }
                else
                {
                    sourceColumnName = pair.CaptionTarget;
                    targetColumnName = pair.CaptionSource;
                }

                sf.SourceColumnName = sourceColumnName;
                sf.TargetColumnName = targetColumnName;
                sf.FieldIndex = counter;
                
                res.Keys.Add(sf);
                counter++;
            }

            int baseIndex = counter;
            foreach (TAPairColumn pair in m_arrNotKeyColumns)
            {
                SyncFieldsContainer sf = new SyncFieldsContainer();

                string sourceColumnName, targetColumnName;
                int index;
                if (synchForward)
                {
                    sourceColumnName = pair.CaptionSource;
                    targetColumnName = pair.CaptionTarget;
                    index = baseIndex;
                }
                else
                {
                    sourceColumnName = pair.CaptionTarget;
                    targetColumnName = pair.CaptionSource;
                    index = baseIndex + 1;
                }

                sf.SourceColumnName = sourceColumnName;
                sf.TargetColumnName = targetColumnName;
                sf.FieldIndex = index;

                res.Fields.Add(sf);
                counter++;
                // Each non-key column takes two differ columns, so the base index steps by 2.
                baseIndex += 2;
            }

            return res;
        }
    }
}
