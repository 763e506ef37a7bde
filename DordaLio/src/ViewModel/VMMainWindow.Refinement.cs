using System.Linq;
using System.Windows.Input;
using DordaLio.Model;
using Prism.Commands;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The refinement: its view model, made when it is first opened (its services are registered
    /// after the main window), and fed the selection from then on.
    /// </summary>
    public partial class VMMainWindow
    {
        private ICommand refinementCommand;

        /// <summary>Opens the refinement window.</summary>
        public ICommand RefinementCommand => refinementCommand ?? (refinementCommand = new DelegateCommand(OnRefinementCommand));

        private void OnRefinementCommand()
        {
            if (Refinement == null)
            {
                Refinement = new VMRefinement { PatternIsPresentFunc = pattern => Patterns.Contains(pattern) };
                PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(SelectedPattern))
                    {
                        SelectRefinementPatterns();
                    }
                };
            }
            SelectRefinementPatterns();
            NavigationService.ShowRefinement(Refinement);
        }

        /// <summary>The refinement works on the first selected observed pattern and on the selected crystal patterns.</summary>
        private void SelectRefinementPatterns()
        {
            Refinement.CurrentObservedPattern = SelectedPatterns.OfType<CDObservedPattern>().FirstOrDefault();
            Refinement.CurrentCrystalPatterns = SelectedPatterns.OfType<CDCrystalPattern>().ToList();
        }
    }
}
