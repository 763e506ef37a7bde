using System.ComponentModel;
using System.Windows;
using CMGraphView.Model;

namespace CMGraphView.ViewModel
{
    /// <summary>
    /// The ruler's measurement for a panel to bind to: whether the ruler is shown, its two ends and
    /// their x and y differences, in the units of the x axis. Follows the model's changes.
    /// </summary>
    public class VMMeasure : INotifyPropertyChanged
    {
        private readonly CMIGraphModel model;

        public VMMeasure(CMIGraphModel model)
        {
            this.model = model;
            if (model is INotifyPropertyChanged notifying)
            {
                notifying.PropertyChanged += Model_PropertyChanged;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Visible => model.ShowRuler;
        public Point Start => model.MinRulerPos;
        public Point End => model.MaxRulerPos;
        public double DeltaX => End.X - Start.X;
        public double DeltaY => End.Y - Start.Y;
        public string Units => model.XAxisFormat.Units;

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CMIGraphModel.ShowRuler) || e.PropertyName == nameof(CMIGraphModel.MinRulerPos) ||
                e.PropertyName == nameof(CMIGraphModel.MaxRulerPos))
            {
                // An empty name tells the bindings that every property may have changed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
            }
        }
    }
}
