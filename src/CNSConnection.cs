/*
 * Base wrapper for one database connection: it holds a ConnectParams object and an IDbConnection,
 * exposes the parameters through read-only properties, and declares virtual hooks for connecting
 * and running commands whose base bodies do nothing or return null. SetConnectionOptions closes
 * any open connection before swapping parameters, and TestConnection runs Connect and then
 * Disconnect, reporting success or the error text. GetTNSList finds a tnsnames.ora file from
 * environment variables and fixed fallback paths, scans its lines for alias prefixes, and queries
 * the file through OLE DB to build a sorted alias list. Clone builds a new instance of the same
 * runtime type with the same parameters.
 */
using Quest.DataCompare.PL.Enumerators;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Quest.DataCompare.PL.Properties;
namespace Quest.DataCompare.PL
{
    public class CNSConnection : ICloneable
    {
        /// <summary>
        /// The live connection; Disconnect closes, disposes and nulls it, so null means nothing has
        /// been opened since the last Disconnect, which Connected and ChangeDatabase both check.
        /// </summary>
        protected IDbConnection m_idbConnection;
        /// <summary>
        /// Parameters for the next Connect; every read-only property below reads through to this
        /// object, so they show whatever SetConnectionOptions or ChangeDatabase last stored.
        /// </summary>
        protected ConnectParams m_ConnectionOptions;
        protected string m_sInfoMsg;

        public ConnectParams Parameters {
            get { return m_ConnectionOptions; }
        }

        public IDbConnection Connection {
            get { return m_idbConnection; }
        }

        /// <summary>
        /// Return current connection state. True - connection estabilished, false - connection wasn't.
        /// </summary>
        public virtual bool Connected {
            // Both checks are needed: a connection object that exists but is closed or broken
            // still reports false.
            get { return m_idbConnection != null && m_idbConnection.State == ConnectionState.Open; }
        }
         
	    public bool SupportTransactions { get; set; }

        public string DataSource {
            get { return m_ConnectionOptions.DataSource; }
        }

        public string Login {
            get { return m_ConnectionOptions.Login; }
        }

        public string Password {
            get { return m_ConnectionOptions.Password; }
        }

        public string CurrentDB {
            get { return m_ConnectionOptions.CurrentDB; }
        }

        public string CurrentSchema {
            get { return m_ConnectionOptions.CurrentSchema; }
        }

        public bool WinAuth {
            get { return m_ConnectionOptions.WinAuth; }

        }

        public string Protocol {
            get { return m_ConnectionOptions.Protocol; }

        }

        public string Port {
            get { return m_ConnectionOptions.Port; }

        }

        public int Timeout {
            get { return m_ConnectionOptions.Timeout; }
        } 

        public string Security {
            get { return m_ConnectionOptions.Security; }
        }

		/// <summary>
		/// Disconnect runs first, so a connection opened with the old parameters is closed before
		/// they are replaced; the new parameters only take effect on the next Connect.
		/// </summary>
		public void SetConnectionOptions(ConnectParams connectionOptions) {
			this.Disconnect();
			this.m_ConnectionOptions = connectionOptions;
		}

		public virtual void ChangeDatabase(string Database)
		{
			// The name is stored even when no connection exists, so a later Connect can use it; a
			// null or empty name is stored but never sent to a live connection.
			this.m_ConnectionOptions.CurrentDB = Database;
            if (m_idbConnection != null && m_ConnectionOptions.CurrentDB != null && m_ConnectionOptions.CurrentDB != string.Empty) {
                    m_idbConnection.ChangeDatabase(m_ConnectionOptions.CurrentDB);
            }
		}	
			
		/// <summary>
		/// The base Connect does nothing, so on this class TestConnection reports success and
		/// Connected stays false.
		/// </summary>
		public virtual void Connect() { }

        public virtual void Disconnect()
        {
            // Close comes before Dispose; a second call to Disconnect does nothing harmful because
            // the field is null after the first.
            if (m_idbConnection != null)
            {
                m_idbConnection.Close();
                m_idbConnection.Dispose();
            }
            m_idbConnection = null;
        }

