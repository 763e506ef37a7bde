/*
 * Code-behind for the Demo dialog. Its OK button sets DialogResult to true, which closes a window
 * shown with ShowDialog and makes that call return true.
 */
using System.Windows;
using System.Windows.Controls;

namespace DordaLio.View
{
    /// <summary>
    /// Interaction logic for Demo.xaml
    /// </summary>
    public partial class Demo : Window
    {
        public Demo()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
