using CymeTec;

namespace CMGraphView.Wpf
{
    /// <summary>
    /// How a line is stroked: colour, thickness, dash pattern and corner style.
    /// </summary>
    public class CMPen
    {
        public CMColor Color { get; private set; }
        public double Thickness { get; private set; }
        public double[] DashArray { get; private set; }
        public LineJoin LineJoin { get; private set; }

        public static CMPen Create(CMColor color, double thickness, LineStyle lineStyle, LineJoin lineJoin)
        {
            return new CMPen
            {
                Color = color,
                Thickness = thickness,
                DashArray = LineStyleHelper.GetDashArray(lineStyle),
                LineJoin = lineJoin
            };
        }
    }
}
