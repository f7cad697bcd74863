namespace Quest.DataCompare.PL
{
    /// <summary>
    /// An object to load, named by the database it belongs to and its own name.
    /// </summary>
    public class DatabaseObject
    {
        public string OwnerName { get; set; }
        public string Name { get; set; }
    }
}
