using System.Collections;
using System.Collections.Generic;
using Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// Child list of a node. Items stay in the order added when keepOrder is set (columns);
    /// otherwise they are kept sorted by name (tables, views, ...).
    /// </summary>
    public class DictionaryList : IEnumerable<CNSNode>
    {
        private readonly List<CNSNode> m_items = new List<CNSNode>();
        private readonly bool m_keepOrder;

        public DictionaryList(SQLObject itemType)
            : this(itemType, false)
        {
        }

        public DictionaryList(SQLObject itemType, bool keepOrder)
        {
            m_keepOrder = keepOrder;
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        /// <summary>
        /// The item with exactly this name, or null.
        /// </summary>
        public CNSNode this[string name]
        {
            get
            {
                foreach (CNSNode node in m_items)
                {
                    if (node.Name == name)
                        return node;
                }
                return null;
            }
        }

        public void Add(CNSNode node)
        {
            int index = m_items.Count;
            if (!m_keepOrder)
            {
                // After the last item whose name is not greater, so equal names keep their order.
                while (index > 0 && string.CompareOrdinal(m_items[index - 1].Name, node.Name) > 0)
                    index--;
            }
            m_items.Insert(index, node);
        }

        public IEnumerator<CNSNode> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
