namespace Quest.DataCompare.PL
{
    /// <summary>
    /// Asks the user whether to try a failed file operation again; true means try again.
    /// </summary>
    public delegate bool ConfirmRetryHandler(string message);
}
