using System.ComponentModel;

namespace DordaLio.Services
{
    /// <summary>
    /// Progress and cancellation for the work of a BackgroundWorker, made inside its DoWork
    /// handler. Progress goes through the worker's ProgressChanged event, messages to the
    /// progress bar.
    /// </summary>
    public class ProgressManager : IProgressManager
    {
        private readonly BackgroundWorker worker;
        private readonly DoWorkEventArgs args;
        private readonly IProgressBarService bar;
        private bool cancelled;

        public ProgressManager(BackgroundWorker worker, DoWorkEventArgs args, IProgressBarService bar)
        {
            this.worker = worker;
            this.args = args;
            this.bar = bar;
        }

        public void Cancel()
        {
            cancelled = true;
            if (worker.WorkerSupportsCancellation)
            {
                worker.CancelAsync();
            }
        }

        /// <summary>
        /// Whether the work has been cancelled. If so the worker's run is marked as cancelled, so
        /// RunWorkerCompleted sees Cancelled.
        /// </summary>
        public bool IsCancel()
        {
            if (cancelled || worker.CancellationPending)
            {
                args.Cancel = true;
                return true;
            }
            return false;
        }

        public void SetProgress(int progress)
        {
            if (worker.WorkerReportsProgress)
            {
                worker.ReportProgress(progress);
            }
            else
            {
                bar.SetProgress(progress);
            }
        }

        public void ShowMessage(string message)
        {
            bar.Show(message);
        }

        public void SetResult(object result)
        {
            args.Result = result;
        }
    }
}
