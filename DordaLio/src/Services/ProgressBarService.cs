using System;
using System.Windows;
using System.Windows.Input;
using DordaLio.ViewModel;

namespace DordaLio.Services
{
    /// <summary>
    /// Shows the progress of long work in ProgressWindow, one at a time. Callers may be on worker
    /// threads, so every member runs on the UI thread: ShowSync waits until the window is shown,
    /// the others are queued in call order.
    /// </summary>
    public class ProgressBarService : IProgressBarService
    {
        private readonly VMProgress progress = new VMProgress();
        private ProgressWindow window;

        /// <summary>Opens the window, or reuses the open one, with a bar from 0 to maximum (no known end if null).</summary>
        public void Show(string msg, ICommand cancelCommand, double? maximum)
        {
            Post(() => Open(msg, cancelCommand, maximum));
        }

        /// <summary>Changes the message of the open window, or opens one with no known end and no Cancel.</summary>
        public void Show(string msg)
        {
            Post(() =>
            {
                if (window == null)
                {
                    Open(msg, null, null);
                }
                else
                {
                    progress.Message = msg;
                }
            });
        }

        public void ShowSync(string msg, ICommand cancelCommand)
        {
            Application.Current.Dispatcher.Invoke(() => Open(msg, cancelCommand, null));
        }

        /// <summary>Sets the bar's value, in the units of the maximum given to Show (percent for 100).</summary>
        public void SetProgress(double percentage)
        {
            Post(() => progress.Value = percentage);
        }

        /// <summary>Moves the bar one step on; a maximum given here becomes the bar's end.</summary>
        public void IncrementProgress(double? maximum = null)
        {
            Post(() =>
            {
                if (maximum.HasValue)
                {
                    progress.Maximum = maximum.Value;
                    progress.IsIndeterminate = false;
                }
                progress.Value += 1;
            });
        }

        public void Reset()
        {
            Post(() => progress.Value = 0);
        }

        public void Hide()
        {
            Post(() =>
            {
                window?.Close();
                window = null;
            });
        }

        private static void Post(Action action)
        {
            Application.Current.Dispatcher.BeginInvoke(action);
        }

        private void Open(string msg, ICommand cancelCommand, double? maximum)
        {
            progress.Message = msg;
            progress.CancelCommand = cancelCommand;
            progress.Maximum = maximum ?? 100;
            progress.IsIndeterminate = !maximum.HasValue;
            progress.Value = 0;

            if (window == null)
            {
                var opened = new ProgressWindow { DataContext = progress };
                Window main = Application.Current.MainWindow;
                if (main != null && main.IsVisible)
                {
                    opened.Owner = main;
                }
                // A window the user closes is forgotten, so the next Show opens a new one.
                opened.Closed += (s, e) => { if (window == opened) window = null; };
                window = opened;
                opened.Show();
            }
        }
    }
}
