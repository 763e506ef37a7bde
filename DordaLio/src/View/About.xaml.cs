/*
 * Code-behind for the About window; it only loads its XAML.
 */
using System.Windows;

namespace DordaLio.View
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
        }
    }
}
