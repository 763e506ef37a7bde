using System.Windows;

namespace DordaLio.Services
{
    /// <summary>
    /// Shows messages in message boxes, with the icon that matches their kind.
    /// </summary>
    public class DisplayMessage : IDisplayMessage
    {
        /// <summary>Asks a Yes/No question; true for Yes.</summary>
        public bool Ask(string title, string msg)
        {
            return MessageBox.Show(msg, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public void ShowAlert(string title, string msg)
        {
            MessageBox.Show(msg, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowWarning(string title, string msg)
        {
            MessageBox.Show(msg, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public void ShowInformation(string title, string msg)
        {
            MessageBox.Show(msg, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
