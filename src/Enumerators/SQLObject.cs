namespace Quest.DataCompare.PL.Enumerators
{
    /// <summary>
    /// Kinds of database objects and object lists held in the node tree.
    /// </summary>
    public enum SQLObject
    {
        Unknown,
        Database,
        Databases,
        Schema,
        Schemas,
        Table,
        Tables,
        View,
        Views,
        Column,
        Columns,
        Functions,
        Procedures,
        Triggers,
        Engines,
        Charsets,
        Collations,
        Variables,
        Users
    }
}
