using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using Quest.DataCompare.PL.CommonThings;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.Helpers;
using Quest.DataCompare.PL.Progress;
using Quest.DataCompare.PL.DataCompareOptions;

namespace Quest.DataCompare.PL
{
	#if ProductF
		/// <summary>
		/// This is representative class for working with all data 
		/// (Servers, Schemas, Tables, Columns with all properties) for products F and FA
		/// </summary>
	#else
/// <summary>
/// This is representative class for working with all data 
/// (Servers, Databases, Schemas, Tables, Columns with all properties) for other products
/// </summary>
	#endif
	public class TAPLRoot
	{
		#region Private Fields
		private const string commentsPattern = @"(?:--.*?(\n|\z))|(?:/\*.*?\*/)|((?<match>\w+)(?=\W))";

		private static readonly byte[,] m_compareMatrix = new byte[,]
		{
			{2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2},
			{2, 0, 1, 1, 1, 2, 1, 1, 1, 1, 1, 1, 1, 1},
			{2, 0, 0, 0, 1, 2, 2, 2, 2, 2, 2, 2, 0, 2},
			{2, 0, 1, 0, 2, 2, 2, 2, 2, 2, 2, 2, 1, 2},
			{2, 0, 0, 1, 0, 2, 2, 2, 2, 2, 2, 2, 0, 2},
			{2, 2, 2, 2, 2, 0, 2, 2, 2, 1, 2, 2, 2, 2},
			{2, 0, 2, 2, 2, 2, 0, 2, 1, 2, 2, 1, 2, 0},
			{2, 0, 2, 2, 2, 2, 2, 0, 2, 2, 2, 2, 2, 2},
			{2, 0, 2, 2, 2, 2, 1, 2, 0, 2, 2, 1, 2, 2},
			{2, 0, 2, 2, 2, 1, 2, 2, 2, 0, 2, 2, 2, 2},
			{2, 0, 2, 2, 2, 2, 2, 2, 2, 2, 0, 2, 2, 2},
			{2, 0, 2, 2, 2, 2, 0, 2, 0, 2, 2, 0, 2, 2},
			{2, 0, 1, 1, 2, 2, 2, 2, 2, 2, 2, 2, 0, 2},
			{2, 0, 2, 2, 2, 2, 1, 2, 2, 2, 2, 1, 1, 0}
		};
		#endregion

		#region Public Statics
		public static ServerType SourceServerType, TargetServerType;

		public static readonly string MSData_Servers_source = ResStrHelper.GetResString ("MSData_Servers_source");
		public static readonly string MSData_Servers_target = ResStrHelper.GetResString ("MSData_Servers_target");
		private static readonly string Was_not_found = ResStrHelper.GetResString ("Was_not_found");
		private static readonly string TargetTableWasNotFound = ResStrHelper.GetResString ("TargetTableWasNotFound");
		#endregion

		#region Private Fields
			private TAServer m_SourceServer;
			private TAServer m_TargetServer;
			private List<TAPairObjectWithColumns> m_TableList;

			private TAPairObjectWithColumns m_currentPair;
			private volatile bool m_cancelDataRead;
			private Regex commentsRegex = new Regex(commentsPattern, RegexOptions.Compiled | RegexOptions.Singleline);
			private List<KeyValuePair<string, int>> m_objectIndexes;
		#endregion

		#region Public Properties
		public List<TAPairObjectWithColumns> TableList { get { return m_TableList; } }
		#endregion

		public TAPLRoot()
		{
			m_TableList = new List<TAPairObjectWithColumns> ();
		}

		#region Public Properties
		public virtual TAServer SourceServer
		{
			get { return m_SourceServer; }
			set
			{
				if (null != value)
				{
					m_SourceServer = value;
					SourceServerType = m_SourceServer.ServerType;
				}
				else
					m_SourceServer = null;	
			}
		}
		public virtual TAServer TargetServer
		{
			get { return m_TargetServer; }
			set
			{
				if (null != value)
				{
					m_TargetServer = value;
					TargetServerType = m_TargetServer.ServerType;
				}
				else
					m_TargetServer = null;
			}
		}
		#endregion

		#region Public Methods


		/// <summary>
		/// Defines the type of comparison.
		/// </summary>
		/// <param name="Source">Source column.</param>
		/// <param name="Target">Target column.</param>
		/// <returns>Specific key holds the value of the enum type ComparisionType, defined in the Enumerators class, which defines all possible states.</returns>
		public ComparisionType GetComparisonType(TAColumn Source, TAColumn Target)
		{
			CommonDatatype SourceType = Source.GetCompatibleType();
			CommonDatatype TargetType = Target.GetCompatibleType();
			if ((SourceType==CommonDatatype.String) 
				&& (TargetType==CommonDatatype.String)
				&& (Source.Length > Target.Length))
			{
				return ComparisionType.StringTypesDifferLength;
			}
			return (ComparisionType) m_compareMatrix[(int)SourceType,(int)TargetType];
		}

		/// <summary>
		/// This method cancels reading data from server. It is called by user when the time of reading is too big.
		/// </summary>
		public void CancelDataRead()
		{
			m_cancelDataRead = true;
			TAPairObjectWithColumns currentPair = m_currentPair;
			if (currentPair != null)
				currentPair.CancelDataRead();
		}


