using System.Windows;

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
    }
}
