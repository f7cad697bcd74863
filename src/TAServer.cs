/*
 * Abstract base for a server node. It lazily builds one database object from the connection's
 * current database name and exposes it as the only entry of a schema list. It also passes the
 * loading of a list of database objects to that database under a progress caption. Derived classes
 * supply the database factory, name quoting and server type, and may override the script pieces.
 * The base script header is a comment block built from resource-string captions, and the other
 * script pieces default to empty strings. ClearData drops the cached database and schema list, so
 * the next access rebuilds them from the connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;

using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.Progress;
using Quest.DataCompare.PL.DataCompareOptions;
using Quest.DataCompare.PL.Helpers;

namespace Quest.DataCompare.PL
{
	public abstract class TAServer: CNSNode
	{
		/// <summary>
		/// Cached database, built on first read of SelectedDatabase; null means it has not been
		/// built yet or was cleared by ClearData.
		/// </summary>
		protected TADatabase m_Database;
		protected CNSConnection m_ioConnection;
		protected CNSVersion m_iVersion;
		/// <summary>
		/// Filled on first read of SchemaList with only SelectedDatabase; reset to null by
		/// ClearData so it is rebuilt later.
		/// </summary>
		protected IList<TADatabase> m_schemaList;
		protected object[] m_ListExtraParameters;
		protected bool m_NeedUpdate = true;

	    public static readonly string PL_TAPLRoot_ScriptCaption_1 = ResStrHelper.GetResString("PL_TAPLRoot_ScriptCaption_1");
        public static readonly string PL_TAPLRoot_ScriptCaption_2 = ResStrHelper.GetResString("PL_TAPLRoot_ScriptCaption_2");
        public static readonly string PL_TAPLRoot_ScriptCaption_3 = ResStrHelper.GetResString("PL_TAPLRoot_ScriptCaption_3");
        public static readonly string PL_TAPLRoot_ScriptCaption_3_DB2 = ResStrHelper.GetResString("PL_TAPLRoot_ScriptCaption_3_DB2");
        public static readonly string PL_in = ResStrHelper.GetResString("PL_in");
        public static readonly string PL_on = ResStrHelper.GetResString("PL_on");

        public TAServer()
		{
			m_iVersion = new CNSVersion();
			// Points the inherited server reference at this instance itself.
			m_server = this;
		}

		public override CNSConnection Connection
		{
			get
			{
				return m_ioConnection; 
			}
			set
			{
				m_ioConnection = value; 
			}
		}


		public virtual TADatabase SelectedDatabase
		{
			get
			{
				if (m_Database == null)
				{
					// Takes the name from the connection parameters, so Connection must be
					// assigned before the first read, or this dereference throws.
					this.CreateDatabaseObject(this.Connection.Parameters.CurrentDB);
				}
				return m_Database;
			}
		}

		protected void CreateDatabaseObject(string databaseName)
		{
			TADatabase db = this.newDbObject();
			this.InitNode(db, databaseName);
			// Links the new database back to this server before it is cached for later reads.
			db.Parent = this;
			this.m_Database = db;
		}
		protected abstract TADatabase newDbObject();

		public virtual void ClearData()
		{
			if ( this.m_schemaList != null)
			{
				this.m_schemaList.Clear();
				this.m_schemaList = null;
			}
	        this.m_Database = null;
		}

		public void FillData(ICommandProgress iProgress, List<DatabaseObject> ObjectList)
		{
			iProgress.SetCaption(ResStrHelper.GetResString("Loader_CallBack_Init"));
			// Reading SelectedDatabase here creates the database object if it does not exist yet.
			SelectedDatabase.Fill(iProgress, ObjectList);
		}

		/// <summary>
		/// Some servers has opportunity to compare some object list: users... 
		/// If not implemented - returns null
		/// </summary>
		public virtual object[] ListExtraParameters
		{
			// The base getter returns null whatever the setter stored; the setter keeps the array
			// in m_ListExtraParameters for overriding getters.
			get { return null; }
			set { m_ListExtraParameters = value; }
		}

		public override CNSVersion ServerVersion
		{
			get 
			{ 
				// Replaces a null assigned through the setter with a fresh default version, so
				// callers never get null.
				if ( m_iVersion == null )
				{
					m_iVersion = new CNSVersion();
				}
				return m_iVersion; 
			}
			set { m_iVersion = value; }
		}

        #region Scripts
		/// <summary>
		/// Generates header for script
		/// </summary>
		/// <param name="SourceServerName">Source Server Name</param>
		/// <param name="SyncOptions">Synchronization Options could be used to add something to caption</param>
		/// <param name="TargetDB">Target Database</param>
		/// <param name="SourceDB">Source Database</param>
		public virtual string ScriptHeader(string SourceServerName, SynchOptions SyncOptions, string TargetDB, string SourceDB, bool isUsedByGenerateDataScript)
		{
			StringBuilder sb = new StringBuilder("/*" + Environment.NewLine + string.Format(PL_TAPLRoot_ScriptCaption_1, DateTime.Now.ToString()));
	        sb.Append(System.Environment.NewLine + string.Format(PL_TAPLRoot_ScriptCaption_2, TargetDB + " " + PL_on + " " + this.Connection.Parameters.DataSource));
			sb.Append(Environment.NewLine + string.Format(PL_TAPLRoot_ScriptCaption_3, TargetDB, SourceDB));
			sb.Append(" " + PL_on + " " + SourceServerName);
			sb.Append(Environment.NewLine + "*/");
			return sb.ToString();
		}

	    /// <summary>
		/// Initializes nessary additional by synchronization options
		/// </summary>
		public virtual string ScriptInit(SynchOptions SyncOptions)
		{
			return string.Empty;
		}

		public virtual string ScriptUseDatabase()
		{
			return string.Empty;
		}

		public virtual string BeginTranStatement
		{
			get {return string.Empty;}
		}

		public virtual string CommitStatement
		{
			get {return string.Empty;}
		}
		#endregion

		public virtual IDbTransaction BeginTransaction()
		{
			// Opens the transaction on the raw connection wrapped by Connection.
			return Connection.Connection.BeginTransaction();
		}

		public virtual IList<TADatabase> SchemaList
		{
			get 
			{
				if (m_schemaList == null )
				{
					m_schemaList = new List<TADatabase>();
					// Reading SelectedDatabase may create the database object first, so the list
					// always has one entry.
					m_schemaList.Add(SelectedDatabase);
				}
				return m_schemaList;
			}
		}

		public virtual bool IsSpecificSqlException(Exception e)
		{
			return false;
		}

        public abstract string Quote(string name);
	
		public abstract Quest.DataCompare.PL.Enumerators.ServerType ServerType
		{
			get;
		}

		public virtual bool NeedUpdate
		{
			// Starts as true until a caller sets it.
			get { return m_NeedUpdate;}
			set { m_NeedUpdate = value;}
		}
	}
}	
