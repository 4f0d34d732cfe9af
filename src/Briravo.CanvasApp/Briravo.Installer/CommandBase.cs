/*
 * Base for installer steps: subclasses do their work in Execute and report a percentage and
 * message through ProgressChanged; FinishedCallback is only stored here.
 */
using System;

namespace Briravo.Installer
{
    abstract class CommandBase
    {
        public abstract void Execute();

        public event EventHandler<ProgressArgs> ProgressChanged;
        public void ReportProgress(int progress, string msg)
        {
            if (ProgressChanged != null)
                ProgressChanged(this, new ProgressArgs(progress, msg));
        }

        public Action FinishedCallback { get; set; }
    }
}