		public ArrayList FillResults (object sender, CompareTypesOptions cs, ComparisionOptions co, string FileCachePath, ArrayList ErrorList, ICommandProgress Progress, ConfirmRetryHandler confirmHandler, EventHandler<RowAddedEventArgs> dkRowAddedHandler, bool extractDataOnly, int rowLimit)
		{
			ArrayList resultList = new ArrayList ();

			if (ErrorList == null)
				ErrorList = new ArrayList();

			try
			{
				Settings.LogInfo(Settings.Log__QueryingRecordCount);

				List<long> sourceCounts = null;
				List<long> targetCounts = null;

				bool gotRecordCounts = false;
				if (Progress != null)
				{
					gotRecordCounts = getRecordCounts(Progress, out sourceCounts, out targetCounts);
					if (!gotRecordCounts)
					{
						Progress.SetMessage("COMPARE");
					}
				}

				Settings.LogInfo(Settings.Log__ComparisionStarted);

				int recCountIndex = 0;
				for (int i = 0; i < m_TableList.Count; i++)
				{
					TAPairObjectWithColumns owcTable = m_TableList[i];
					if (!owcTable.NeedCompare)
						continue;

					try
					{
						if (Progress != null)
						{
							Progress.SetCaption(owcTable.PairFullName);
							if (gotRecordCounts)
							{
								Progress.SetMessage("INIT");
								long totalCount = sourceCounts[recCountIndex] + targetCounts[recCountIndex];
								Progress.SetIndexInterval(0, (int)Math.Min(totalCount, int.MaxValue));
								Progress.CurrentIndex = 0;
								++recCountIndex;
							}
						}
						if (!checkForUnsupportedColumns (resultList, ErrorList, owcTable))
							continue;

						ICommandProgress doCompareProgress = gotRecordCounts ? Progress : null;

						if (m_cancelDataRead)
						{
							break;
						}
						try
						{
							m_currentPair = owcTable;
							owcTable.DoCompare(cs, co, FileCachePath + "\\{0}_pair" + i.ToString() + System.Guid.NewGuid() + ".dk", doCompareProgress, confirmHandler, dkRowAddedHandler, extractDataOnly, rowLimit);
						}
						finally
						{
							m_currentPair = null;
						}
						resultList.Add(new TAPLWizardResults(owcTable, false, string.Empty));
						if (Progress != null && !gotRecordCounts)
							Progress.CurrentStep++;
					}
					catch (ProgressCancelException)
					{
						throw;
					}
					catch (Exception e)
					{
						String exMessage = e.Message;
						if (e is NullReferenceException && owcTable.Target == null)
						{
							exMessage = TargetTableWasNotFound;
							Settings.LogError(exMessage);
						}
						else
							Settings.LogException(e);

						resultList.Add(new TAPLWizardResults(owcTable, true, exMessage));
						writeToErrorList(ErrorList, owcTable);
					}
				}

                Settings.LogInfo(Settings.Log__ComparisionCompleted);
			}
			finally
			{
				m_cancelDataRead = false;
				try
				{
					SourceServer.Connection.Disconnect();
				}
				catch (SqlException se)
				{
					Settings.LogException(se);
				}
				try
				{
					TargetServer.Connection.Disconnect();
				}
				catch (SqlException se)
				{
					Settings.LogException(se);
				}
			}

			return resultList;
		}

		private bool getRecordCounts (ICommandProgress Progress, out List<long> sourceCounts, out List<long> targetCounts)
		{
			bool cancelled = false;

			sourceCounts = new List<long>();
			targetCounts = new List<long>();

			if (Progress != null)
			{
				int numTablesToCompare = 0;
				foreach (TAPairObjectWithColumns pair in m_TableList)
				{
					if (pair.NeedCompare)
						numTablesToCompare++;
				}

				Progress.SetMessage("COUNTING");
				Progress.SetIndexInterval(0, numTablesToCompare);

				long totalSourceRecordCount = 0, totalTargetRecordCount = 0;

				for (int i = 0; i < m_TableList.Count; i++)
				{
					if (m_cancelDataRead)
						cancelled = true;

					if (cancelled)
						break;

					TAPairObjectWithColumns pair = m_TableList[i];
					if (!pair.NeedCompare)
						continue;
					long sourceRecCount, tgtRecCount;
					try
					{
						m_currentPair = pair;
						bool haveRecordCount = pair.GetRecordCount(out sourceRecCount, out tgtRecCount);
						cancelled = !haveRecordCount;
					}
					finally
					{
						m_currentPair = null;
					}
					sourceCounts.Add (sourceRecCount);
					targetCounts.Add (tgtRecCount);

					totalSourceRecordCount += sourceRecCount;
					totalTargetRecordCount += tgtRecCount;
					Progress.CurrentIndex = sourceCounts.Count;
				}
				long totalRecordCount = totalSourceRecordCount + totalTargetRecordCount;
				int progressMax = (cancelled ? numTablesToCompare : (int)Math.Min(totalRecordCount, int.MaxValue));
				Progress.SetMessage (cancelled ? "TABLES" : "ROW_COUNT");
				Progress.SetStepInterval (0, progressMax);
			}

			return !cancelled;
		}


		private bool checkForUnsupportedColumns(ArrayList resultList, ArrayList errorList, TAPairObjectWithColumns owcTable)
		{
			foreach (TAPairColumn pairCol in owcTable.ColumnPairs)
			{
				if (!pairCol.NeedCompare)
					continue;
				if (!checkForUnsupportedType(pairCol.Source, resultList, errorList, owcTable))
					return false;
				if (!checkForUnsupportedType(pairCol.Target, resultList, errorList, owcTable))
					return false;
			}
			return true;
		}

		private bool checkForUnsupportedType(TAColumn col, ArrayList resultList, ArrayList errorList, TAPairObjectWithColumns owcTable)
		{
			if (!col.IsTypeSupported)
			{
				string warnMsgHeader = ResStrHelper.GetResString("UnsuppotedTypeMessageHeader");
				Settings.LogWarning("======================= " + warnMsgHeader + " ============================");
				string msg = string.Format (ResStrHelper.GetResString("UnsuppotedTypeMessage"), col.NativeTypeName);
				Settings.LogWarning(msg);
				Settings.LogWarning("======================================================================");
				resultList.Add(new TAPLWizardResults(owcTable, true, msg));
				writeToErrorList(errorList, owcTable);
				return false;
			}
			return true;
		}

		private void writeToErrorList(ArrayList errorList, TAPairObjectWithColumns owcTable)
		{
			if (owcTable.Target == null)
			{
				errorList.Add(owcTable.Source.ItemType.ToString() + " [" + owcTable.Source.Name + "] " + MSData_Servers_source);
			}
			else
			{
				errorList.Add(owcTable.Source.ItemType.ToString() + " [" + owcTable.Source.Name + "] " + MSData_Servers_source + " : " + owcTable.Target.ItemType + " [" + owcTable.Target.Name + "] " + MSData_Servers_target);
			}
		}

		/// <summary>
		/// This method is called when databases to compare are not chosen yet. 
		/// It fills table list with tables of source database, sets TargetTable as null and gets list of columns for source tables.
		/// </summary>
		public void FillTableListWithSources()
		{
			foreach (TADatabase db in SourceServer.SchemaList)
			{
				foreach (TAObjectWithColumns tab in db.Tables)
				{
					FillObjectWithSources(tab);
				}
				foreach (TAObjectWithColumns v in db.Views)
				{
					FillObjectWithSources(v);
				}
			}
		}

		/// <summary>
		/// This method is called by source database table cycle in FillTableListWithSources method.
		/// </summary>
		/// <param name="SourceTable">Table from source database.</param>
		private void FillObjectWithSources(TAObjectWithColumns SourceTable)
		{
			TAPairObjectWithColumns pOWC = new TAPairObjectWithColumns();

            pOWC.CaptionSourceSchema = SourceTable.Container.Name;
			pOWC.Source = SourceTable;
			pOWC.Target = null;
			pOWC.EntityType = SourceTable.ItemType;
			pOWC.CreatePairColumnsWithSources();
			TableList.Add(pOWC);
		}

