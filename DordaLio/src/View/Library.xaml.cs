using System.Windows;
using System.Windows.Input;
using DordaLio.ViewModel;

namespace DordaLio.View
{
    /// <summary>
    /// Interaction logic for Library.xaml: a tree's selection can't be bound, so it is handed to
    /// the view model here; a double click opens the structure.
    /// </summary>
    public partial class Library : Window
    {
        public Library()
        {
            InitializeComponent();
        }

        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ((VMLibrary)DataContext).SelectedElement = e.NewValue as VMLibraryElement;
        }

        private void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ICommand open = ((VMLibrary)DataContext).OpenCommand;
            if (open.CanExecute(null))
            {
                open.Execute(null);
            }
        }
    }
}
