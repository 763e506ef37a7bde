using System.Windows;

namespace DordaLio.View
{
    /// <summary>
    /// Interaction logic for Gallery.xaml
    /// </summary>
    public partial class Gallery : Window
    {
        public Gallery()
        {
            InitializeComponent();
        }
    }
}
