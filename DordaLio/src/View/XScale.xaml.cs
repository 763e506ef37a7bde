/*
 * Code-behind for the XScale user control, whose constructor only loads the XAML layout.
 */
using System.Windows.Controls;
using DordaLio.ViewModel;

namespace DordaLio.View
{
    /// <summary>
    /// Interaction logic for XScale.xaml
    /// </summary>
    public partial class XScale : UserControl
    {
        public XScale()
        {
            InitializeComponent();
        }
    }
}
