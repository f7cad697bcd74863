namespace Quest.DataCompare.PL.Enumerators
{
    /// <summary>
    /// Kind of server a provider talks to.
    /// </summary>
    public enum ServerType
    {
        SqlServer,
        Excel,
        CloudDatabase
    }
}
