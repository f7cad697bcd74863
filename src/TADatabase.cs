/*
 * Models a database as a CNSNode that holds one DictionaryList per object category: tables,
 * schemas, functions, procedures, views, triggers, and server engines, charsets, collations,
 * variables and users. OnCreated creates these lists, so the collection properties return null
 * until it has run. Fill loads objects in two steps: FillDBDataSet builds a DataSet for the
 * requested objects, then FillDBModel turns that DataSet into the model. The base versions of
 * these hooks return null or do nothing, so a derived class has to supply the actual loading.
 */
#region

using System;
using System.Data;
using System.Collections.Generic;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.Progress;

#endregion

namespace Quest.DataCompare.PL
{
    public class TADatabase : CNSNode
    {
        #region Members

        protected static readonly string s_sParentColName = "table";

        #endregion

        #region Propertyes

        /// <summary>
        /// Backed by m_dtReadTime, which stays DateTime.MinValue until something assigns it.
        /// </summary>
        public DateTime ReadTime
        {
            get { return m_dtReadTime; }
            set { m_dtReadTime = value; }
        }

        /// <summary>
        /// Walks up the parent chain recursively: a TAServer parent is returned directly, and any
        /// other parent is cast to TADatabase and asked for its Server, so nested databases resolve
        /// to the nearest server ancestor. A parent of another type throws InvalidCastException,
        /// and a null parent ends in a NullReferenceException.
        /// </summary>
        public TAServer Server
        {
            get
            {
                if (!(Parent is TAServer))
                    return ((TADatabase) Parent).Server;
                return (TAServer) Parent;
            }
        }

        public DictionaryList Tables
        {
            get { return m_itreecollTables; }
        }

        public DictionaryList Schemas
        {
            get { return m_itreecollSchemas; }
        }

        public DictionaryList Functions
        {
            get { return m_itreecollFunctions; }
        }

        public DictionaryList Procedures
        {
            get { return m_itreecollProcedures; }
        }

        public DictionaryList Views
        {
            get { return m_itreecollViews; }
        }

        public DictionaryList Triggers
        {
            get { return m_itreecollTriggers; }
        }

        public DictionaryList ServerEngines
        {
            get { return m_itreecollServerEngines; }
        }

        public DictionaryList ServerCharsets
        {
            get { return m_itreecollServerCharsets; }
        }

        public DictionaryList ServerCollations
        {
            get { return m_itreecollServerCollations; }
        }

        public DictionaryList ServerVariables
        {
            get { return m_itreecollServerVariables; }
        }

        public DictionaryList ServerUsers
        {
            get { return m_itreecollServerUsers; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Hook for derived classes; the base version ignores both arguments and does nothing.
        /// </summary>
        protected virtual void FillDependenciesFromText(CNSNode Node, string Text)
        {
        }

        /// <summary>
        /// Base version returns null; Fill uses the overload that takes an object list, not this
        /// one.
        /// </summary>
        protected virtual DataSet FillDBDataSet(ICommandProgress plProgress)
        {
            return null;
        }

        protected virtual DataSet FillDBDataSet(ICommandProgress plProgress, List<DatabaseObject> ObjectList)
        {
            return null;
        }

        /// <summary>
        /// Receives Fill's DataSet unchanged, which is null when FillDBDataSet is not overridden;
        /// the base version does nothing.
        /// </summary>
        protected virtual void FillDBModel(DataSet dsDatabase, ICommandProgress plProgress)
        {
        }

        /// <summary>
        /// Base version returns a new empty list, so callers can iterate over it or append to it
        /// without a null check.
        /// </summary>
        public virtual List<string> ScriptDisableDDLTriggers()
        {
            return new List<string>();
        }

        public virtual List<string> ScriptEnableDDLTriggers()
        {
            return new List<string>();
        }

        #endregion

        #region ICNSSupport Members

        /// <summary>
        /// The DataSet has to be fetched before FillDBModel can build the model from it, and the
        /// same progress object is passed to both steps. Nothing checks for null between the two
        /// steps.
        /// </summary>
        public void Fill(ICommandProgress progress, List<DatabaseObject> ObjectList)
        {
            DataSet dsDatabase = FillDBDataSet(progress, ObjectList);
            FillDBModel(dsDatabase, progress);
        }

        /// <summary>
        /// Always reports SQLObject.Database as this node's kind.
        /// </summary>
        public override SQLObject ItemType
        {
            get { return SQLObject.Database; }
        }

        /// <summary>
        /// Calls the base first, then assigns every collection a new empty DictionaryList tagged
        /// with its SQLObject kind. Calling it again throws away any contents loaded earlier.
        /// </summary>
        public override void OnCreated()
        {
            base.OnCreated();
            m_itreecollTables = new DictionaryList(SQLObject.Tables);
            m_itreecollSchemas = new DictionaryList(SQLObject.Schemas);
            m_itreecollFunctions = new DictionaryList(SQLObject.Functions);
            m_itreecollProcedures = new DictionaryList(SQLObject.Procedures);
            m_itreecollViews = new DictionaryList(SQLObject.Views);
            m_itreecollTriggers = new DictionaryList(SQLObject.Triggers);
            m_itreecollServerEngines = new DictionaryList(SQLObject.Engines);
            m_itreecollServerCharsets = new DictionaryList(SQLObject.Charsets);
            m_itreecollServerCollations = new DictionaryList(SQLObject.Collations);
            m_itreecollServerVariables = new DictionaryList(SQLObject.Variables);
            m_itreecollServerUsers = new DictionaryList(SQLObject.Users);
        }

        #endregion

        /// <summary>
        /// These fields are protected, so derived classes can fill or replace them; every list
        /// field is assigned in OnCreated.
        /// </summary>
        protected DateTime m_dtReadTime;
        protected DictionaryList m_itreecollTables;
        protected DictionaryList m_itreecollFunctions;
        protected DictionaryList m_itreecollProcedures;
        protected DictionaryList m_itreecollViews;
        protected DictionaryList m_itreecollTriggers;
        protected DictionaryList m_itreecollServerEngines;
        protected DictionaryList m_itreecollServerCharsets;
        protected DictionaryList m_itreecollServerCollations;
        protected DictionaryList m_itreecollServerVariables;
        protected DictionaryList m_itreecollServerUsers;
        protected DictionaryList m_itreecollSchemas;
    }
}
