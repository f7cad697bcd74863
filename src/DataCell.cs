/*
 * Pairs a cell value with a CellState comparison status. The one-argument constructor leaves
 * Status at the enum's default value, and ToString returns null, not an empty string, for a null
 * value.
 */
using System;
using Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.PL
{
    [Serializable()]

    public class DataCell
    {
        public DataCell(Object obj)
        {
            m_Value = obj;
        }

        public DataCell(Object obj, CellState Stat)
        {
            m_Value = obj;
            m_bStat = Stat;
        }

        public Object Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        public CellState Status
        {
            get { return m_bStat; }
            set { m_bStat = value; }
        }

        public override string ToString()
        {
            if (m_Value != null)
                return m_Value.ToString();
            else
                return null;
        }

        private Object m_Value;
        private CellState m_bStat;
    }
}
