/*
 * Keeps a numeric factor for a menu titled "Scale X Values" and raises a change notification when
 * the factor takes a new value.
 */
namespace DordaLio.ViewModel
{
    public class VMXScale : VMMenuBase
    {
        private double factor;
        public double Factor
        {
            get => factor;
            set
            {
                // An equal value returns early, so no notification is raised when nothing changed.
                if (factor == value) return;
                factor = value;
                RaisePropertyChanged(WinCD.PropertyNames.Factor);
            }
        }

        public VMXScale()
            : base(@"Scale X Values")
        {
        }
    }
}
