/*
 * Holds one chosen Color and passes the title to VMMenuBase. Color is announced only when a
 * different value is assigned.
 */
using System.Windows.Media;

namespace DordaLio.ViewModel
{
    /// <summary>The colour dialog (View/Color.xaml in MenuWindow): the colour chosen.</summary>
    public class VMColor : VMMenuBase
    {
        private Color color;
        public Color Color
        {
            get => color;
            set
            {
                if (color == value) return;
                color = value;
                RaisePropertyChanged(nameof(Color));
            }
        }

        public VMColor(string title, Color color)
            : base(title)
        {
            Color = color;
        }
    }
}