        public virtual bool TestConnection(out string Message)
        {
            Message = string.Empty;
            try
            {
                // Whether Connect succeeds or throws, the finally block disconnects, so a test
                // never leaves a connection open; on failure Message carries the exception text,
                // on success it stays empty.
                Connect();
            }
			catch(Exception ex)
            {
                Message = ex.Message;
                return false;
            }
			finally
			{
				Disconnect();
			}
            return true;
        }

        public virtual DataTable ExecuteQuery(string cmdText)
        {
            // Passes a null parameter list to the two-argument overload, which in this class
            // returns null without running anything.
            return this.ExecuteQuery(cmdText, null);
        }

        /// <param name="cmdText"></param>
        /// <param name="slParameters">Contains Parameters for new command</param>
        public virtual DataTable ExecuteQuery(string cmdText, SortedList slParameters)
        {
            return null;
        }
        
        public void ExecuteNonQuery(string cmdText)
        {
            // Passes a null transaction to the virtual overload, whose base body does nothing.
            ExecuteNonQuery(cmdText, null);
        }

		public virtual void ExecuteNonQuery(string cmdText, IDbTransaction tran)
		{}

        /// <summary>
        /// Database and Databases share one branch, as do Schema and Schemas; the string arrays are
        /// wrapped in new ArrayLists, and any other SQLObject value gives an empty list.
        /// </summary>
        public virtual ArrayList GetList(SQLObject type) {
            switch (type)
            {
                case SQLObject.Database:
                case SQLObject.Databases:
                    return new ArrayList(this.GetDBsList());
                case SQLObject.Schema:
                case SQLObject.Schemas:
                    return new ArrayList(this.GetSchemasList());
            }
            return new ArrayList();
        }

        public virtual string[] GetDBsList()
        {
            // Each element from GetList is turned into a string with ToString; a null list gives
            // an empty array rather than null.
            ArrayList alDBs  = this.GetList(SQLObject.Database);
            if (alDBs != null)
            {
                string[] sret = new string[alDBs.Count];
                for (int i = 0; i < alDBs.Count; i++)
                {
                    sret[i] = alDBs[i].ToString();
                }
                return sret;
            }
            else
                return new string[0];
        }
		
        public virtual string[] GetSchemasList()
        {
            // Same conversion as GetDBsList, applied to the schema list.
            ArrayList alDBs = this.GetList(SQLObject.Schema);
            if (alDBs != null)
            {
                string[] sret = new string[alDBs.Count];
                for (int i = 0; i < alDBs.Count; i++)
                {
                    sret[i] = alDBs[i].ToString();
                }
                return sret;
            }
            else
                return new string[0];
        }
		
