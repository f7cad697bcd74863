/*
 * Defines a tree node for database objects and an abstract column node built on it. Each node
 * keeps a name and a parent link. Connection, server version and enclosing schema are found by
 * walking up through Parent until some node answers. Reference lists are created only when first
 * read. Children are set up through InitNode, which copies in the server that Quote relies on.
 */
namespace Quest.DataCompare.PL
{
	/// <summary>
	/// TA database object node. 
	/// </summary>
	public class CNSNode
	{
		/// <summary>
		/// Full Name
		/// </summary>
		public virtual string FullName
		{ 
			// Defaults to the plain name. Equals and GetHashCode read this virtual property, so
			// overriding it changes node identity.
			get {return m_sName;} 
		}
		/// <summary>
		/// Name. 
		/// </summary>
		public string Name
		{
			get {return m_sName;}
			set {m_sName = value;}
		}
		/// <summary>
		/// Parent.
		/// </summary>
		public virtual CNSNode Parent
		{ 
			get {return m_Parent;}
			set {m_Parent = value;} 
		}

		CNSNode m_Parent;
		string m_sName	= string.Empty;

		/// <summary>
		/// Type of object.
		/// </summary>
		public virtual Quest.DataCompare.PL.Enumerators.SQLObject ItemType
		{
			// Base nodes report Unknown. ParentSchema stops at the first node whose override
			// reports Schema.
			get {return Quest.DataCompare.PL.Enumerators.SQLObject.Unknown;}
		}

		public virtual void OnCreated()
		{
		}

		public CNSNode()
		{
		}

		public virtual DictionaryList References
		{
			get 
			{ 
				// The list is built on first access, so nodes never asked for references carry
				// none; later reads return the same instance.
				if (m_itreecollReferences == null)
				{
					m_itreecollReferences = new DictionaryList(Quest.DataCompare.PL.Enumerators.SQLObject.Unknown);
				}
				return m_itreecollReferences;
			}
		}

		public virtual DictionaryList ReferencedBy
		{
			get
			{
				if (m_itreecollReferencedBy == null)
				{
					m_itreecollReferencedBy = new DictionaryList(Quest.DataCompare.PL.Enumerators.SQLObject.Unknown);
				}
				return m_itreecollReferencedBy;
			}
		}

		private DictionaryList m_itreecollReferences = null;
		private DictionaryList m_itreecollReferencedBy = null;

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Hashes what Equals compares, so equal nodes land in the same hash bucket.
		/// </summary>
		public override int GetHashCode()
		{
			// A null FullName hashes as the empty string, so this call never dereferences null.
			// Parent is left out of the hash; that still keeps equal nodes in equal buckets.
			return ItemType.GetHashCode() ^ (FullName ?? string.Empty).GetHashCode();
		}

		public override bool Equals(object obj)
		{
			// Two nodes match only when type, full name and the same parent object agree. Parent
			// is compared by reference, since CNSNode defines no == operator.
			return obj is CNSNode 
				&& ItemType == (obj as CNSNode).ItemType
				&& FullName == (obj as CNSNode).FullName
				&& Parent == (obj as CNSNode).Parent;
		}

		/// <summary>
		/// Connection attributes for Database.
		/// DataSource, Initial Catalog, User ID etc.
		/// </summary>
		public virtual CNSConnection Connection
		{
			get 
			{ 
				// Asks each ancestor in turn; a root without an override yields null.
				if (Parent != null)
					return Parent.Connection;
				else
					return null;
			}
			// The assigned value is ignored here; only an overriding subclass can store a
			// connection.
			set {}
		}

		public virtual CNSVersion ServerVersion
		{
			get 
			{ 
				if (Parent != null)
					return Parent.ServerVersion;
				else
					return null;
			}
			set {}
		}

