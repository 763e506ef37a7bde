namespace CMGraphView.Model
{
    /// <summary>
    /// The peak found under the mouse: its position in data units and the content of the tip that
    /// shows it.
    /// </summary>
    public class CDPeak
    {
        public double X { get; set; }
        public double Y { get; set; }
        public object TipContent { get; set; }
    }
}
