using CymeTec;

namespace CMGraphView
{
    /// <summary>
    /// A peak label as it is drawn: the screen point it marks, its text and its style. The render
    /// context places it by Alignment: above the point (Float), or at the top or bottom of the
    /// frame (Top, Bottom), with a leader line down to the point.
    /// </summary>
    public class CMScreenLabel
    {
        public CMScreenPoint Point { get; set; }
        public string Text { get; set; }
        public CMColor Color { get; set; }
        public LabelAlignment Alignment { get; set; }
        /// <summary>
        /// Text that runs upwards, turned by 90 degrees.
        /// </summary>
        public bool Rotate { get; set; }
        public bool ShowArrowHead { get; set; }
        public bool ShowOutline { get; set; }
        public bool ShowFrame { get; set; }
        public bool ShowShadow { get; set; }
        /// <summary>
        /// The box the text takes, as LabelSize worked it out; null until then.
        /// </summary>
        public CMRect? Bounds { get; set; }
        /// <summary>
        /// False for a label hidden because it overlaps another.
        /// </summary>
        public bool Visible { get; set; } = true;
    }
}
