/*
 * Links a source and a target table or view with their column pairs and drives their data
 * comparison. GetRecordCount counts rows on both sides at once on two background threads.
 * CancelDataRead can cancel those queries and the running compare through shared volatile fields.
 * DoCompare hands the work to the TADataDifference made in the constructor. Captions keep schema
 * and table names so they survive serialization when the object references do not.
 * CompareTypesOptions holds the five result kinds to include, all on by default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.CommonThings;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.Progress;

namespace Quest.DataCompare.PL
{
    [Serializable()]
    public class TAPairObjectWithColumns
    {
        #region Members

        private bool m_NeedCompare = false;
        /// <summary>
        /// Filled by the Source and Target setters but serialized, unlike the object references, so
        /// captions remain available after deserialization.
        /// </summary>
        private string m_CaptionSourceSchema = null;
        private string m_CaptionSourceTable = null;
        private string m_CaptionTargetSchema = null;
        private string m_CaptionTargetTable = null;
        private SQLObject m_EntityType;

        /// <summary>
        /// Passed to GetQueryForRecordCount as the where clause of each side's count query.
        /// </summary>
        private string m_CustomFilterSource = null;
        private string m_CustomFilterTarget = null;

        [NonSerialized]
        private TAObjectWithColumns m_Source = null;
        [NonSerialized]
        private TAObjectWithColumns m_Target = null;
        private List<TAPairColumn> m_ColumnPairs;

        [NonSerialized]
        private TADataDifference m_DataDifference;

        #endregion

        #region Constructor
        /// <summary>
        /// Hands this pair to the new TADataDifference.
        /// </summary>
        public TAPairObjectWithColumns()
        {
            m_ColumnPairs = new List<TAPairColumn>();
            m_DataDifference = new TADataDifference(this);
        }

        #endregion

        #region Properties

        public bool NeedCompare
        {
            get { return m_NeedCompare; }
            set { m_NeedCompare = value; }
        }

        public string CustomFilterSource
        {
            get { return m_CustomFilterSource; }
            set { m_CustomFilterSource = value; }
        }

        public string CustomFilterTarget
        {
            get { return m_CustomFilterTarget; }
            set { m_CustomFilterTarget = value; }
        }
        public string CaptionSourceSchema
        {
            get { return m_CaptionSourceSchema; }
            set { m_CaptionSourceSchema = value; }
        }

        public string CaptionSourceTable
        {
            get { return m_CaptionSourceTable; }
            set { m_CaptionSourceTable = value; }
        }

        public string CaptionTargetSchema
        {
            get { return m_CaptionTargetSchema; }
            set { m_CaptionTargetSchema = value; }
        }
        public string CaptionTargetTable
        {
            get { return m_CaptionTargetTable; }
            set { m_CaptionTargetTable = value; }
        }

        /// <summary>
        /// Check if we are dealing with a table display string and wish to hide the Schema Display.
        /// </summary>
        public string CaptionTargetSchemaAndTable
        {
            get
            {
                // The target server's type decides, so the caption needs neither Source nor Target.
                if(m_CaptionTargetSchema != null && m_CaptionTargetTable != null)
                {
                    //Check if we are dealing with a table display string and wish to hide the Schema Display.
                    if (TAPLRoot.TargetServerType != ServerType.CloudDatabase && TAPLRoot.TargetServerType != ServerType.Excel)
                    {
                        // Example: schema s and table t give s.t, while for CloudDatabase or Excel
                        // targets only t is returned; null when either part is missing.
                        return m_CaptionTargetSchema + "." + m_CaptionTargetTable;
                    }                       
                    else
                    {
                        return m_CaptionTargetTable;
                    }
                }
                else
                {
                    return null;
                }
            }            
        }

        /// <summary>
        /// True when at least one column pair is a compared key column that has a target.
        /// </summary>
        public bool Good
        {
            get
            {
                foreach (TAPairColumn pairColumn in ColumnPairs)
                {
                    if (pairColumn.IsKeyColumn && pairColumn.NeedCompare && pairColumn.Target != null)
                        return true;
                }
                return false;
            }
        }

        public string CaptionPairColumns
        {
            get
            {
                // Example: compared key pairs id/id and code/code2 give "id - id,code - code2";
                // the trailing comma is cut, and no key pairs give an empty string.
                string caption = String.Empty;
                foreach (TAPairColumn pairColumn in ColumnPairs)
                {
                    if (pairColumn.NeedCompare && pairColumn.IsKeyColumn)
                        caption += pairColumn.CaptionSource + " - " + pairColumn.CaptionTarget + ',';
                }
                if (caption.Length > 0)
                    caption = caption.Substring(0, caption.Length - 1);
                return caption;
            }
        }

        /// <summary>
        /// Compare result for data in the current pair
        /// </summary>
        public TADataDifference DataDiff
        {
            get { return m_DataDifference; }
        }
        #region Type objects

        /// <summary>
        /// The source object (Table, View) of the pair which should be compared
        /// </summary>
        public TAObjectWithColumns Source
        {
            // Setting a source also points that object back at this pair and takes the captions
            // from its container and name; setting null clears those captions.
            get { return m_Source; }
            set
            {
                m_Source = value;
                if (value != null)
                {
                    value.PairObject = this;
                    m_CaptionSourceSchema = value.Container.Name;
                    m_CaptionSourceTable = value.Name;
                }
                else
                {
                    m_CaptionSourceSchema = null;
                    m_CaptionSourceTable = null;
                }
            }
        }

        /// <summary>
        /// The target object (Table, View) of the pair which should be compared
        /// </summary>
        public TAObjectWithColumns Target
        {
            get { return m_Target; }
            set
            {
                m_Target = value;
                if (value != null)
                {
                    value.PairObject = this;
                    m_CaptionTargetSchema = value.Container.Name;
                    m_CaptionTargetTable = value.Name;
                }
                else
                {
                    m_CaptionTargetSchema = null;
                    m_CaptionTargetTable = null;
                }
            }
        }

        public IList<TAPairColumn> ColumnPairs
        {
            get { return m_ColumnPairs; }
        }

        public SQLObject EntityType
        {
            get { return m_EntityType; }
            set { m_EntityType = value; }
        }
        #endregion
        /// <summary>
        /// Example: source A and target B give "A - B"; with no target it is "A - ", and with no
        /// source just "B".
        /// </summary>
        public string PairName
        {
            get
            {
                string pairName = String.Empty;
                if (m_Source != null)
                    pairName = pairName + m_Source.Name + " - ";
                if (m_Target != null)
                    pairName = pairName + m_Target.Name;
                return pairName;
            }
        }

        public string PairFullName
        {
            get
            {
                string pairName = String.Empty;
                // Same as PairName with each side prefixed by its container name, such as s.A -
                // t.B.
                if (m_Source != null)
                    pairName = pairName + m_Source.Container.Name + '.' + m_Source.Name + " - ";
                if (m_Target != null)
                    pairName = pairName + m_Target.Container.Name + '.' + m_Target.Name;
                return pairName;
            }
        }
        #endregion

        #region Compare methods
        /// <summary>
        /// Volatile because the count threads, GetRecordCount and CancelDataRead, which may run on
        /// another thread, all read and write them without locks.
        /// </summary>
        [NonSerialized]
        private volatile CountArgs m_sourceCountArgs;
        [NonSerialized]
        private volatile CountArgs m_targetCountArgs;
        [NonSerialized]
        private volatile bool m_canceling;

        /// <summary>
        /// Sets the flag first, so an exception raised by a cancelled query is not logged, then
        /// cancels whichever count commands exist and the data compare.
        /// </summary>
        public void CancelDataRead()
        {
            m_canceling = true;
            // The args can be cleared by GetRecordCount at any moment, so each field is read once;
            // a count thread that has not made its command yet has none to cancel.
            CountArgs sourceArgs = m_sourceCountArgs, targetArgs = m_targetCountArgs;
            if (sourceArgs != null && sourceArgs.Command != null)
                sourceArgs.Command.Cancel();
            if (targetArgs != null && targetArgs.Command != null)
                targetArgs.Command.Cancel();

            m_DataDifference.CancelCompare();
        }

        /// <summary>
        /// Returns true only when both counts succeed. The args are cleared in finally whatever
        /// happens, so a later CancelDataRead finds no command to cancel.
        /// </summary>
        public Boolean GetRecordCount(out Int64 sourceCount, out Int64 targetCount)
        {
            try
            {
                // A cancel of an earlier run does not stop this count. The args are stored before
                // the cancel check, so CancelDataRead can reach the commands once the threads start.
                m_canceling = false;
                m_sourceCountArgs = new CountArgs(Source, CustomFilterSource);
                m_targetCountArgs = new CountArgs(Target, CustomFilterTarget);

                // Returns false at once when CancelDataRead ran between the reset and this check,
                // before any thread starts.
                if (m_canceling)
                {
                    sourceCount = 0;
                    targetCount = 0;
                    return false;
                }

                // Create counting threads
                var sourceThread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(getRecordCount));
                // Each thread runs getRecordCount on its own CountArgs, so the two sides never
                // share writable state.
                var targetThread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(getRecordCount));

                sourceThread.Name = "DataCompare - RowCount Thread (source)";
                targetThread.Name = "DataCompare - RowCount Thread (target)";
                // Background threads do not keep the process alive if it exits while a count is
                // still running.
                sourceThread.IsBackground = true;
                targetThread.IsBackground = true;

                // Start counting threads
                sourceThread.Start(m_sourceCountArgs);
                // Both threads start before either is joined, so the two queries run at the same
                // time.
                targetThread.Start(m_targetCountArgs);

                // Join counting threads
                sourceThread.Join();
                // Waits for both threads; the call takes as long as the slower count.
                targetThread.Join();

                // Count is set only together with CompletedSuccessfully, so a failed side still
                // reads its default 0 here.
                sourceCount = m_sourceCountArgs.Count;
                targetCount = m_targetCountArgs.Count;

                return m_sourceCountArgs.CompletedSuccessfully && m_targetCountArgs.CompletedSuccessfully;
            }
            finally
            {
                m_sourceCountArgs = null;
                m_targetCountArgs = null;
            }
        }

        /// <summary>
        /// Runs on a count thread: builds the count query from the custom filter, connects if
        /// needed, runs the query and stores the scalar result in args. Any failure leaves
        /// CompletedSuccessfully false.
        /// </summary>
        private void getRecordCount(object state)
        {
            CountArgs args = null;
            try
            {
                args = (CountArgs)state;
                TAObjectWithColumns dataObject = args.Object;

                // A missing object leaves CompletedSuccessfully false, so the whole count reports
                // failure.
                if (dataObject == null)
                    return;

                string queryCount = dataObject.GetQueryForRecordCount(args.CustomFilter);

                // The connection is opened on demand and left open afterwards.
                if (!dataObject.Connection.Connected)
                    dataObject.Connection.Connect();

                // Stored in args before execution, so CancelDataRead can cancel it while
                // ExecuteScalar is waiting.
                args.Command = dataObject.Connection.CreateDbCommand(queryCount);
                // CommandTimeout is in seconds, so a count may run up to five minutes before
                // timing out.
                args.Command.CommandTimeout = 300;
                Object result = args.Command.ExecuteScalar();
                // Example: a scalar of 42 gives Count 42; a null or DBNull result counts as
                // failure.
                if (result != null && result != DBNull.Value)
                {
                    args.Count = Convert.ToInt64(result);
                    args.CompletedSuccessfully = true;
                }
                else
                {
                    args.CompletedSuccessfully = false;
                }
            }
            catch (StackOverflowException)
            {
                throw;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception x)
            {
                // Errors raised after a cancel request are expected from the cancelled command and
                // are not logged; other errors are logged and the count reports failure.
                if (m_canceling)
                    return;
                Settings.LogException(x);
            }
            finally
            {
                // The disposed command stays in the args, where a late Cancel does no harm.
                if (args != null && args.Command != null)
                    args.Command.Dispose();
            }
        }

        /// <summary>
        /// Per-thread state for one count: the inputs are set by the constructor, while the results
        /// and the command are written by the count thread and read after Join.
        /// </summary>
        class CountArgs
        {
            public System.Data.Common.DbCommand Command;
            public TAObjectWithColumns Object;
            public string CustomFilter;
            public Int64 Count;
            public bool CompletedSuccessfully;

            public CountArgs(TAObjectWithColumns obj, string customFilter)
            {
                Object = obj;
                CustomFilter = customFilter;
                CompletedSuccessfully = false;
            }
        }

        /// <summary>
        /// Runs the data comparison only when some column pair is compared and either some pair is
        /// a key or extractDataOnly is set; otherwise no comparison runs. The five
        /// CompareTypesOptions flags pass through to DataToCompare.
        /// </summary>
        public void DoCompare(CompareTypesOptions CompareOptions, DataCompareOptions.ComparisionOptions ComparisionSettings,
            string FileCacheFolder, ICommandProgress progress, ConfirmRetryHandler retryHandler, EventHandler<RowAddedEventArgs> dkRowAddedHandler,
            bool extractDataOnly, int rowLimit)
        {
            // A cancel of an earlier compare does not stop this one.
            m_canceling = false;
            bool bHasKeyColumns = false, bHasNeedCompareColumns = false;
            // The flags may come from different pairs: a key pair that is not compared plus a
            // compared non-key pair still satisfy both; the loop stops once both are true.
            foreach (TAPairColumn columnPair in m_ColumnPairs)
            {
                bHasNeedCompareColumns = bHasNeedCompareColumns || columnPair.NeedCompare;
                bHasKeyColumns = bHasKeyColumns || columnPair.IsKeyColumn;
                if (bHasNeedCompareColumns && bHasKeyColumns)
                    break;
            }

            DataToCompare dataToCompare = new DataToCompare(CompareOptions.CompareEqual,
                CompareOptions.CompareSourceOnly, CompareOptions.CompareTargetOnly,
                CompareOptions.CompareDifferent, CompareOptions.CompareConflict);

            if (bHasNeedCompareColumns && (bHasKeyColumns || extractDataOnly))
            {
                m_DataDifference.CompareData(dataToCompare, ComparisionSettings,
                    FileCacheFolder, progress, retryHandler, dkRowAddedHandler, extractDataOnly, rowLimit);
            }
        }

        /// <summary>
        /// Adds one pair per source column with no target; existing pairs are kept, and Source must
        /// be set.
        /// </summary>
        public void CreatePairColumnsWithSources()
        {
            //1. No pairs creation
            foreach (TAColumn columnSource in this.Source.Columns)
            {
                TAPairColumn pairColumn = new TAPairColumn();
                pairColumn.Source = columnSource;
                pairColumn.Target = null;
                ColumnPairs.Add(pairColumn);
            }
        }

        #endregion

        /// <summary>
        /// Adds an empty pair to the list and returns it for the caller to fill in.
        /// </summary>
        public TAPairColumn AddNewPairColumn()
        {
            TAPairColumn pairColumn = new TAPairColumn();
            this.m_ColumnPairs.Add(pairColumn);
            return pairColumn;
        }
    }
}

namespace Quest.DataCompare.PL.CommonThings
{
    [Serializable()]
    public class CompareTypesOptions : ICloneable
    {
        private bool m_equal;
        private bool m_different;
        private bool m_targetOnly;
        private bool m_sourceOnly;
        private bool m_conflict;

        public CompareTypesOptions()
        {
            m_equal = true;
            m_different = true;
            m_targetOnly = true;
            m_sourceOnly = true;
            m_conflict = true;
        }

        public bool CompareEqual
        {
            get { return m_equal; }
            set { m_equal = value; }
        }

        public bool CompareDifferent
        {
            get { return m_different; }
            set { m_different = value; }
        }
        public bool CompareTargetOnly
        {
            get { return m_targetOnly; }
            set { m_targetOnly = value; }
        }
        public bool CompareSourceOnly
        {
            get { return m_sourceOnly; }
            set { m_sourceOnly = value; }
        }
        public bool CompareConflict
        {
            get { return m_conflict; }
            set { m_conflict = value; }
        }

        #region ICloneable Members

        /// <summary>
        /// Copies all five flags into a new instance, so changes to the copy do not affect this
        /// one.
        /// </summary>
        public object Clone()
        {
            CompareTypesOptions compareOptions = new CompareTypesOptions();
            compareOptions.CompareSourceOnly = this.CompareSourceOnly;
            compareOptions.CompareConflict = this.CompareConflict;
            compareOptions.CompareDifferent = this.CompareDifferent;
            compareOptions.CompareEqual = this.CompareEqual;
            compareOptions.CompareTargetOnly = this.CompareTargetOnly;

            return compareOptions;
        }

        #endregion
    }
}
