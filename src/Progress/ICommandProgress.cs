namespace Quest.DataCompare.PL.Progress
{
    /// <summary>
    /// Progress of a long command, handed in by the caller: a caption, a message and a
    /// description, an overall step scale and an index scale for the current part.
    /// </summary>
    public interface ICommandProgress
    {
        void SetCaption(string caption);
        void SetMessage(string message);
        void SetDescription(string description);
        void SetIndexInterval(int min, int max);
        void SetStepInterval(int min, int max);
        int CurrentIndex { get; set; }
        int CurrentStep { get; set; }
    }
}
