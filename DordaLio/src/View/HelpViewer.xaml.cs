using System.Windows;
using DordaLio.ViewModel;

namespace DordaLio.View
{
    /// <summary>
    /// Shows a help page: the Source of its VMHelpViewer.
    /// </summary>
    public partial class HelpViewer : Window
    {
        public HelpViewer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// WebBrowser.Source is not a dependency property and can't be bound, so the page is
        /// opened here.
        /// </summary>
        private void HelpViewer_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is VMHelpViewer vm && !string.IsNullOrEmpty(vm.Source))
            {
                browser.Navigate(vm.Source);
            }
        }
    }
}
