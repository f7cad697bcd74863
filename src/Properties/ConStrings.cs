using Quest.DataCompare.PL.Helpers;

namespace Quest.DataCompare.PL.Properties
{
    /// <summary>
    /// Connection strings kept in the library's resource file.
    /// </summary>
    internal static class ConStrings
    {
        /// <summary>
        /// OLE DB connection string that reads a tnsnames file; {0} is the file.
        /// </summary>
        internal static string OLEDB_OraTNS
        {
            get { return ResStrHelper.GetResString("OLEDB_OraTNS"); }
        }
    }
}