		/// <summary>
		/// This method adds PairColumn to TAPairObjectWithColumn object using Column in parameters. It is called when we detect new Column in source database.
		/// </summary>
		/// <param name="PairTable">Pair columns object.</param>
		/// <param name="Column">Source column.</param>
		private void FillObjectWithSources(TAPairObjectWithColumns PairTable, TAColumn Column)
		{
			TAPairColumn pCol = new TAPairColumn();
			pCol.Source = Column;
			pCol.CaptionSource = Column.Name;
			pCol.IsKeyColumn = false;
			pCol.NeedCompare = false;
			PairTable.ColumnPairs.Add(pCol);
		}

		/// <summary>
		/// This method is called when user has already set databases to compare. It checks all tables and columns from the freshly selected databases, compares with the existing list, updates column list.
		/// </summary>
		public void FillTableListWithNewNames()
		{
			bool bFound = false;
			foreach (TADatabase db in SourceServer.SchemaList)
			{
				foreach (TAObjectWithColumns tab in db.Tables)
				{
					bFound = false;
					foreach (TAPairObjectWithColumns pOWC in m_TableList)
					{
                        if (db.Name == pOWC.CaptionSourceSchema && tab.Name == pOWC.CaptionSourceTable)
						{
							//to complete any table with new columns from source database
							bool bFoundCol = false;
							foreach (TAColumn srcCol in tab.Columns)
							{
								bFoundCol = false;
								foreach (TAPairColumn pCol in pOWC.ColumnPairs)
								{
									if (pCol.CaptionSource == srcCol.Name)
									{
										bFoundCol = true;
										break;
									}
								}

								if (!bFoundCol)
								{
									FillObjectWithSources(pOWC, srcCol);
								}
							}
							bFound = true;
							break;
						}
					}
					//if table of database does not exist in table list, we add new one
					if (!bFound)
					{
						FillObjectWithSources(tab);
					}
				}
			}

		}

		/// <summary>
		/// This method is called when user gets only list of source tables, and selects databases to compare. 
		/// It restore already chosen databases using their names, then finds target tables, and marries Columns.
		/// </summary>
		public void FillTableListWithSavedNames()
		{
			for (int i = m_TableList.Count - 1; i >= 0; i--)
			{
				TAPairObjectWithColumns pOWC = m_TableList[i];
				DictionaryList col = null;
				bool bSourceFound = false;
				foreach (TADatabase sdb in SourceServer.SchemaList)
				{
                    if (sdb.Name == pOWC.CaptionSourceSchema)
					{
                        if (pOWC.EntityType == SQLObject.Table)
                            col = sdb.Tables;
                        else
                            col = sdb.Views;
                        
						foreach (TAObjectWithColumns tab in col)
						{
							if (tab.Name == pOWC.CaptionSourceTable)
							{
								pOWC.Source = tab;
								bSourceFound = true;
								break;
							}
						}
						break;
					}
				}

				if (!bSourceFound)
				{
					m_TableList.Remove(pOWC);
					Settings.LogError(pOWC.CaptionSourceSchema + "." + pOWC.CaptionSourceTable + " " +Was_not_found);
					continue;
				}

				bool bFoundTarget = false;
				if (pOWC.CaptionTargetSchema != string.Empty)
				{
					List<TAObjectWithColumns> itemList = new List<TAObjectWithColumns>();
					foreach (TADatabase tdb in TargetServer.SchemaList)
					{
						foreach (TAObjectWithColumns tab in tdb.Tables)
						{
							if (pOWC.CaptionTargetTable != null && tab.Name.ToUpperInvariant() == pOWC.CaptionTargetTable.ToUpperInvariant())
								itemList.Add(tab);
						}
						foreach (TAObjectWithColumns view in tdb.Views)
						{
							if (pOWC.CaptionTargetTable != null && view.Name.ToUpperInvariant() == pOWC.CaptionTargetTable.ToUpperInvariant())
								itemList.Add(view);
						}
					}

					//if column with specific name is found
					if (itemList.Count > 0)
					{
						bFoundTarget = true;
						int[] repeats = new int[itemList.Count];
						for (int n = 0; n < itemList.Count; n++)
						{
							repeats[n] = 0;
						}

						for (int n = 0; n < itemList.Count; n++)
						{
							if (pOWC.CaptionTargetTable == itemList[n].Name)
							{
								repeats[n]++;
							}
							if (pOWC.CaptionTargetSchema.ToUpper() == itemList[n].Container.Name.ToUpper())
							{
								repeats[n]++;
							}
							if (pOWC.CaptionTargetSchema == itemList[n].Container.Name)
							{
								repeats[n]++;
							}
						}

						int maxRepeat = -1;
						int maxColIndex = 0;

						for (int n = 0; n < itemList.Count; n++)
						{
							if (maxRepeat < repeats[n])
							{
								maxColIndex = n;
								maxRepeat = repeats[n];
							}
						}
						pOWC.Target = itemList[maxColIndex];
					}
					//no pair for source table found
					if (!bFoundTarget)
					{
						pOWC.Target = null;
					}

					for (int j = m_TableList[i].ColumnPairs.Count - 1; j >= 0; j--)
					{
						TAPairColumn pCol = pOWC.ColumnPairs[j];

						bool bSourceFoundCol = false;
						foreach (TAColumn srcCol in pOWC.Source.Columns)
						{
							if (srcCol.Name == pCol.CaptionSource)
							{
								pCol.Source = srcCol;
								bSourceFoundCol = true;
								break;
							}
						}

						//if the column wasn't found in source folder, we delete it from column list
						if (!bSourceFoundCol)
						{
							pOWC.ColumnPairs.Remove(pCol);
							m_TableList[i].NeedCompare = false;
							m_TableList[i].Target = null;
						}
						//if target table was found
						else if (pOWC.Target != null)
						{
							//find the same columns
							List<TAColumn> columnList = new List<TAColumn>();
							foreach (TAColumn tgtCol in pOWC.Target.Columns)
							{
								if (pCol.CaptionTarget != null && tgtCol.Name.ToUpperInvariant() == pCol.CaptionTarget.ToUpperInvariant())
									columnList.Add(tgtCol);
							}

							//if column with specific name is found
							if (columnList.Count > 0)
							{
								int maxColIndex = 0;
								for (int n = 0; n < columnList.Count; n++)
								{
									if (columnList[n].Name == pCol.CaptionTarget)
									{
										maxColIndex = n;
										break;
									}
								}


								pCol.Target = columnList[maxColIndex];
							}
							//no pair for source column found
							else
							{
								pCol.Target = null;
							}
						}
						else
						{
							//target table was deleted
							pCol.NeedCompare = false;
							pCol.CaptionTarget = string.Empty;
							pCol.IsKeyColumn = false;
							pCol.Target = null;
						}

					}
				}
			}
		}

