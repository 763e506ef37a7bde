using Prism.Mvvm;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// Base of the view models that MenuWindow, the generic OK/Cancel dialog, hosts: the dialog's
    /// title, the text of its OK button and whether it offers help. MenuWindow shows the derived
    /// view model through the DataTemplate it holds for that type.
    /// </summary>
    public abstract class VMMenuBase : BindableBase
    {
        private string okText = "OK";
        private bool showHelp;

        protected VMMenuBase(string title)
        {
            Title = title;
        }

        /// <summary>Gets the dialog's title.</summary>
        public string Title { get; }

        /// <summary>Gets or sets the text of the OK button, "OK" unless a dialog sets another.</summary>
        public string OkText
        {
            get => okText;
            set
            {
                if (okText == value) return;
                okText = value;
                RaisePropertyChanged(nameof(OkText));
            }
        }

        /// <summary>Gets or sets whether the dialog has a help page.</summary>
        public bool ShowHelp
        {
            get => showHelp;
            set
            {
                if (showHelp == value) return;
                showHelp = value;
                RaisePropertyChanged(nameof(ShowHelp));
            }
        }
    }
}
