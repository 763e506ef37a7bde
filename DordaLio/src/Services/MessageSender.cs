using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DordaLio.Services
{
    /// <summary>
    /// Shows a short message in a small borderless window over the owner, without blocking it,
    /// until Hide. A new Show replaces the text. Both may be called from any thread.
    /// </summary>
    public class MessageSender : IMessageSender
    {
        private readonly Window owner;
        private Window window;
        private TextBlock text;

        public MessageSender(Window owner)
        {
            this.owner = owner;
        }

        public void Show(string msg)
        {
            Run(() =>
            {
                if (window == null)
                {
                    text = new TextBlock { Margin = new Thickness(16, 10, 16, 10) };
                    window = new Window
                    {
                        WindowStyle = WindowStyle.None,
                        ResizeMode = ResizeMode.NoResize,
                        SizeToContent = SizeToContent.WidthAndHeight,
                        ShowInTaskbar = false,
                        ShowActivated = false,
                        Content = new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Child = text }
                    };
                    // An owner can only be set once it has been shown.
                    if (owner != null && owner.IsVisible)
                    {
                        window.Owner = owner;
                        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                    else
                    {
                        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    }
                }
                text.Text = msg;
                window.Show();
            });
        }

        public void Hide()
        {
            Run(() =>
            {
                window?.Close();
                window = null;
            });
        }

        /// <summary>
        /// Queues the action on the UI thread, so a worker thread is never blocked by the window.
        /// </summary>
        private void Run(Action action)
        {
            (owner?.Dispatcher ?? Application.Current.Dispatcher).BeginInvoke(action);
        }
    }
}