		/// <summary>
		/// This method is called when user has already set databases to compare. 
		/// It checks existing table list, if the selected database doesn't contain the tables, we remove the whole pair items.
		/// Another variant - source table is clear (without pair), in that case we update it with pair.
		/// </summary>
		/// <param name="bAnotherSource"></param>
		/// <param name="bAnotherTarget"></param>
		public void RefreshTablelist(bool bAnotherSource, bool bAnotherTarget)
		{
			if (bAnotherSource)
			{
				TableList.Clear();
				FillTableListWithSources();
			}
			else
			{
				FillTableListWithSavedNames();
				FillTableListWithNewNames();
			}
		}
		#region Temporary Files

		/// <summary>
		/// This method re-compares both Source and Target servers to identify changes in their structures.
		/// The method it safe to be called as many times as needed.
		/// </summary>
		/// <param name="progress"></param>
		public void RefreshServers(ICommandProgress progress, List<DatabaseObject> ObjectList)
		{
			if (SourceServer != null && TargetServer != null)
			{
                List<DatabaseObject> SourceObjectList = new List<DatabaseObject>();
                List<DatabaseObject> TargetObjectList = new List<DatabaseObject>();
                if (ObjectList != null)
				    foreach (DatabaseObject element in ObjectList)
				    {
                        if (element.OwnerName.CompareTo(SourceServer.Connection.Parameters.CurrentDB) == 0)
                            SourceObjectList.Add(element);
                        else
                            TargetObjectList.Add(element);
				}

				// for servers comparison
				progress.CurrentStep = 0;
				progress.SetStepInterval(0, 200);
				progress.CurrentIndex = 0;
				progress.SetIndexInterval(0, 200);
                
				if ( SourceServer.NeedUpdate )
				{
					SourceServer.ClearData();
					SourceServer.FillData(progress, SourceObjectList);
					SourceServer.NeedUpdate = false;
				}

                if (TargetServer.NeedUpdate)
				{
					TargetServer.ClearData();
                    TargetServer.FillData(progress, TargetObjectList);
                    TargetServer.NeedUpdate = false;
				}
			}
		}

		#endregion

        public TAPairObjectWithColumns AddNewPairObjectWithColumns()
        {
            TAPairObjectWithColumns owcPair = new TAPairObjectWithColumns();
            m_TableList.Add(owcPair);
            return owcPair;
        }

		public TAPairObjectWithColumns AutoMappingColumns (TAObjectWithColumns Source, TAObjectWithColumns Target)
		{
			bool bKeyColumnIsOn = false;
			TAPairObjectWithColumns newTable = new TAPairObjectWithColumns();
			newTable.Source = Source;
			newTable.Target = Target;
			newTable.EntityType = Source.ItemType;
			newTable.NeedCompare = false;

            newTable.CaptionSourceSchema = Source.Container.Name;
			newTable.CaptionSourceTable = Source.Name;
            newTable.CaptionTargetSchema = Target.Container.Name;
			newTable.CaptionTargetTable = Target.Name;
			bool keyColumnDefined = false;
			foreach (TAColumn sourceCol in Source.Columns)
			{
				if (sourceCol.IsInPrimaryKey)
				{
					keyColumnDefined = true;
					break;
				}
			}

			bool tableIndexIsOn = true;
			foreach (TAColumn sourceCol in Source.Columns)
			{
				List<TAColumn> itemList = new List<TAColumn>();

				foreach (TAColumn tgtCol in Target.Columns)
				{
					if (sourceCol.Name.ToUpperInvariant() == tgtCol.Name.ToUpperInvariant() && sourceCol.IsTypeSupported && tgtCol.IsTypeSupported)
					{
						itemList.Add(tgtCol);
					}
				}

				//if column with specific name is found
				if (itemList.Count > 0)
				{
					int maxColIndex = 0;
					for (int n = 0; n < itemList.Count; n++)
					{
						if (sourceCol.Name == itemList[n].Name)
						{
							maxColIndex = n;
							break;
						}
					}

					bool columnHasKey = false;
					TAPairColumn newCol = new TAPairColumn();
					newCol.Source = sourceCol;
					newCol.Target = itemList[maxColIndex];
					newCol.NeedCompare = true;
					newCol.CaptionSource = sourceCol.Name;
					newCol.CaptionTarget = itemList[maxColIndex].Name;

					columnHasKey = (sourceCol.IsInPrimaryKey  ||
									(sourceCol.Unique && !keyColumnDefined && !bKeyColumnIsOn)) &&
									sourceCol.CanUseAsKeyColumn() &&
									itemList[maxColIndex].CanUseAsKeyColumn();

					// if view has single column, the column should be friendly to internal data structures
					// and view needs to be explicitly choosen in GUI first, which is ensured by the check above
					columnHasKey = columnHasKey || (Source.Columns.Count == 1 
						&& sourceCol.CanUseAsKeyColumn() 
						&& itemList[maxColIndex].CanUseAsKeyColumn());

					newCol.IsKeyColumn = columnHasKey;
					if (columnHasKey)
						bKeyColumnIsOn = true;
					newTable.ColumnPairs.Add(newCol);
				}
				else
				{
					if (sourceCol.IsInPrimaryKey)
					{
						tableIndexIsOn = false;
					}
					TAPairColumn newCol = new TAPairColumn();
					newCol.Source = sourceCol;
					newCol.Target = null;
					newCol.NeedCompare = false;
					newCol.IsKeyColumn = false;
					newCol.CaptionSource = sourceCol.Name;
					newCol.CaptionTarget = string.Empty;
					newTable.ColumnPairs.Add(newCol);
				}
			}
			if (!tableIndexIsOn)
			{
				foreach (TAPairColumn tCol in newTable.ColumnPairs)
				{
					tCol.IsKeyColumn = false;
				}
				bKeyColumnIsOn = false;
			}

			if (bKeyColumnIsOn)
			{
				newTable.NeedCompare = true;
			}
			return newTable;
		}

