namespace Quest.DataCompare.PL.DataCompareOptions
{
    /// <summary>
    /// What a data compare treats as equal or leaves out.
    /// </summary>
    public class ComparisionOptions
    {
        public bool IgnoreWhitespace { get; set; }
        public bool IgnoreCase { get; set; }
        public bool IgnoreTimestamp { get; set; }
        public bool IgnoreGUID { get; set; }
        public bool IgnoreIdentityFields { get; set; }
        public bool IgnoreBlobs { get; set; }
    }
}
