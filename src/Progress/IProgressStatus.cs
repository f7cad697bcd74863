/*
 * Adds WinForms hosting to ICommandProgress: Init takes a parent control and title, Deinit pairs
 * with it, and Abort with AbortEnable expose cancellation.
 */
using System;
using System.Windows.Forms;

namespace Quest.DataCompare.PL.Progress
{
    public interface IProgressStatus : ICommandProgress
    {
        void Init(Control parentControl, string title);
        void Deinit();

        void RepaintProgress();
        event Action Abort;
        bool AbortEnable { get; set; }
    }
}