		public void AutoMapping()
		{
			if (SourceServer != null && TargetServer != null)
			{
				foreach (TADatabase srcDb in SourceServer.SchemaList)
				{
					foreach (TAObjectWithColumns srcTab in srcDb.Tables)
					{
						List<TAObjectWithColumns> tgtTables = GetAllTablesFromServer(TargetServer);
						TAObjectWithColumns tgtTab = AutoMappingSearchTarget(srcTab, tgtTables);

						if (tgtTab != null)
						{
							TAPairObjectWithColumns newTable = AutoMappingColumns(srcTab, tgtTab);

							for (int j = 0; j < m_TableList.Count; j++)
							{
								if (m_TableList[j].Source.Name == newTable.Source.Name && m_TableList[j].Source.Container.Name == newTable.Source.Container.Name)
								{
									m_TableList[j] = newTable;
									break;
								}
							}
						}
					}

					foreach (TAObjectWithColumns srcView in srcDb.Views)
					{
						List<TAObjectWithColumns> tgtTables = GetAllViewsFromServer(TargetServer);
						TAObjectWithColumns tgtTab = AutoMappingSearchTarget(srcView, tgtTables);

						if (tgtTab != null)
						{
							TAPairObjectWithColumns newTable = AutoMappingColumns(srcView, tgtTab);

							for (int j = 0; j < m_TableList.Count; j++)
							{
								if (m_TableList[j].Source.Name == newTable.Source.Name && m_TableList[j].Source.Container.Name == newTable.Source.Container.Name)
								{
									m_TableList[j] = newTable;
									break;
								}
							}
						}
					}
				}
			}
		}

		public List<TAObjectWithColumns> GetAllTablesFromServer(TAServer server)
		{
			List<TAObjectWithColumns> tables = new List<TAObjectWithColumns> ();
			foreach (TADatabase db in server.SchemaList)
			{
				foreach (TAObjectWithColumns table in db.Tables)
				{
					tables.Add(table);
				}
			}
			return tables;
		}
		
		public List<TAObjectWithColumns> GetAllViewsFromServer(TAServer server)
		{
			List<TAObjectWithColumns> views = new List<TAObjectWithColumns>();

			foreach (TADatabase db in server.SchemaList)
			{
				foreach (TAObjectWithColumns view in db.Views)
				{
					views.Add(view);
				}
			}
			return views;
		}

		public TAObjectWithColumns AutoMappingSearchTarget(TAObjectWithColumns Source, List<TAObjectWithColumns> Targets)
		{
			List<TAObjectWithColumns> itemList = new List<TAObjectWithColumns>();
			foreach (TAObjectWithColumns tgtTab in Targets)
			{
				if (Source.Name.ToUpperInvariant() == tgtTab.Name.ToUpperInvariant())
				{
					itemList.Add(tgtTab);
				}
			}

			//if table with specific name is found
			if (itemList.Count > 0)
			{
				int[] repeats = new int[itemList.Count];
				for (int n = 0; n < itemList.Count; n++)
				{
					repeats[n] = 0;
				}

				for (int n = 0; n < itemList.Count; n++)
				{
					if (Source.Container.Name == itemList[n].Container.Name)
					{
						repeats[n]++;
					}
					if (Source.Container.Name.ToUpperInvariant() == itemList[n].Container.Name.ToUpperInvariant())
					{
						repeats[n]++;
					}
					if (Source.Name == itemList[n].Name)
					{
						repeats[n]++;
					}
				}

				int maxRepeat = -1;
				int maxColIndex = 0;

				for (int n = 0; n < itemList.Count; n++)
				{
					if (maxRepeat < repeats[n])
					{
						maxColIndex = n;
						maxRepeat = repeats[n];
					}
				}
				return itemList[maxColIndex];
			}
			return null;
		}

		/// <summary>
		/// Initializes the script that is going to be executed.
		/// </summary>
		public ScriptKeeper InitScript(string scriptFileName, string tempFolderPath, ConfirmRetryHandler retryHandler)
		{
			return new ScriptKeeper(scriptFileName, tempFolderPath, retryHandler);
		}

		/// <summary>
		/// Initializes the script that is going to be executed.
		/// </summary>
		public ScriptKeeper GenerateScript(Stream stream, Encoding streamEncoding, int bytesToLoad, 
			bool bSyncTargetWithSource, List<TAPairObjectWithColumns> TablesToSync, SynchOptions synchOptions, 
			ICommandProgress iProgress)
		{
			ScriptKeeper script = new ScriptKeeper(stream, streamEncoding, bytesToLoad);
			GenerateScript(script, bSyncTargetWithSource, TablesToSync, synchOptions, iProgress);
			return script;
		}

