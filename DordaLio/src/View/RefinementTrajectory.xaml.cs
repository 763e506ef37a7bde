using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using DordaLio.ViewModel.Refinement;

namespace DordaLio.View
{
    /// <summary>
    /// The refinement trajectory: the χ² of each least-squares iteration as a line, and the
    /// goodness of fit and residuals of each cycle. The line is drawn again whenever the values
    /// change, which happens on the worker thread of the cycles.
    /// </summary>
    public partial class RefinementTrajectory : Window
    {
        /// <summary>Shows a residual, a fraction, as a percentage.</summary>
        public static readonly IValueConverter Percent = new PercentConverter();

        public RefinementTrajectory()
        {
            InitializeComponent();
            DataContext = VMRefinementTrajectory.Instance;
            VMRefinementTrajectory.Instance.PropertyChanged += OnTrajectoryChanged;
            Closed += (s, e) => VMRefinementTrajectory.Instance.PropertyChanged -= OnTrajectoryChanged;
        }

        private void OnTrajectoryChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(VMRefinementTrajectory.Chi2Values))
            {
                Dispatcher.BeginInvoke(new Action(Draw));
            }
        }

        private void OnPlotSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Draw();
        }

        /// <summary>The values from left to right over the plot, the smallest at the bottom.</summary>
        private void Draw()
        {
            double[] values = VMRefinementTrajectory.Instance.Chi2Values;
            var points = new PointCollection();
            double width = plotArea.ActualWidth - 8, height = plotArea.ActualHeight - 8;
            if (values.Length > 0 && width > 0 && height > 0)
            {
                double min = values.Min(), max = values.Max(), span = max > min ? max - min : 1;
                for (int i = 0; i < values.Length; i++)
                {
                    points.Add(new Point(4 + (values.Length > 1 ? width * i / (values.Length - 1) : width / 2), 4 + height * (max - values[i]) / span));
                }
                chi2Range.Text = string.Format(CultureInfo.CurrentCulture, "χ² {0:G5} … {1:G5}", max, min);
            }
            else
            {
                chi2Range.Text = string.Empty;
            }
            chi2Line.Points = points;
        }

        private class PercentConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value is double fraction ? (100 * fraction).ToString("0.00", culture) : string.Empty;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
