using CymeTec;

namespace CMGraphView.Model
{
    /// <summary>
    /// A label to show on a serie: the data point it marks, the intensity of that peak and its text.
    /// </summary>
    public class CDLabel
    {
        public DataPoint Point { get; set; }
        public double Intensity { get; set; }
        public string Text { get; set; }
    }
}