		/// <summary>
		/// This method gets data to synchronize. It also cleans up log files, initializes 
		/// KeysCollection for inserts and updates. 
		/// This method changes title of the main progress window.
		/// </summary>
		public void GenerateScript (ScriptKeeper script, bool synchForward, List<TAPairObjectWithColumns> tablesToSync, SynchOptions synchOptions, ICommandProgress progress)
		{
			Settings.LogInfo(Settings.Log__PreparingToGenerateScript);

			synchOptions.GeneratedRowCounts = new RowCounts ();

			TAServer srcServer = synchForward ? SourceServer : TargetServer;
			TAServer destinationServer = synchForward ? TargetServer : SourceServer;

			string srcSchemaOrDB;
			// for CSV and XLS we use schema
			if (srcServer.ServerType == ServerType.Excel)
				srcSchemaOrDB = srcServer.Connection.Parameters.CurrentSchema;
			else
				srcSchemaOrDB = srcServer.Connection.Parameters.CurrentDB;

			string srcServerName = srcServer.Connection.Parameters.DataSource;
			string destDBName = destinationServer.Connection.Parameters.CurrentDB;

			int[] inserts = new int[tablesToSync.Count];
			int[] updates = new int[tablesToSync.Count];
			int[] deletes = new int[tablesToSync.Count];

			int totalInserts;
			int totalUpdates;
			int totalDeletes;

			// Generating and writing metadata (table names and timestamps) in script, 
			// at the end of which we'll also add footer line (if needed).
			// The main reason for this here is the need to correctly arrange progress bar scales,
			// which must know, how many records exist in what table).
			// Therefore, OperationScripter.ScriptTable, which was previously generating 
			// metadata header itself, now just writes it now to the script as is, without generating it.
			long totalRecords = getStatementsStatistic(tablesToSync, synchForward, inserts, updates, deletes, 
				out totalInserts, out totalUpdates, out totalDeletes);

			long fromTop = 0;
			long perTable = 0;
			int numRecordsToScript = 0;
			switch (synchOptions.ExtractionType)
			{
				case RowsScriptType.Default:
					numRecordsToScript = (int) totalRecords;
					break;
				case RowsScriptType.RecordsFromTop:
					fromTop = synchOptions.ExtractionNumber;
					numRecordsToScript = (int) fromTop;
					break;
				case RowsScriptType.PercentsFromTop:
					if (synchOptions.ExtractionNumber < 0)
						synchOptions.ExtractionNumber = 0;
					if (synchOptions.ExtractionNumber > 100)
						synchOptions.ExtractionNumber = 100;
					fromTop = (synchOptions.ExtractionNumber * totalRecords) / 100;
					numRecordsToScript = (int)fromTop;
					break;
				case RowsScriptType.EachNRecord:
					fromTop = 0;
					numRecordsToScript = (int)(totalRecords / synchOptions.ExtractionNumber);
					break;
				case RowsScriptType.RecordsPerTable:
					perTable = synchOptions.ExtractionNumber;
					for (int i = 0; i < tablesToSync.Count; i++)
						numRecordsToScript += Math.Min(inserts[i] + updates[i] + deletes[i], (int)perTable);
					break;
				default:
					throw new Exception("ExtractionType '" + synchOptions.ExtractionType + "' is not supported.");
			}

			// initializing variables and writing header

			OperationScripter.SynchronizationState state = new OperationScripter.SynchronizationState ();
			state.SynchForward = synchForward;
			state.SynchOptions = synchOptions;
			state.ScriptKeeper = script;
			state.DestinationServer = destinationServer;
			state.RowLimit = fromTop;
			state.RowLimitPerTable = perTable;

			state.TransOpen = false;
			state.RowsInTrans = synchOptions.NStatements;

			state.Progress = progress;
			progress.SetStepInterval(0, numRecordsToScript);
			progress.CurrentStep = 0;

			Settings.LogInfo(Settings.Log__ScriptGenerationStarted);

			if (synchOptions.ScriptHeader)
			{
				string generatorInfo = destinationServer.ScriptHeader(srcServerName, synchOptions, destDBName, srcSchemaOrDB,
					script.IsUsedByGenerateScript);
				script.WriteStatement(generatorInfo + Environment.NewLine);
			}

			string initScript = destinationServer.ScriptInit (synchOptions);
			if (!string.IsNullOrEmpty(initScript))
				script.WriteStatement(Environment.NewLine + initScript + Environment.NewLine);

			if (synchOptions.ScriptUseDatabase)
			{
				script.WriteStatement(Environment.NewLine + destinationServer.ScriptUseDatabase() + Environment.NewLine);
			}

			OperationScripter.ScriptBeginTran(state, TranType.WholeScriptInTransaction);

            m_objectIndexes = new List<KeyValuePair<string, int>>();

			generateOpeningOptionsScript (tablesToSync, synchForward,
				synchOptions, script, destinationServer);


			// main generation loop

			// these values store info on number
			// of existing/inserted records etc. in different sets
			// of records
			int actuallyInsertedRecords = 0;
			int actuallyUpdatedRecords = 0;
			int actuallyDeletedRecords = 0;

			InsertScripter insertScripter = new InsertScripter(false);
			InsertScripter insertConflictResolverScripter = new InsertScripter(true);
			UpdateScripter updateScripter = new UpdateScripter();
			DeleteScripter deleteScripter = new DeleteScripter(false);
			DeleteScripter deleteConflictScripter = new DeleteScripter(true);
				
			for (int tabIndex = 0; tabIndex < tablesToSync.Count; tabIndex++)
			{
				if ((synchOptions.ExtractionType == RowsScriptType.RecordsFromTop || 
				     synchOptions.ExtractionType == RowsScriptType.PercentsFromTop) && state.RowLimit <= 0)
					break;
				
				state.TablePair = tablesToSync[tabIndex];
				int expectedRecords = inserts[tabIndex] + updates[tabIndex] + deletes[tabIndex];
				
				calcRecCountToScript(state , ref expectedRecords);

                setObjectIndex(script, state.TablePair.Target.Name);
				progress.SetCaption(state.TablePair.PairFullName);
				progress.SetIndexInterval(0, expectedRecords);
				progress.CurrentIndex = 0;

				OperationScripter.ScriptBeginTran (state, TranType.EachTableInTransaction);
				
				/*** Insert scripting section ***/
				insertScripter.Script (state, ref actuallyInsertedRecords);
				
				/*** Delete conflict resolver scripting section: before the inserts of the same keys ***/
				deleteConflictScripter.Script (state, ref actuallyDeletedRecords);

				/*** Insert conflict resolver section ***/
				insertConflictResolverScripter.Script (state, ref actuallyInsertedRecords);

				/*** Update scripting section ***/
				updateScripter.Script (state, ref actuallyUpdatedRecords);
			
				/*** Delete scripting section ***/
				deleteScripter.Script (state, ref actuallyDeletedRecords);

				//committing changes to database
				OperationScripter.ScriptCommit (state, TranType.EachTableInTransaction);
			}
			
			synchOptions.GeneratedRowCounts = new RowCounts (0, actuallyInsertedRecords , actuallyDeletedRecords, actuallyUpdatedRecords, 0, 0);
			
			generateClosingOptionsScript (tablesToSync, synchForward,
				synchOptions, script, destinationServer);
			
			OperationScripter.ScriptCommit(state, TranType.EachNOperationsInTransaction);
            setObjectIndex(script, ResStrHelper.GetResString("ScriptGen_Footer"));
			OperationScripter.ScriptCommit(state, TranType.WholeScriptInTransaction);

			Settings.LogInfo(Settings.Log__ScriptGenerationCompleted);

			//updating stats
			synchOptions.GeneratedScriptSize = script.GetScriptFileSize();
			synchOptions.ScriptSizeInMemory = script.ScriptSizeInMemory;
			
		    script.CloseScriptFile();

		}
		private void setObjectIndex (ScriptKeeper script, string objectName)
        {
            int count = m_objectIndexes.Count;
            if (count > 0)
            {
                // for empty commands we should not store script index
                if (m_objectIndexes[count - 1].Value == script.StatementCount)
                    m_objectIndexes.RemoveAt(count - 1);
            }
            m_objectIndexes.Add (new KeyValuePair<string, int> (objectName, script.StatementCount));
		}
		
