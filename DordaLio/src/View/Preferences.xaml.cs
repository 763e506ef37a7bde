/*
 * Code-behind for the preferences window. It keeps the tab at index 7 from staying selected by
 * reverting to the last other tab, and moves focus to the Close button when it is clicked.
 */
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

        /// <summary>
        /// Setting SelectedIndex back raises this handler again with the old index, which takes the
        /// else branch and stores the same value. OldSelectedIndex starts at 0, so an immediate
        /// jump to index 7 returns to the first tab.
        /// </summary>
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

        /// <summary>
        /// Enter and Esc press the Close button without moving the focus; taking the focus here
        /// makes the text box being edited write its value to the preferences before they are saved.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            ((UIElement)sender).Focus();
        }
    }
}
