// Stand-in for the SQL Server provider's database node: reads the tables, views, columns, primary
// keys and unique indexes of a SQLite file (sqlite_master and the table_info / index_list
// pragmas) instead of SQL Server's catalog.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.Progress;

namespace Quest.DataCompare.Stubs
{
    /// <summary>
    /// The "main" database of a SQLite file.
    /// </summary>
    public class TASqliteDatabase : TADatabase
    {
        private const string ObjectsQuery =
            "SELECT name, type FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%'";
        private const string ColumnsQuery =
            "SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(@object)";
        /// <summary>
        /// Columns that a unique index of their own covers.
        /// </summary>
        private const string UniqueQuery =
            "SELECT ii.name FROM pragma_index_list(@object) il JOIN pragma_index_info(il.name) ii " +
            "WHERE il.\"unique\" = 1 AND (SELECT COUNT(*) FROM pragma_index_info(il.name)) = 1";

        /// <summary>
        /// Reads the objects (only the listed ones when the list is not empty) and their columns.
        /// </summary>
        protected override DataSet FillDBDataSet(ICommandProgress plProgress, List<DatabaseObject> ObjectList)
        {
            CNSConnection connection = Connection;
            SortedList parameters = new SortedList();
            string objectsQuery = ObjectsQuery;
            if (ObjectList != null && ObjectList.Count > 0)
            {
                List<string> names = new List<string>();
                for (int i = 0; i < ObjectList.Count; i++)
                {
                    names.Add("@name" + i);
                    parameters.Add("@name" + i, ObjectList[i].Name);
                }
                objectsQuery += " AND name IN (" + string.Join(", ", names) + ")";
            }

            DataSet ds = new DataSet();
            DataTable objects = connection.ExecuteQuery(objectsQuery, parameters);
            objects.TableName = "objects";
            ds.Tables.Add(objects);
            DataTable columns = null;
            foreach (DataRow obj in objects.Rows)
            {
                SortedList objectParameter = new SortedList();
                objectParameter.Add("@object", obj["name"]);
                DataTable objectColumns = connection.ExecuteQuery(ColumnsQuery, objectParameter);
                objectColumns.Columns.Add(s_sParentColName, typeof(object));
                objectColumns.Columns.Add("unique", typeof(object));
                List<string> unique = new List<string>();
                foreach (DataRow row in connection.ExecuteQuery(UniqueQuery, objectParameter).Rows)
                    unique.Add((string)row["name"]);
                foreach (DataRow row in objectColumns.Rows)
                {
                    row[s_sParentColName] = obj["name"];
                    row["unique"] = unique.Contains((string)row["name"]);
                }
                if (columns == null)
                    columns = objectColumns;
                else
                    columns.Merge(objectColumns);
            }
            if (columns != null)
            {
                columns.TableName = "columns";
                ds.Tables.Add(columns);
            }
            return ds;
        }

        /// <summary>
        /// Builds the table, view and column nodes from what FillDBDataSet read.
        /// </summary>
        protected override void FillDBModel(DataSet dsDatabase, ICommandProgress plProgress)
        {
            ReadTime = DateTime.Now;
            foreach (DataRow obj in dsDatabase.Tables["objects"].Rows)
            {
                bool isView = (string)obj["type"] == "view";
                TASqliteObject node = new TASqliteObject(isView ? SQLObject.View : SQLObject.Table);
                InitNode(node, (string)obj["name"]);
                node.Parent = this;
                (isView ? Views : Tables).Add(node);

                foreach (DataRow row in dsDatabase.Tables["columns"].Rows)
                {
                    if ((string)row[s_sParentColName] != node.Name)
                        continue;
                    TASqliteColumn column = new TASqliteColumn((string)row["type"]);
                    InitNode(column, (string)row["name"]);
                    column.Parent = node;
                    column.IsInPrimaryKey = Convert.ToInt64(row["pk"]) > 0;
                    column.Unique = (bool)row["unique"];
                    column.IsNullable = Convert.ToInt64(row["notnull"]) == 0 && !column.IsInPrimaryKey;
                    column.DataDefault = row["dflt_value"] as string;
                    node.Columns.Add(column);
                }
            }
        }
    }
}
