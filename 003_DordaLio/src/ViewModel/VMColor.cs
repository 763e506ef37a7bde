using System.Windows.Media;

namespace DordaLio.ViewModel
{
    /// <summary>A colour to choose, shown in MenuWindow through the Color view.</summary>
    public class VMColor : VMMenuBase
    {
        public VMColor(string title, Color color)
            : base(title)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }
}
