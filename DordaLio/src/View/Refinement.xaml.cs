using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DordaLio.ViewModel;
using DordaLio.ViewModel.Refinement;

namespace DordaLio.View
{
    /// <summary>
    /// The refinement of the selected observed pattern against the selected crystal patterns:
    /// the fitting range and profile, the refinement commands, the parameters to include, and the
    /// results with their export.
    /// </summary>
    public partial class Refinement : Window
    {
        public Refinement()
        {
            InitializeComponent();
        }

        /// <summary>The parameter whose context menu opens is the one its options apply to.</summary>
        private void Parameter_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            ((VMRefinement)DataContext).EditParameterCommand.Execute(((FrameworkElement)sender).DataContext);
        }

        /// <summary>The parameter clicked becomes the selection, or with Ctrl joins it.</summary>
        private void Parameters_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var refinement = (VMRefinement)DataContext;
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                refinement.SelectedParameters.Clear();
            }
            if (e.NewValue is CDRefinementParameter parameter && !refinement.SelectedParameters.Contains(parameter))
            {
                refinement.SelectedParameters.Add(parameter);
            }
        }

        private void WriteResultsToLog_Click(object sender, RoutedEventArgs e)
        {
            ((VMRefinement)DataContext).OnWriteResultsToLogCommand();
        }
    }
}
