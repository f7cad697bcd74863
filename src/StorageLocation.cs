/*
 * Storage places; Undefined is zero, so it is the default value.
 */
#region

using System;

#endregion

namespace Quest.DataCompare.PL
{
    public enum StorageLocation
    {
        Undefined,
        Memory,
        HDD
    }
}
