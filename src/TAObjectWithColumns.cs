/*
 * Generates INSERT, UPDATE and DELETE statements for one table or view from compared rows and
 * writes them to a ScriptKeeper. PrepareInserts must run before ScriptInsert and CanScriptInset,
 * because it builds the shared INSERT header and counts the included columns. Each statement is
 * assembled from the SyncDataContext mappings, with values rendered by the abstract
 * ConvertDataToSQLString. Conversion failures are collected and written after the statement as a
 * comment rather than stopping the script. Virtual hooks let derived classes filter columns, add
 * LOB handling, supply a statement delimiter and add scripts around each phase.
 */
using System;
using System.Data.Common;
using System.Text;
using System.Collections.Generic;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.PL
{
    [Serializable()]
    public abstract class TAObjectWithColumns : CNSNode
    {
        #region Members
        /// <summary>
        /// Back-reference set by the Source and Target setters of TAPairObjectWithColumns when this
        /// object is placed in a pair.
        /// </summary>
        private TAPairObjectWithColumns m_PairObject;

        /// <summary>
        /// Both are set by PrepareInserts and reused by every following ScriptInsert call, so they
        /// describe the last prepared context.
        /// </summary>
        private int m_fieldCountForInsert = 0;
        private string m_insertHeader;

        /// <summary>
        /// Null until OnCreated runs.
        /// </summary>
        protected DictionaryList m_itreecollColumns;

        #endregion

        #region Properties
        /// <summary>
        /// Operating object which is used by Synch operation
        /// </summary>
        public TAPairObjectWithColumns PairObject
        {
            get { return m_PairObject; }
            set { m_PairObject = value; }
        }

        /// <summary>
        /// The container of the current table or view
        /// </summary>
        public TADatabase Container
        {
            // Explicit cast, so a Parent of any other type throws InvalidCastException.
            get { return (TADatabase)Parent; }
        }

        /// <summary>
        /// Columns of the object   
        /// </summary>
        public DictionaryList Columns
        {
            get { return m_itreecollColumns; }
        }

        #endregion

        #region SQL generation

        public abstract bool CheckCustomFilter(string filterText, out string errorMessage);
        public abstract string GetQueryForRecordCount(string whereClause);

        #region Sync scripts methods

        /// <summary>
        /// These hooks return empty text here; derived classes override them to add script around
        /// the insert, update and delete phases.
        /// </summary>
        public virtual string ScriptBeforeInserts(SyncDataContext context, DataCompareOptions.SynchOptions syncOptions)
        {
            return String.Empty;
        }

        public virtual string ScriptAfterInserts(SyncDataContext context, DataCompareOptions.SynchOptions syncOptions)
        {
            return String.Empty;
        }

        public virtual string ScriptBeforeUpdates(SyncDataContext context, DataCompareOptions.SynchOptions syncOptions, List<string> columnList)
        {
            return String.Empty;
        }

        public virtual string ScriptAfterUpdates(SyncDataContext context, DataCompareOptions.SynchOptions syncOptions)
        {
            return String.Empty;
        }

        public virtual string ScriptBeforeDeletes(SyncDataContext context, DataCompareOptions.SynchOptions syncOptions)
        {
            return String.Empty;
        }

        public virtual string ScriptAfterDeletes(SyncDataContext context, DataCompareOptions.SynchOptions syncOptions)
        {
            return String.Empty;
        }

        #endregion

        #region Compare scripts methods

        internal void PrepareInserts(SyncDataContext context, DataCompareOptions.SynchOptions syncOptions, ScriptKeeper sk)
        {
            // Reset so that a context with no included columns leaves the count at zero and
            // CanScriptInset returns false.
            m_fieldCountForInsert = 0;

            StringBuilder fields = new StringBuilder();

            foreach (SyncFieldsContainer column in context.Fields)
            {
                TAColumn targetCol = (TAColumn)this.Columns[column.TargetColumnName];
                if (ShouldIncludeColumnIntoInsert(syncOptions, targetCol))
                {
                    // some columns may be filtered out by derived classes
                    fields.Append(targetCol.NameQuoted);
                    fields.Append(", ");
                    m_fieldCountForInsert++;
                }
            }

            if (m_fieldCountForInsert > 0)
            {
                // Drops the trailing ", " left by the last column; skipped when nothing was
                // appended, since there is then no separator to remove.
                fields.Remove(fields.Length - 2, 2);
            }

            // Example: with SchemaQualify on, schema s, table t and columns a, b, the header is
            // INSERT INTO s.t (a, b), a newline, then VALUES ( (names shown before NameQuoted
            // quoting).
            String schemaTableName = "INSERT INTO " + (syncOptions.SchemaQualify ? this.Parent.NameQuoted + '.' : String.Empty) + NameQuoted;
            String fieldsAndValues = " (" + fields.ToString() + ")" + System.Environment.NewLine + "VALUES (";

            m_insertHeader = schemaTableName + fieldsAndValues;
        }

        /// <summary>
        /// Only the count from the last PrepareInserts is checked; the context, row and options are
        /// not read.
        /// </summary>
        public bool CanScriptInset(SyncDataContext context, DKRow row, DataCompareOptions.SynchOptions syncOptions)
        {
            return m_fieldCountForInsert > 0;
        }


        // This method could be overriden in derived classes if specific addons needed to script inserts
        public virtual void ScriptInsert(SyncDataContext context, DKRow row, DataCompareOptions.SynchOptions syncOptions, ScriptKeeper sk)
        {
            StringBuilder exceptionText = new StringBuilder();
            bool isError = false;

            // The header from PrepareInserts already ends with VALUES (, so only the values
            // follow.
            sk.Write(this.m_insertHeader);

            bool hasWrittenColumns = false;
            foreach (SyncFieldsContainer column in context.Fields)
            {
                TAColumn targetColumn = (TAColumn)this.Columns[column.TargetColumnName];

                // The same filter as PrepareInserts, applied in the same order, keeps the values
                // aligned with the header's column list; an override must answer identically in
                // both calls.
                if (ShouldIncludeColumnIntoInsert(syncOptions, targetColumn))
                {
                    // some columns may be filtered out by derived classes
                    if (hasWrittenColumns)
                        sk.Write(", ");

                    hasWrittenColumns = true;
                    // Reads the value at the mapping's FieldIndex in the row; a failed conversion
                    // is recorded and the statement is still completed.
                    ScriptData(targetColumn, row[column.FieldIndex], sk, ref isError, exceptionText);
                }
            }

            // Closes the VALUES list and ends the statement before any LOB script and the error
            // comment are written.
            sk.Write(")" + StatementDelimiter + System.Environment.NewLine);

            ScriptLOBS(context, row, syncOptions, sk, ref isError, exceptionText);

            writeErrors(sk, isError, exceptionText);
        }

        protected virtual bool ShouldIncludeColumnIntoInsert(DataCompareOptions.SynchOptions syncOptions, TAColumn targetCol)
        {
            return true;
        }

        /// <summary>
        /// A field counts as changed when its cell is not a DataCell or its status is neither Equal
        /// nor NotCompared; returns true at the first changed field that the update filter accepts.
        /// ScriptUpdate applies the same test, so a true result means its SET list is not empty.
        /// </summary>
        public bool CanScriptUpdate(SyncDataContext context, DKRow row, DataCompareOptions.SynchOptions syncOptions)
        {
            foreach (SyncFieldsContainer column in context.Fields)
            {
                DataCell dc = row[column.FieldIndex] as DataCell;
                if (dc == null || (dc.Status != CellState.Equal && dc.Status != CellState.NotCompared))
                {
                    TAColumn targetColumn = (TAColumn)this.Columns[column.TargetColumnName];
                    if (ShouldIncludeColumnIntoUpdate(syncOptions, targetColumn))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public virtual void ScriptUpdate(SyncDataContext context, DKRow row, DataCompareOptions.SynchOptions syncOptions, ScriptKeeper sk)
        {
            StringBuilder exceptionText = new StringBuilder();
            bool isError = false;

            sk.Write("UPDATE ");

            // Add $schemaName, if necessary.
            if (syncOptions.SchemaQualify)
            {
                sk.Write(this.Parent.NameQuoted + ".");
            };

            sk.Write(this.NameQuoted);
            sk.Write(" SET ");

            bool hasWrittenColumns = false;

            // Example: if a's cell is Equal and b's cell has another status, only b is written:
            // SET b = followed by b's value.
            foreach (SyncFieldsContainer column in context.Fields)
            {
                DataCell dc = row[column.FieldIndex] as DataCell;
                if (dc == null || (dc.Status != CellState.Equal && dc.Status != CellState.NotCompared))
                {
                    TAColumn targetColumn = (TAColumn)this.Columns[column.TargetColumnName];
                    if (ShouldIncludeColumnIntoUpdate(syncOptions, targetColumn))
                    {
                        if (hasWrittenColumns)
                            sk.Write(", ");

                        hasWrittenColumns = true;

                        sk.Write(Quote(column.TargetColumnName));
                        sk.Write(" = ");

                        ScriptData(targetColumn, row[column.FieldIndex], sk, ref isError, exceptionText);
                    }
                }
            }

            // The WHERE clause ends the statement, so the LOB script and the error comment come
            // after it.
            ScriptWhere(context, row, syncOptions, sk, ref isError, exceptionText);

            ScriptLOBS(context, row, syncOptions, sk, ref isError, exceptionText);

            writeErrors(sk, isError, exceptionText);
        }

        protected virtual bool ShouldIncludeColumnIntoUpdate(DataCompareOptions.SynchOptions syncOptions, TAColumn targetCol)
        {
            return true;
        }

        /// <summary>
        /// True when at least one key mapping passes the WHERE filter, so ScriptDelete will produce
        /// a WHERE clause with at least one condition.
        /// </summary>
        public bool CanScriptDelete(SyncDataContext context, DKRow row, DataCompareOptions.SynchOptions syncOptions)
        {
            foreach (SyncFieldsContainer column in context.Keys)
            {
                TAColumn targetColumn = (TAColumn)this.Columns[column.TargetColumnName];
                if (ShouldIncludeColumnIntoWhere(syncOptions, targetColumn))
                {
                    return true;
                }
            }

            return false;
        }

        public virtual void ScriptDelete(SyncDataContext context, DKRow row, DataCompareOptions.SynchOptions syncOptions, ScriptKeeper sk)
        {
            // DELETE FROM test1 WHERE c1 = value
            StringBuilder exceptionText = new StringBuilder();
            bool isError = false;

            sk.Write("DELETE FROM ");

            // Add $schemaName, if necessary.
            if (syncOptions.SchemaQualify)
            {
                sk.Write(this.Parent.NameQuoted + ".");
            };

            sk.Write(this.NameQuoted);

            ScriptWhere(context, row, syncOptions, sk, ref isError, exceptionText);

            writeErrors(sk, isError, exceptionText);
        }

        #endregion

        /// <summary>
        /// Empty here; derived classes may override it to script large-object values after the main
        /// statement and add to the shared error state.
        /// </summary>
        protected virtual void ScriptLOBS(SyncDataContext context, DKRow row, DataCompareOptions.SynchOptions syncOptions, ScriptKeeper sk, ref bool isError, StringBuilder exceptionText)
        {
        }

        /// <summary>
        /// Always terminates the statement with the delimiter and a newline.
        /// </summary>
        protected void ScriptWhere(SyncDataContext context, DKRow row, DataCompareOptions.SynchOptions syncOptions, ScriptKeeper sk, ref bool isError, StringBuilder exceptionText)
        {
            ScriptWhere(context, row, syncOptions, sk, ref isError, exceptionText, true);
        }

        /// <summary>
        /// Conditions are joined with AND over the key mappings accepted by
        /// ShouldIncludeColumnIntoWhere; with terminateStatement false the caller can append more
        /// to the same statement.
        /// </summary>
        protected void ScriptWhere(SyncDataContext context, DKRow row, DataCompareOptions.SynchOptions syncOptions, ScriptKeeper sk, ref bool isError, StringBuilder exceptionText, bool terminateStatement)
        {
            sk.Write(" WHERE ");

            bool hasConditions = false;
            foreach (SyncFieldsContainer column in context.Keys)
            {
                TAColumn targetColumn = (TAColumn)this.Columns[column.TargetColumnName];
                if (ShouldIncludeColumnIntoWhere(syncOptions, targetColumn))
                {
                    if (hasConditions)
                        sk.Write(" AND ");

                    hasConditions = true;

                    sk.Write(Quote(column.TargetColumnName));
                    // if value is null then " IS " is appended instead of " = "
                    object val = GetTypedData(row[column.FieldIndex]);
                    // Example: a key id whose cell holds DBNull gives id IS followed by whatever
                    // ConvertDataToSQLString writes for null, since GetTypedData turns DBNull into
                    // null.
                    sk.Write(val != null ? " = " : " IS ");

                    // val is already unwrapped, so ScriptData unwrapping it again leaves it
                    // unchanged.
                    ScriptData(targetColumn, val, sk, ref isError, exceptionText);
                }
            }

            if (terminateStatement)
            {
                sk.Write(StatementDelimiter);
                sk.Write(System.Environment.NewLine);
            }

        }

        protected virtual bool ShouldIncludeColumnIntoWhere(DataCompareOptions.SynchOptions syncOptions, TAColumn targetCol)
        {
            return true;
        }

        /// <summary>
        /// Unwraps DataCell and DBNull, then lets the derived class render the value.
        /// ThreadAbortException and OutOfMemoryException pass through, while any other exception is
        /// noted in exceptionText and sets isError, leaving the statement partly written.
        /// </summary>
        protected void ScriptData(TAColumn targetColumn, object value, ScriptKeeper sk, ref bool isError, StringBuilder exceptionText)
        {
            object typedValue = GetTypedData(value);
            try
            {
                ConvertDataToSQLString(typedValue, targetColumn, sk);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // should not be catches...
                throw;
            }
            catch (System.OutOfMemoryException)
            {
                // should not be catches...
                throw;
            }
            catch (Exception x)
            {
                string oStr = (typedValue != null) ? typedValue.ToString() : string.Empty;
                // Example: a 150-character value is quoted as its first 97 characters plus ..., so
                // the note stays short; values of 100 characters or fewer are quoted whole.
                if (oStr.Length > 100)
                    exceptionText.AppendFormat("{0} (Original value is {1}...) ", x.Message, oStr.Substring(0, 97));
                else
                    exceptionText.AppendFormat("{0} (Original value is {1}) ", x.Message, oStr);
                exceptionText.Append(System.Environment.NewLine);
                isError = true;
            }
        }

        private void writeErrors(ScriptKeeper sk, bool isError, StringBuilder exceptionText)
        {
            if (isError)
            {
                // The collected errors are written as a single SQL block comment, so the script
                // stays runnable; comment marks in the values are broken up so that the comment
                // ends only at its own end.
                sk.WriteStatement(string.Format("/*{0}*/{1}", exceptionText.Replace("*/", "* /").Replace("/*", "/ *"), System.Environment.NewLine));
            }
        }

        /// <summary>
        /// Empty by default, so statements end with only a newline unless a derived class supplies
        /// a delimiter.
        /// </summary>
        protected virtual String StatementDelimiter
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// The checks run in order, so a DataCell holding DBNull also comes back as null; any other
        /// value passes through unchanged.
        /// </summary>
        protected static object GetTypedData(object data)
        {
            if (data is DataCell)
            {
                data = ((DataCell)data).Value;
            }
            if (data is DBNull)
            {
                data = null;
            }
            return data;
        }

        public abstract object GetDataObject(string Key);

        /// <summary>
        /// Must write the SQL text for data, which may be null, to sk; any exception it throws is
        /// caught by ScriptData and reported as a script comment.
        /// </summary>
        protected abstract void ConvertDataToSQLString(object data, TAColumn targetColumn, ScriptKeeper sk);

        #endregion

        #region Activation methods

        /// <summary>
        /// The activation scripts are empty lists here; derived classes override them to supply
        /// statements for triggers, primary key indexes and foreign keys.
        /// </summary>
        public virtual List<string> ScriptDisableTriggers()
        {
            return new List<string>();
        }

        public virtual List<string> ScriptEnableTriggers()
        {
            return new List<string>();
        }

        public virtual List<string> ScriptDropPrimaryKeyIndexes()
        {
            return new List<string>();
        }

        public virtual List<string> ScriptCreatePrimaryKeyIndexes()
        {
            return new List<string>();
        }

        public virtual List<string> ScriptDisableForeignKeys()
        {
            return new List<string>();
        }

        public virtual List<string> ScriptEnableForeignKeys()
        {
            return new List<string>();
        }

        #endregion

        #region CNSNode Members

        public override void OnCreated()
        {
            // Built before base.OnCreated is called, so the collection already exists during the
            // base handling.
            m_itreecollColumns = new DictionaryList(SQLObject.Columns, true);
            base.OnCreated();
        }

        #endregion
    }
}
