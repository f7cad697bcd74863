using System;

namespace Quest.DataCompare.PL.Progress
{
    /// <summary>
    /// Thrown when the user cancels a running command, or refuses to retry after an IO error.
    /// </summary>
    public class ProgressCancelException : Exception
    {
    }
}
