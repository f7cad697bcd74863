/*
 * Keeps DKColumn objects in insertion order alongside a name-to-position map, so a column can be
 * reached by index or by name. Remove keeps the two in step by shifting the stored position of
 * every later column.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Quest.DataCompare.PL
{
    public class DKColumns
    {
        List<DKColumn> m_columns;
        /// <summary>
        /// Maps each column name to its position in m_columns; keys are ordered by the default
        /// string comparer, not by position.
        /// </summary>
        SortedList<String, int> m_indexDic;

        public DKColumns()
        {
            m_columns = new List<DKColumn>();
            m_indexDic = new SortedList<String, int>();
        }

        public int Add(DKColumn dcColumn)
        {
            m_columns.Add(dcColumn);
            m_indexDic.Add(dcColumn.ColumnName, m_columns.Count - 1);
            return m_columns.Count - 1;
        }

        public int GetIndexByName(string name)
        {
            return m_indexDic[name];
        }

        public string GetNameByIndex(int iIndex)
        {
            return m_columns[iIndex].ColumnName;
        }

        public void Remove(string name)
        {
            int iIndex = m_indexDic[name];

            m_columns.RemoveAt(iIndex);
            m_indexDic.Remove(name);

            // Example: with a, b, c at 0, 1, 2, removing b moves c to list slot 1, so its stored
            // index drops from 2 to 1.
            for (int i = iIndex; i < m_columns.Count; i++)
                m_indexDic[m_columns[i].ColumnName] = m_indexDic[m_columns[i].ColumnName] - 1;
        }

        public DKColumn this[int iIndex]
        {
            get { return m_columns[iIndex]; }
            set { m_columns[iIndex] = value; }
        }

        public DKColumn this[string name]
        {
            get { return m_columns[m_indexDic[name]]; }
            set { m_columns[m_indexDic[name]] = value; }
        }

        public DKColumn TryGetByNamePart(string namePart)
        {
            // Keys are walked in sorted order, so the alphabetically first name containing
            // namePart wins; the test is case-sensitive, and null is returned when nothing
            // matches.
            foreach (string key in m_indexDic.Keys)
            {
                if (key.Contains(namePart))
                {
                    return m_columns[m_indexDic[key]];
                }
            }
            
            return null;
        }

        public bool Contains(string name)
        {
            return m_indexDic.ContainsKey(name);
        }

        public int Count
        {
            get { return m_columns.Count; }
        }
    }
}
