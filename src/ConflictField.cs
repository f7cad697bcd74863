/*
 * Holds one conflict found between a source and a target column: its type and an optional message,
 * plus the column name, type name and value on each side, all kept as plain get/set properties
 * with no checks.
 */
using System;

using Quest.DataCompare.PL.Enumerators;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// Marks every field for formatter-based serialization, so any field type added must be
    /// serializable too.
    /// </summary>
    [Serializable]
	public class ConflictField
	{
        ConflictTypes m_Type;
        string m_Message;
        string m_TargetColumn;
        string m_TargetType;
        string m_SourceColumn;
        string m_SourceType;
        string m_SourceValue;
		string m_TargetValue;

        /// <summary>
        /// Only the type is set; Message and every column field stay null until assigned.
        /// </summary>
        public ConflictField(ConflictTypes type)
        {
            m_Type = type;
        }

        public ConflictField(ConflictTypes type, string message)
        {
            m_Type = type;
            m_Message = message;
        }

        public ConflictTypes Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public string Message
        {
            get { return m_Message; }
            set { m_Message = value; }
        }

        public string TargetColumn {
            get { return m_TargetColumn; }
            set { m_TargetColumn = value; }
        }

        public string SourceColumn{
            get { return m_SourceColumn; }
            set { m_SourceColumn = value; }
        }

        public string SourceType{
            get { return m_SourceType; }
            set { m_SourceType = value; }
        }

        public string TargetType{
            get { return m_TargetType; }
            set { m_TargetType = value; }
        }
  
       public string SourceValue  {
            get { return m_SourceValue; }
            set { m_SourceValue = value; }
        }

        public string TargetValue {
            get { return m_TargetValue; }
            set { m_TargetValue = value; }
        }
	}
}
