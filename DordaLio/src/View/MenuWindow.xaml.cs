using System.Windows;

namespace DordaLio.View
{
    /// <summary>
    /// The generic OK/Cancel dialog. Its DataContext is a VMMenuBase, shown through the
    /// DataTemplate the window holds for its type; ShowDialog returns true for OK.
    /// </summary>
    public partial class MenuWindow : Window
    {
        public MenuWindow()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Enter presses the default button without moving the focus; taking the focus here
            // makes the text box being edited write its value to the view model first.
            ((UIElement)sender).Focus();
            DialogResult = true;
        }
    }
}
