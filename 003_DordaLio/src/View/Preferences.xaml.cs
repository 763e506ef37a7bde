using System.Windows;
using System.Windows.Controls;
using DordaLio.ViewModel;

namespace DordaLio.View
{
    /// <summary>
    /// Interaction logic for Preferences.xaml
    /// </summary>
    public partial class Preferences : Window
    {
        ///<summary>
        /// The javascript  WinCD/Resources/about.html isn't parsed as html. Avoid the user to select the text or images.
        ///</summary>
        private int OldSelectedIndex;
        public Preferences()
        {
            InitializeComponent();
        }

        private void tab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tab.SelectedIndex == 7)//Is about item, the html content is animated by JavaScript, the user shouldn't modify it
            {
                tab.SelectedIndex = OldSelectedIndex;
            }
            else
            {
                OldSelectedIndex = tab.SelectedIndex;
            }
        }
    }
}
