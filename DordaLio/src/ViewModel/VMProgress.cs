using System.Windows.Input;
using Prism.Mvvm;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// What ProgressWindow shows: a message, the progress and, when the work can be cancelled,
    /// the command that cancels it. Fody raises PropertyChanged from the setters.
    /// </summary>
    public class VMProgress : BindableBase
    {
        public string Message { get; set; }

        public double Value { get; set; }

        public double Maximum { get; set; } = 100;

        /// <summary>Gets or sets whether the end of the work is unknown, so the bar only shows activity.</summary>
        public bool IsIndeterminate { get; set; }

        /// <summary>Gets or sets the command that cancels the work; null when it can't be cancelled.</summary>
        public ICommand CancelCommand { get; set; }

        /// <summary>Gets whether the work can be cancelled.</summary>
        public bool CanCancel => CancelCommand != null;
    }
}
