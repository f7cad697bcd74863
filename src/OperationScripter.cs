using System.Collections.Generic;

using Quest.DataCompare.PL.DataCompareOptions;
using Quest.DataCompare.PL.Progress;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// Writes one kind of statement (insert, update or delete) for the checked rows of one keeper
    /// of the current table pair, within the row limits and transactions the options ask for.
    /// </summary>
    public abstract class OperationScripter
    {
        /// <summary>
        /// What GenerateScript sets up for the whole script, and the table pair being scripted.
        /// </summary>
        public class SynchronizationState
        {
            public bool SynchForward;
            public SynchOptions SynchOptions;
            public ScriptKeeper ScriptKeeper;
            public TAServer DestinationServer;
            /// <summary>
            /// Rows left for RecordsFromTop and PercentsFromTop.
            /// </summary>
            public long RowLimit;
            /// <summary>
            /// Rows left in this table for RecordsPerTable.
            /// </summary>
            public long RowLimitPerTable;
            public bool TransOpen;
            /// <summary>
            /// Statements left before EachNOperationsInTransaction commits.
            /// </summary>
            public int RowsInTrans;
            /// <summary>
            /// Checked rows met so far in the whole script, for EachNRecord.
            /// </summary>
            public int CheckedRows;
            public ICommandProgress Progress;
            public TAPairObjectWithColumns TablePair;
        }

        protected readonly bool m_conflictResolver;

        protected OperationScripter(bool conflictResolver)
        {
            m_conflictResolver = conflictResolver;
        }

        /// <summary>
        /// Writes a begin marker when the options ask for this transaction type and none is open.
        /// </summary>
        public static void ScriptBeginTran(SynchronizationState state, TranType tranType)
        {
            if (state.SynchOptions.TransactionType != tranType || state.TransOpen)
                return;
            state.ScriptKeeper.WriteStatement(state.DestinationServer.BeginTranStatement, true);
            state.TransOpen = true;
        }

        /// <summary>
        /// Writes a commit marker when the options ask for this transaction type and one is open.
        /// </summary>
        public static void ScriptCommit(SynchronizationState state, TranType tranType)
        {
            if (state.SynchOptions.TransactionType != tranType || !state.TransOpen)
                return;
            state.ScriptKeeper.WriteStatement(state.DestinationServer.CommitStatement, true);
            state.TransOpen = false;
        }

        /// <summary>
        /// Scripts the checked rows of this scripter's keeper and adds their number to count.
        /// </summary>
        public void Script(SynchronizationState state, ref int count)
        {
            TADataDifference diff = state.TablePair.DataDiff;
            DataKeeper rows = GetRows(diff, state.SynchForward);
            SynchOptions options = state.SynchOptions;
            ScriptKeeper sk = state.ScriptKeeper;
            TAObjectWithColumns fromTable = state.SynchForward ? state.TablePair.Source : state.TablePair.Target;
            TAObjectWithColumns toTable = state.SynchForward ? state.TablePair.Target : state.TablePair.Source;

            SyncDataContext context = diff.GetFieldsForUpdate(state.SynchForward, fromTable, toTable);
            PrepareContext(context, toTable, options, sk);

            bool fromTop = options.ExtractionType == RowsScriptType.RecordsFromTop ||
                           options.ExtractionType == RowsScriptType.PercentsFromTop;
            bool started = false;
            for (int i = 0; i < rows.RowCount; i++)
            {
                if ((fromTop && state.RowLimit <= 0) ||
                    (options.ExtractionType == RowsScriptType.RecordsPerTable && state.RowLimitPerTable <= 0))
                    break;
                if (!rows.IsRowChecked(i))
                    continue;
                state.CheckedRows++;
                if (options.ExtractionType == RowsScriptType.EachNRecord && state.CheckedRows % options.ExtractionNumber != 0)
                    continue;

                DKRow row = rows.GetRow(i);
                if (!CanScriptRow(toTable, context, row, options))
                    continue;

                if (!started)
                {
                    writeBlock(sk, ScriptBefore(toTable, context, options));
                    started = true;
                }
                ScriptBeginTran(state, TranType.EachNOperationsInTransaction);
                ScriptRow(toTable, context, row, options, sk);
                sk.EndStatement();
                if (m_conflictResolver)
                    Settings.ConflictRecordsInScript = true;

                count++;
                state.RowLimit--;
                state.RowLimitPerTable--;
                state.Progress.CurrentStep++;
                state.Progress.CurrentIndex++;

                if (options.TransactionType == TranType.EachNOperationsInTransaction && --state.RowsInTrans <= 0)
                {
                    ScriptCommit(state, TranType.EachNOperationsInTransaction);
                    state.RowsInTrans = options.NStatements;
                }
            }
            if (started)
                writeBlock(sk, ScriptAfter(toTable, context, options));
        }

        private static void writeBlock(ScriptKeeper sk, string text)
        {
            if (!string.IsNullOrEmpty(text))
                sk.WriteStatement(text);
        }

        protected abstract DataKeeper GetRows(TADataDifference diff, bool synchForward);

        /// <summary>
        /// Adapts the Differ-layout context to the rows of this scripter's keeper.
        /// </summary>
        protected virtual void PrepareContext(SyncDataContext context, TAObjectWithColumns table, SynchOptions options, ScriptKeeper sk)
        {
        }

        protected abstract bool CanScriptRow(TAObjectWithColumns table, SyncDataContext context, DKRow row, SynchOptions options);

        protected abstract void ScriptRow(TAObjectWithColumns table, SyncDataContext context, DKRow row, SynchOptions options, ScriptKeeper sk);

        protected abstract string ScriptBefore(TAObjectWithColumns table, SyncDataContext context, SynchOptions options);

        protected abstract string ScriptAfter(TAObjectWithColumns table, SyncDataContext context, SynchOptions options);
    }

    /// <summary>
    /// Inserts the rows only the sync source has; as conflict resolver, its duplicate-key rows.
    /// </summary>
    public class InsertScripter : OperationScripter
    {
        public InsertScripter(bool conflictResolver)
            : base(conflictResolver)
        {
        }

        protected override DataKeeper GetRows(TADataDifference diff, bool synchForward)
        {
            if (m_conflictResolver)
                return synchForward ? diff.SourceConflict : diff.TargetConflict;
            return synchForward ? diff.Source : diff.Target;
        }

        /// <summary>
        /// An insert lists every column: the keys, then the other columns, which follow the keys
        /// in an only or conflict row (there are no source/target pairs there).
        /// </summary>
        protected override void PrepareContext(SyncDataContext context, TAObjectWithColumns table, SynchOptions options, ScriptKeeper sk)
        {
            List<SyncFieldsContainer> fields = new List<SyncFieldsContainer>(context.Keys);
            foreach (SyncFieldsContainer field in context.Fields)
            {
                SyncFieldsContainer insertField = new SyncFieldsContainer();
                insertField.SourceColumnName = field.SourceColumnName;
                insertField.TargetColumnName = field.TargetColumnName;
                insertField.FieldIndex = fields.Count + 1;
                fields.Add(insertField);
            }
            context.Fields = fields;
            table.PrepareInserts(context, options, sk);
        }

        protected override bool CanScriptRow(TAObjectWithColumns table, SyncDataContext context, DKRow row, SynchOptions options)
        {
            return table.CanScriptInset(context, row, options);
        }

        protected override void ScriptRow(TAObjectWithColumns table, SyncDataContext context, DKRow row, SynchOptions options, ScriptKeeper sk)
        {
            table.ScriptInsert(context, row, options, sk);
        }

        protected override string ScriptBefore(TAObjectWithColumns table, SyncDataContext context, SynchOptions options)
        {
            return table.ScriptBeforeInserts(context, options);
        }

        protected override string ScriptAfter(TAObjectWithColumns table, SyncDataContext context, SynchOptions options)
        {
            return table.ScriptAfterInserts(context, options);
        }
    }

    /// <summary>
    /// Updates the changed columns of the rows whose keys match but whose values differ.
    /// </summary>
    public class UpdateScripter : OperationScripter
    {
        public UpdateScripter()
            : base(false)
        {
        }

        protected override DataKeeper GetRows(TADataDifference diff, bool synchForward)
        {
            return diff.Differ;
        }

        protected override bool CanScriptRow(TAObjectWithColumns table, SyncDataContext context, DKRow row, SynchOptions options)
        {
            return table.CanScriptUpdate(context, row, options);
        }

        protected override void ScriptRow(TAObjectWithColumns table, SyncDataContext context, DKRow row, SynchOptions options, ScriptKeeper sk)
        {
            table.ScriptUpdate(context, row, options, sk);
        }

        protected override string ScriptBefore(TAObjectWithColumns table, SyncDataContext context, SynchOptions options)
        {
            List<string> columnList = new List<string>();
            foreach (SyncFieldsContainer field in context.Fields)
                columnList.Add(field.TargetColumnName);
            return table.ScriptBeforeUpdates(context, options, columnList);
        }

        protected override string ScriptAfter(TAObjectWithColumns table, SyncDataContext context, SynchOptions options)
        {
            return table.ScriptAfterUpdates(context, options);
        }
    }

    /// <summary>
    /// Deletes by key the rows only the sync destination has; as conflict resolver, its
    /// duplicate-key rows.
    /// </summary>
    public class DeleteScripter : OperationScripter
    {
        public DeleteScripter(bool conflictResolver)
            : base(conflictResolver)
        {
        }

        protected override DataKeeper GetRows(TADataDifference diff, bool synchForward)
        {
            if (m_conflictResolver)
                return synchForward ? diff.TargetConflict : diff.SourceConflict;
            return synchForward ? diff.Target : diff.Source;
        }

        protected override bool CanScriptRow(TAObjectWithColumns table, SyncDataContext context, DKRow row, SynchOptions options)
        {
            return table.CanScriptDelete(context, row, options);
        }

        protected override void ScriptRow(TAObjectWithColumns table, SyncDataContext context, DKRow row, SynchOptions options, ScriptKeeper sk)
        {
            table.ScriptDelete(context, row, options, sk);
        }

        protected override string ScriptBefore(TAObjectWithColumns table, SyncDataContext context, SynchOptions options)
        {
            return table.ScriptBeforeDeletes(context, options);
        }

        protected override string ScriptAfter(TAObjectWithColumns table, SyncDataContext context, SynchOptions options)
        {
            return table.ScriptAfterDeletes(context, options);
        }
    }
}