		public CNSNode ParentSchema
		{
			get 
			{
				// Example: for a column under a table under a schema, this returns the schema node
				// after two steps up. With no schema ancestor, the walk reaches the root and
				// yields null.
				if (ItemType == Quest.DataCompare.PL.Enumerators.SQLObject.Schema)
				{
					return this;
				}
				else if (Parent != null)
				{
					return Parent.ParentSchema;
				}
				else
					return null;
			}
		}

		public virtual string NameQuoted
		{
			get 
			{
				return Quote(Name);
			}
		}

		public string Quote(string name)
		{
			// Quoting rules come from the server node that InitNode shared with this node.
			return m_server.Quote (name);
		}

		protected TAServer m_server = null;

		/// <summary>
		/// Prepares a newly made child in a fixed order: it gets this node's server, then its name,
		/// and OnCreated runs last so overrides see both already set.
		/// </summary>
		protected void InitNode (CNSNode node, string name)
		{
			node.m_server = m_server;
			node.Name = name;
			node.OnCreated ();
		}
	}

	/// <summary>
	/// TAColumn.
	/// </summary>
	public abstract class TAColumn : CNSNode
	{
		/// <summary>
		/// TAColumn.
		/// </summary>
		protected TAColumn()
		{
		}

		/// <summary>
		/// Length.
		/// </summary>
		public abstract int Length
		{
			get;
			set;
		}

		/// <summary>
		/// Type name.
		/// </summary>
		public abstract string NativeTypeName
		{
			get;
		}

		/// <summary>
		/// True if type is supported.
		/// </summary>
		public abstract bool IsTypeSupported { get;}

		/// <summary>
		/// Gets type of TAColumn.
		/// </summary>
		public abstract Quest.DataCompare.PL.Enumerators.CommonDatatype GetCompatibleType();

		public abstract bool CanUseAsKeyColumn();

		public abstract bool IsTypeBlob();

		public abstract bool IsTypeTimestamp();

		public abstract bool IsTypeGUID();

		public abstract bool IsActualForIgnoreCase();

		public abstract bool IsActualForIgnoreWhitespace();

		public abstract bool IsActualForIgnoreIdentity();

		public abstract string GetStringForSelect(string uniqueName);

		public abstract string GetStringForOrderBy(string uniqueName, Quest.DataCompare.PL.Enumerators.CommonDatatype targetColumnDataType);

		public virtual string NameQuotedForSelect
		{
			get 
			{
				// By default, select lists use the same quoted name as everywhere else; column
				// types with special select syntax override this.
				return NameQuoted;
			}
		}

		public bool IsInPrimaryKey
		{
			get 
			{
				return m_bIsInPrimaryKey;
			}
			set 
			{
				m_bIsInPrimaryKey = value;
			}
		}

		public bool IsInForeignKey
		{
			get
			{
				return m_bIsInForeignKey;
			}
			set
			{
				m_bIsInForeignKey = value;
			}
		}

		public bool HasIndex
		{
			get
			{
				return m_bHasIndex;
			}
			set
			{
				m_bHasIndex = value;
			}
		}

		public bool Unique
		{
			get
			{
				return m_bUnique;
			}
			set
			{
				m_bUnique = value;
			}
		}

		public bool IsNullable
		{
			get
			{
				return m_bIsNullable;
			}
			set
			{
				m_bIsNullable = value;
			}
		}

		public string DataDefault
		{
			get
			{
				return m_sDataDefault;
			}
			set
			{
				m_sDataDefault = value;
			}
		}

		public override Quest.DataCompare.PL.Enumerators.SQLObject ItemType
		{
			get{return Quest.DataCompare.PL.Enumerators.SQLObject.Column;}
		}

		private bool m_bIsInPrimaryKey = false;
		private bool m_bIsInForeignKey = false;
		private bool m_bHasIndex = false;
		private bool m_bUnique = false;
		/// <summary>
		/// Columns start out nullable, while the key, index and unique flags start false.
		/// </summary>
		private bool m_bIsNullable = true;
		private string m_sDataDefault = null;
	}
}