		private void calcRecCountToScript (OperationScripter.SynchronizationState state , ref int recPerTable)
        {

			RowsScriptType scriptRows = state.SynchOptions.ExtractionType;

			if (scriptRows == RowsScriptType.EachNRecord)
			{
				recPerTable = recPerTable / state.SynchOptions.ExtractionNumber;
			}
			else if (scriptRows == RowsScriptType.RecordsFromTop ||
					 scriptRows == RowsScriptType.PercentsFromTop)
			{
				recPerTable = Math.Min(recPerTable, (int) state.RowLimit);
			}
			else if (scriptRows == RowsScriptType.RecordsPerTable)
			{
				state.RowLimitPerTable = state.SynchOptions.ExtractionNumber;
				recPerTable = Math.Min(recPerTable, state.SynchOptions.ExtractionNumber);
			}
        }
		private void generateOpeningOptionsScript (List<TAPairObjectWithColumns> tablesToSync, bool synchForward, 
			SynchOptions synchOptions, ScriptKeeper script, TAServer destinationServer)
		{
			if (synchOptions.DisableTriggers)
			{
				setObjectIndex(script, ResStrHelper.GetResString("ScriptGen_DisableTriggers"));
				script.WriteStatements(destinationServer.SelectedDatabase.ScriptDisableDDLTriggers());
				script.WriteStatement(Environment.NewLine);

				foreach (TAPairObjectWithColumns tablePair in tablesToSync)
				{
					TAObjectWithColumns table = synchForward ? tablePair.Target : tablePair.Source;
					script.WriteStatements(table.ScriptDisableTriggers());
				}
			}

			if (synchOptions.DisableForeignKeys)
			{
				setObjectIndex(script, ResStrHelper.GetResString("ScriptGen_DisableFK"));
				foreach (TAPairObjectWithColumns tablePair in tablesToSync)
				{
					TAObjectWithColumns table = synchForward ? tablePair.Target : tablePair.Source;
					script.WriteStatements(table.ScriptDisableForeignKeys());
				}
			}

			if (synchOptions.DropCreatePrimaryKeysIndexesUniqueConstraints)
			{
				setObjectIndex(script, ResStrHelper.GetResString("ScriptGen_DisablePK"));
				foreach (TAPairObjectWithColumns tablePair in tablesToSync)
				{
					TAObjectWithColumns table = synchForward ? tablePair.Target : tablePair.Source;
					script.WriteStatements(table.ScriptDropPrimaryKeyIndexes());
				}
			}
		}

		private void generateClosingOptionsScript (List<TAPairObjectWithColumns> tablesToSync, bool synchForward, 
			SynchOptions synchOptions, ScriptKeeper script, TAServer destinationServer)
		{
			if (synchOptions.DropCreatePrimaryKeysIndexesUniqueConstraints)
			{
				setObjectIndex(script, ResStrHelper.GetResString("ScriptGen_EnablePK"));
				foreach (TAPairObjectWithColumns tablePair in tablesToSync)
				{
					TAObjectWithColumns table = synchForward ? tablePair.Target : tablePair.Source;
					script.WriteStatements(table.ScriptCreatePrimaryKeyIndexes());
				}
			}

			if (synchOptions.DisableForeignKeys)
			{
				setObjectIndex(script, ResStrHelper.GetResString("ScriptGen_EnableFK"));
				foreach (TAPairObjectWithColumns tablePair in tablesToSync)
				{
					TAObjectWithColumns table = synchForward ? tablePair.Target : tablePair.Source;
					script.WriteStatements(table.ScriptEnableForeignKeys());
				}
			}

			if (synchOptions.DisableTriggers)
			{
				setObjectIndex(script, ResStrHelper.GetResString("ScriptGen_EnableTriggers"));
				foreach (TAPairObjectWithColumns tablePair in tablesToSync)
				{
					TAObjectWithColumns table = synchForward ? tablePair.Target : tablePair.Source;
					script.WriteStatements(table.ScriptEnableTriggers());
				}
				script.WriteStatements(destinationServer.SelectedDatabase.ScriptEnableDDLTriggers());
			}
		}

		/// <summary>
		/// This method counts statements to generate for precise progress bar moving.
		/// </summary>
		/// <param name="TablesToSync">List of tables to synchronize.</param>
		/// <returns>Value of the type integer, which gives the total amount of statements.</returns>
		private long getStatementsStatistic(List<TAPairObjectWithColumns> TablesToSync, 
            bool synchForward, int[] inserts, int[] updates, int[] deletes,
			out int totalInserts, out int totalUpdates, out int totalDeletes)
		{
			Settings.ConflictRecordsInScript = false;
			totalInserts = 0;
			totalUpdates = 0;
			totalDeletes = 0;
			for (int i = 0; i < TablesToSync.Count; i++)
			{
				TADataDifference dataDiff = TablesToSync[i].DataDiff;

				DataKeeper src = synchForward ? dataDiff.Source : dataDiff.Target;
				DataKeeper tgt = synchForward ? dataDiff.Target : dataDiff.Source;
				DataKeeper srcConflict = synchForward ? dataDiff.SourceConflict : dataDiff.TargetConflict;
				DataKeeper tgtConflict = synchForward ? dataDiff.TargetConflict : dataDiff.SourceConflict;

				int rowCount = src.CheckedRowCount + srcConflict.CheckedRowCount;
				int delCount = tgt.CheckedRowCount + tgtConflict.CheckedRowCount;
				int diffCount = dataDiff.Differ.CheckedRowCount;
					
				inserts.SetValue(rowCount, i);
				deletes.SetValue(delCount, i);
				updates.SetValue(diffCount, i);
				totalInserts += rowCount;
				totalDeletes += delCount;
				totalUpdates += diffCount;
			}
			return (totalInserts + totalDeletes + totalUpdates);
		}

		/// <summary>
		/// This method deletes ssql script file.
		/// </summary>
		/// <param name="scriptFilePath">String with filname.</param>
		public void DeleteScriptFile(string scriptFilePath)
		{
			ScriptKeeper.DeleteScriptFile(scriptFilePath);
		}
		
		/// <summary>
		/// Execute a SSQL Script
		/// </summary>
		/// <param name="SyncTargetWithSource">Bool, wich shows what direction </param>
		/// <param name="Script">Where we get script to execute</param>
		/// <param name="options">SynchOptions</param>
		/// <param name="iProgress">Object, that manage progress bar</param>
		/// <param name="abortOnError">Specifies whether to stop on error.</param>
		/// <returns>Returns the error list as a multiline string in case of <paramref name="abortOnError"/> = <c>false</c></returns>
		public String ExecuteScript(bool SyncTargetWithSource, ScriptKeeper Script, SynchOptions options, bool abortOnError, ICommandProgress iProgress)
		{
			Settings.LogInfo(Settings.Log__ScriptExecution_Started);

			String retVal = String.Empty;
			if (null == Script)
				throw new ArgumentNullException("Script");
			retVal = execute(SyncTargetWithSource, Script, options, abortOnError, iProgress);
			
			Settings.LogInfo(Settings.Log__ScriptExecution_Completed);
			return retVal;
		}
		
