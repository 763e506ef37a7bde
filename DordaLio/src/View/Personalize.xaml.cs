using System.Windows;
using DordaLio.ViewModel;

namespace DordaLio.View
{
    /// <summary>
    /// The licence entry window for a VMPersonalize. It closes with true once a licence is
    /// saved, and stays open showing the reason when the code is refused.
    /// </summary>
    public partial class Personalize : Window
    {
        public Personalize()
        {
            InitializeComponent();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Enter presses the default button without moving the focus; taking the focus here
            // makes the text box being edited write its value to the view model first.
            ((UIElement)sender).Focus();
            if (((VMPersonalize)DataContext).Save())
            {
                DialogResult = true;
            }
        }
    }
}
