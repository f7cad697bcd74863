namespace Quest.DataCompare.PL.Enumerators
{
    /// <summary>
    /// Server-neutral column type. The order is fixed: TAPLRoot's compare matrix is indexed by
    /// the numeric value.
    /// </summary>
    public enum CommonDatatype
    {
        Unsupported,
        String,
        Integer,
        Decimal,
        Bool,
        BLOB,
        DateTime,
        GUID,
        Timestamp,
        XML,
        TimeSpan,
        Date,
        Float,
        DateTimeWithZone
    }
}
