/*
 * Code-behind for the Color user control, whose constructor only loads the XAML layout.
 */
using System.Windows.Controls;
using DordaLio.ViewModel;

namespace DordaLio.View
{
    /// <summary>
    /// Interaction logic for Color.xaml
    /// </summary>
    public partial class Color : UserControl
    {
        public Color()
        {
            InitializeComponent();
        }
    }
}