        public virtual SortedList<string, string> GetTNSList()
        {
            // Can only read TNS file on Windows
            if (Environment.OSVersion.Platform != PlatformID.Win32NT
            && Environment.OSVersion.Platform != PlatformID.Win32S
            && Environment.OSVersion.Platform != PlatformID.Win32Windows
            && Environment.OSVersion.Platform != PlatformID.WinCE)
            {
                return new SortedList<string, string>();
            }

            string sKey;

            SortedList<string, string> slTNS = new SortedList<string, string>();

            // The admin folder is chosen in order: ORACLE_HOME plus \network\admin, else TNS_ADMIN
            // as given, else SystemDrive plus ORACLEWOFOLDER (default \product\dbhome_1) plus
            // \network\admin; with SystemDrive C: and neither other variable set, this gives
            // C:\product\dbhome_1\network\admin.
            string sSrvDir = Environment.GetEnvironmentVariable("ORACLE_HOME");
            if (sSrvDir != null && sSrvDir.Length > 0)
                sSrvDir += "\\network\\admin";
            else
            {
                sSrvDir = Environment.GetEnvironmentVariable("TNS_ADMIN");
                if (sSrvDir == null || sSrvDir.Length == 0)
                {
                    string wofolder = Environment.GetEnvironmentVariable("ORACLEWOFOLDER");
                    if (wofolder == null || wofolder.Length == 0)
                        wofolder = "\\product\\dbhome_1";
                    sSrvDir = Environment.GetEnvironmentVariable("SystemDrive") + wofolder + "\\network\\admin";
                }
            }

            if (sSrvDir == string.Empty) return slTNS;

            //get list of servers (TNS)
            string filename = "tnsnames.ora";
            string sfile = sSrvDir + "\\" + filename;
            System.IO.FileInfo fi = new System.IO.FileInfo(sfile);
            // If tnsnames.ora is not directly in that folder, the candidates below are tried in
            // order as folder, separator, key, separator, value, and the first existing path wins;
            // one key is the DataSource value. If none exists, sfile keeps its first value, the
            // existence check below fails and an empty list is returned.
            if (!fi.Exists)
            {
                List<KeyValuePair<string, string>> localizedServers = new List<KeyValuePair<string, string>>();
                localizedServers.Add(new KeyValuePair<string, string>(DataSource, filename));
                localizedServers.Add(new KeyValuePair<string, string>("Network" + System.IO.Path.DirectorySeparatorChar + "Admin", filename));
                localizedServers.Add(new KeyValuePair<string, string>("Network" + System.IO.Path.DirectorySeparatorChar + "Admin", String.Empty));
                localizedServers.Add(new KeyValuePair<string, string>(DataSource + System.IO.Path.DirectorySeparatorChar + "Network" + System.IO.Path.DirectorySeparatorChar + "Admin" + System.IO.Path.DirectorySeparatorChar + "Servers", filename));
                localizedServers.Add(new KeyValuePair<string, string>(DataSource + System.IO.Path.DirectorySeparatorChar + "Network" + System.IO.Path.DirectorySeparatorChar + "Admin" + System.IO.Path.DirectorySeparatorChar + "Servers", String.Empty));
                localizedServers.Add(new KeyValuePair<string, string>(".", "Servers" + System.IO.Path.DirectorySeparatorChar + filename));
                localizedServers.Add(new KeyValuePair<string, string>(".", filename));
                bool detected = false;
                string localizedFile = sfile;
                foreach (KeyValuePair<string, string> kvp in localizedServers)
                {
                    localizedFile = sSrvDir + System.IO.Path.DirectorySeparatorChar + kvp.Key + System.IO.Path.DirectorySeparatorChar + kvp.Value;
                    if (new System.IO.FileInfo(localizedFile).Exists)
                    {
                        detected = true;
                        break;
                    }
                }
                if (detected)
                    sfile = localizedFile;
            }
            fi = new System.IO.FileInfo(sfile);
            if (fi.Exists)
            {
                System.IO.StreamReader reader = null;
                try
                {
                    reader = new System.IO.StreamReader(sfile);
                    DataSet tnsnames = new DataSet();

                    // The file path is placed into the ConStrings.OLEDB_OraTNS format, and the
                    // file is then read as a table through OLE DB.
                    string connectionString = string.Format(ConStrings.OLEDB_OraTNS, sfile);

                    int bodys = 0;

                    // Each collected prefix later becomes one LIKE pattern, so these lines decide
                    // which rows the query returns.
                    List<string> linePrefixes = new List<string>();
                    while (!reader.EndOfStream)
                    {
                        string line = reader.ReadLine();

                        // A # at the start of a trimmed line marks a comment line in tnsnames.ora,
                        // so such lines add no prefix.
                        if (line.Trim().IndexOf("#") == 0)
                            continue;

                        if (line.Trim().StartsWith("("))
                        {
                            if (line.Trim().IndexOf("(") > 0)
                            {
                                linePrefixes.Add(line.Substring(0, line.IndexOf("=") - 1).Trim());
                                break;
                            }
                            else
                                linePrefixes.Add(line.Trim());

                            continue;
                        }

                        // A line with no space, an empty line included, is added whole; an empty
                        // prefix becomes the pattern "%", which matches every row.
                        if (line.IndexOf(" ") == -1)
                        {
                            linePrefixes.Add(line);
                            continue;
                        }

                        // An entry name is taken from a line with spaces and an "=" after the name
                        // only while bodys is 0. After it is set to 2, later such lines are not
                        // collected.
                        if (bodys == 0 && line.IndexOf("=") > 0)
                        {
                            // One character before "=" is dropped and the rest trimmed; for "ORCL
                            // = (DESCRIPTION", "=" is at index 5, so Substring(0, 4) gives "ORCL".
                            linePrefixes.Add(line.Substring(0, line.IndexOf("=") - 1).Trim());
                            bodys = 2;
                        }
                        else if (bodys == 2 && line.Trim().StartsWith("="))
                            bodys = 1;

                    }

                    reader.Close();

                    // The sheet name is the file name with "." replaced by "#"; with two prefixes
                    // the text ends up as "select inicio from [tnsnames#ora$] where inicio like ?
                    // or inicio like ?" once the trailing " or " is cut.
                    string sql = "select inicio from [" + (filename.Replace(".", "#")) + "$] where ";
                    foreach (string s in linePrefixes)
                        sql += "inicio like ? or ";
                    // With no prefixes there is no " or " to cut at, so Substring throws and the
                    // catch below returns the still empty list.
                    sql = sql.Substring(0, sql.LastIndexOf(" or "));

                    System.Data.OleDb.OleDbDataAdapter oleDBAdp = new System.Data.OleDb.OleDbDataAdapter(sql, connectionString);
                    foreach (string s in linePrefixes)
                        oleDBAdp.SelectCommand.Parameters.AddWithValue("?", s + "%");
                    oleDBAdp.Fill(tnsnames);

                    foreach (DataRow dtRow in tnsnames.Tables[0].Rows)
                    {
                        //Proper parsing of TNS entries. 
                        //TNS file may contain spaces before the serveralias
                        sKey = ((string)dtRow[0]).Trim();
                        // Trace: " ORCL = (DESCRIPTION" trims to "ORCL = (DESCRIPTION", is cut
                        // before the last "(" to "ORCL =", then before the last "=" to "ORCL"; the
                        // alias is both key and value, and repeats are skipped.
                        if (sKey.IndexOf('(') > 0)
                            sKey = sKey.Substring(0, sKey.LastIndexOf('(')).Trim();
                        if (sKey.IndexOf('=') > 0)
                            sKey = sKey.Substring(0, sKey.LastIndexOf('=')).Trim();
                        if (!slTNS.ContainsKey(sKey))
                            slTNS.Add(sKey, sKey);
                    }

                }
                catch
                {
                }
                finally
                {
                    // The reader may already be closed by the normal path; closing it here as well
                    // releases the file when an exception interrupts the read.
                    if (reader != null)
                        reader.Close();
                }
                // Any exception while reading or querying is swallowed by the empty catch, so the
                // caller gets the aliases added before the failure.
                return slTNS;
            }
            return slTNS;
        }

        #region ICloneable Members
        public virtual object Clone()
        {
            // GetConstructor with EmptyTypes finds only a public parameterless constructor of the
            // runtime type, so each subclass needs one for Clone to work.
            System.Reflection.ConstructorInfo constructor = this.GetType().GetConstructor(System.Type.EmptyTypes);

            CNSConnection clone = (CNSConnection) constructor.Invoke(null);
            // SetConnectionOptions disconnects the new instance first, which has no connection
            // yet, so the clone starts disconnected with this object's parameters.
            clone.SetConnectionOptions(this.m_ConnectionOptions);

            return clone;
        }

        /// <summary>
        /// Returns a DbCommand object appropriate for the type of Connection that it belongs to
        /// </summary>
        /// <param name="query">Query or other text instruction to be validated</param>
        public virtual DbCommand CreateDbCommand(string query)
        {
            // The base version creates no command and returns null.
            return null;
        }
        #endregion
    }
}
