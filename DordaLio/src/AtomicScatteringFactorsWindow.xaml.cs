/*
 * Code-behind for a window whose data grid starts with its first row selected once the window has
 * loaded.
 */
using System.Windows;
using DordaLio.ViewModel;
using CymeTec;

namespace DordaLio
{
    /// <summary>
    /// Interaction logic for AtomicScatteringFactorsWindow.xaml
    /// </summary>
    public partial class AtomicScatteringFactorsWindow : Window
    {
        public AtomicScatteringFactorsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loaded runs after the window's content is built, so the grid's rows exist when the
        /// selection is set.
        /// </summary>
        private void AtomicScatteringFactorsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Force selection of the first row on the table
            DataGrid.SelectedIndex = 0;
        }
    }
}