		private String execute(bool SyncTargetWithSource, ScriptKeeper Script, SynchOptions options, 
			bool abortOnError, ICommandProgress iProgress)
		{
			iProgress.SetCaption(ResStrHelper.GetResString("Progress_cap_ScriptExecution"));
			iProgress.SetStepInterval(0, Script.StatementCount);
			TAServer server = SyncTargetWithSource ? TargetServer : SourceServer;
			
			int iTabBlock = 0;
			int iPrevTabBlock = -1;

			List<string> errorList = new List<string> ();
			bool errorOccured = false;
			server.Connection.SupportTransactions = (options.TransactionType != TranType.NoTransactions);
			IDbTransaction tran = null;
			for (int i = 0; i < Script.StatementCount; i++)
			{
				// updates value of iTabBlock - ID of a table block currently executed from the script
				changeProgressStep (Script, iProgress, ref iTabBlock, ref iPrevTabBlock, i);
				
				bool isCommentBlock;
				String cmdText = Script.GetBlock (i, out isCommentBlock);
				bool hasBeenCommitted = false;
				try
				{
					try
					{
						if (errorOccured)
						{
							if (isCommentBlock)
								errorOccured = false;

							continue;
						}

						if (isCommentBlock)
						{
							if (tran == null)
								tran = server.BeginTransaction ();
							else
							{
								hasBeenCommitted = true;
								tran.Commit ();
								tran = null;
							}
						}
						else
						{
							cmdText = removeComments (cmdText);
							cmdText = cmdText.Trim ();
							if (cmdText == string.Empty)
							{
								continue;
							}
							server.Connection.ExecuteNonQuery (cmdText, tran);
						}
					}
					catch (Exception e)
					{
						if (tran != null)
						{
							errorOccured = !hasBeenCommitted;
							hasBeenCommitted = false;
							rollback (server, tran);
							tran = null;
						}
						
						if (Settings.IsThreadAbortExceptionOnlyByType(e))
							throw;
						
						handleExecutionError (server, Script, e, abortOnError, cmdText, errorList);
						if (abortOnError)
							break;
					}
				}
				finally
				{
					iProgress.CurrentStep++;
					iProgress.CurrentIndex++;
				}
			}
			
			Script.CloseScriptFile();
			server.Connection.Disconnect();
			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();

			if (errorList.Count == 0)
				return string.Empty;

			StringBuilder errMsgBuilder = new StringBuilder();
			foreach(string msg in errorList)
				errMsgBuilder.Append(msg);
			return errMsgBuilder.ToString();
		}

		private string removeComments (string cmdText)
		{
			foreach (Match m in commentsRegex.Matches (cmdText))
			{
				if (m.Groups["match"].Success)
					return cmdText;
			}

			return string.Empty;
		}

		private void rollback (TAServer server, IDbTransaction tran)
		{
			try
			{
				tran.Rollback();
			}
			catch (Exception e)
			{
				if (!server.IsSpecificSqlException (e))
				{
					Settings.LogError (Settings.Log__RollbackError);
					Settings.LogException (e);
				}
			}
		}
		
		private void handleExecutionError (TAServer server, ScriptKeeper Script, Exception ex, bool abortOnError, string cmdText, List<string> errList)
		{
			if (server.IsSpecificSqlException (ex))
			{
				string msg = string.Format(ResStrHelper.GetResString("Exec_MySqlException"), cmdText, ex.Message);
				errList.Add (msg);
				
				Settings.LogError (Settings.Log__ExecutionError);
				Settings.LogInfo (ResStrHelper.GetResString ("Log__ExecutionError_Command") + cmdText);
				Settings.LogException (ex, true);
				return;
			}
			
			Script.CloseScriptFile();
			server.Connection.Disconnect();
			Settings.LogError (Settings.Log__ExecutionError);
			Settings.LogInfo (Settings.Log__ExecutionError_Command + cmdText);
			Settings.LogException (ex);
			
			throw new ApplicationException (string.Format (ResStrHelper.GetResString ("Progress_ThrowException_ExecutionError"), cmdText, ex.Message), ex);
		}
		
		private void changeProgressStep (ScriptKeeper Script, ICommandProgress iProgress, ref int iTabBlock, ref int iPrevTabBlock, int i)
		{
			while(iTabBlock + 1 < m_objectIndexes.Count && m_objectIndexes[iTabBlock + 1].Value <= i)
				iTabBlock++;

			if (iTabBlock != iPrevTabBlock)
			{
				iPrevTabBlock = iTabBlock;
				
				iProgress.SetDescription (m_objectIndexes[iTabBlock].Key);
				int high = iTabBlock + 1 < m_objectIndexes.Count ? m_objectIndexes[iTabBlock + 1].Value : Script.StatementCount;
				iProgress.SetIndexInterval (0, high - m_objectIndexes[iTabBlock].Value);
			}
		}
		
		/// <summary>
		/// Get columns pairs from another TAPairObjectWithColumns list
		/// </summary>
		/// <param name="iList"></param>
		public void GetTableListFromAnother(IList<TAPairObjectWithColumns> iList)
		{
			foreach (TAPairObjectWithColumns owcPair in iList)
			{
				TAPairObjectWithColumns owcPairThis = new TAPairObjectWithColumns();
				owcPairThis.CaptionSourceSchema = owcPair.CaptionSourceSchema;
				owcPairThis.CaptionSourceTable = owcPair.CaptionSourceTable;
                owcPairThis.CaptionTargetSchema = owcPair.CaptionTargetSchema;
                owcPairThis.CaptionTargetTable = owcPair.CaptionTargetTable;

				owcPairThis.CustomFilterSource = owcPair.CustomFilterSource;
				owcPairThis.CustomFilterTarget = owcPair.CustomFilterTarget;
				owcPairThis.EntityType = owcPair.EntityType;
				owcPairThis.NeedCompare = owcPair.NeedCompare;
				foreach (TAPairColumn cPair in owcPair.ColumnPairs)
				{
					TAPairColumn cPairThis = new TAPairColumn();
					cPairThis.CaptionSource = cPair.CaptionSource;
					cPairThis.CaptionTarget = cPair.CaptionTarget;
					cPairThis.IsKeyColumn = cPair.IsKeyColumn;
					cPairThis.NeedCompare = cPair.NeedCompare;
					owcPairThis.ColumnPairs.Add(cPairThis);
				}
				TableList.Add(owcPairThis);
			}
		}

		public void DeleteDataKeeperFiles(string FileCacheFolder)
        {
            DataKeeper.DeleteTemporaryFolder(FileCacheFolder);
		}
		#endregion
    }
}
