/*
 * Carries what the scripting methods read: key and field column mappings plus source and target
 * objects, each mapping pairing column names with FieldIndex, the row position of its value.
 */
using System.Data.Common;
using System.Collections.Generic;

namespace Quest.DataCompare.PL
{
    public class SyncDataContext
    {
        public List<SyncFieldsContainer> Keys;
        public List<SyncFieldsContainer> Fields;
        public TAObjectWithColumns TableSource;
        public TAObjectWithColumns TableTarget;

        public SyncDataContext()
        {
            Keys = null;
            Fields = null;
            TableSource = null;
            TableTarget = null;
        }
    }

    public class SyncFieldsContainer
    {
        public string SourceColumnName;
        public string TargetColumnName;
        public int FieldIndex;
    }
}
