/*
 * Code-behind for the progress window, whose constructor only loads its XAML.
 */
using System.Windows;

namespace DordaLio
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();
        }
    }
}
