using Prism.Mvvm;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// A panel of the inspector: its title and icon, whether it is shown and whether it is
    /// expanded. The window state keeps one of each; the peak positions and phase ID panels derive
    /// from it.
    /// </summary>
    public class VMCrystalDiffractInspector : BindableBase
    {
        public VMCrystalDiffractInspector(string title)
        {
            Title = title;
            Visible = true;
        }

        public string Title { get; private set; }

        /// <summary>Gets or sets the key of the panel's icon among the application's images.</summary>
        public string ImagePath { get; set; }

        public bool IsExpanded { get; set; }

        public bool Visible { get; set; }
    }
}
