using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using CMGraphView.Model;
using CymeTec;
using Prism.Ioc;

namespace DordaLio.Model
{
    /// <summary>
    /// A pattern of the pattern list: simulated from a crystal, observed from a file, or a mixture
    /// of others. It is drawn by its serie in the graph model and carries its label settings, its
    /// selection and the mixture it belongs to.
    /// </summary>
    [Serializable]
    public abstract class CDPattern : INotifyPropertyChanged, ICloneable
    {
        /// <summary>The property name raised when the drawn profile of the pattern changes.</summary>
        public const string ProfileChangePropertyName = "Profile";

        /// <summary>The properties that change the labels shown on the serie.</summary>
        private static readonly string[] LabelPropertyNames =
        {
            nameof(ShowLabels), nameof(LabelThreshold), nameof(LabelHKL), nameof(LabelDSpacing),
            nameof(LabelTwoTheta), nameof(LabelPhaseName), nameof(LabelRelativeIntensity)
        };

        private CMISerie internalSerie;
        private string title;

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected CDPattern()
        {
            LabelThreshold = 0.1;
            LabelHKL = true;
        }

        /// <summary>
        /// Copies the title and the label settings; the copy has no serie, no parent and is not
        /// selected.
        /// </summary>
        protected CDPattern(CDPattern copyThis) : this()
        {
            title = copyThis.Title;
            ShowLabels = copyThis.ShowLabels;
            LabelThreshold = copyThis.LabelThreshold;
            LabelHKL = copyThis.LabelHKL;
            LabelDSpacing = copyThis.LabelDSpacing;
            LabelTwoTheta = copyThis.LabelTwoTheta;
            LabelPhaseName = copyThis.LabelPhaseName;
            LabelRelativeIntensity = copyThis.LabelRelativeIntensity;
        }

        public abstract object Clone();

        /// <summary>Gets or sets the serie that draws the pattern in the graph model.</summary>
        public CMISerie InternalSerie
        {
            get { return internalSerie; }
            set
            {
                if (internalSerie is INotifyPropertyChanged old)
                {
                    old.PropertyChanged -= InternalSerie_PropertyChanged;
                }
                internalSerie = value;
                OnInternalSerieChanged();
            }
        }

        /// <summary>
        /// Gets or sets the title, which is the name of the serie once the pattern has one.
        /// </summary>
        public string Title
        {
            get { return internalSerie != null ? internalSerie.Name : title; }
            set
            {
                title = value;
                if (internalSerie != null)
                {
                    internalSerie.Name = value;
                }
            }
        }

        /// <summary>Gets the mixture that holds the pattern, or null.</summary>
        public CDMixturePattern Parent { get; internal set; }

        public bool Selected { get; set; }

        #region Labels

        public bool ShowLabels { get; set; }

        /// <summary>Gets or sets the relative intensity (0 to 1) that a labelled peak exceeds.</summary>
        public double LabelThreshold { get; set; }

        public bool LabelHKL { get; set; }
        public bool LabelDSpacing { get; set; }
        public bool LabelTwoTheta { get; set; }
        public bool LabelPhaseName { get; set; }
        public bool LabelRelativeIntensity { get; set; }

        /// <summary>The labels of the pattern with x from xMin to xMax; null when labels are hidden.</summary>
        public abstract List<CDPatternLabel> LabelsInRange(double xMin, double xMax);

        /// <summary>Hands the labels of the whole pattern to the graph model, which draws them on the serie.</summary>
        public void UpdateLabels()
        {
            if (internalSerie != null)
            {
                GraphModel?.AddLabelsForSerie(internalSerie, LabelsInRange(double.MinValue, double.MaxValue)?.Cast<CDLabel>().ToList());
            }
        }

        #endregion

        /// <summary>Gets the text shown as the notes of the pattern.</summary>
        public virtual string Notes
        {
            get { return string.Empty; }
        }

        /// <summary>Gets the graph model of the application, or null before it has one.</summary>
        protected static CMIGraphModel GraphModel
        {
            get { return ContainerLocator.Container?.Resolve<CMIGraphModel>(); }
        }

        /// <summary>
        /// The points of the pattern on the grid of the plot specs, as a mixture adds them: scaled
        /// by the relative scale, not yet by the mixture fraction.
        /// </summary>
        public virtual IList<DataPoint> PointsForMixture(CDPlotSpecs plotSpecs)
        {
            return (InternalSerie.PointsToPlot() ?? new List<DataPoint>()).Select(p => new DataPoint(p.X, p.Y * InternalSerie.RelativeScale)).ToList();
        }

        /// <summary>
        /// Writes the points shown between XMin and XMax of the plot specs as x, y text lines,
        /// with y as drawn: scaled by the relative scale and mixture fraction, then offset.
        /// </summary>
        public virtual void ExportProfile(string path, CDPlotSpecs plotSpecs)
        {
            using (var outStream = new CMStreamWriter(new FileStream(path, FileMode.Create)))
            {
                foreach (var p in InternalSerie.PointsToPlot().Where(p => plotSpecs.XMin <= p.X + InternalSerie.XOffset && p.X + InternalSerie.XOffset <= plotSpecs.XMax))
                {
                    outStream.WriteLine("{0:F4}\t{1,10:0.0000e+00}", p.X, (p.Y * InternalSerie.RelativeScale * InternalSerie.MixtureFraction) + InternalSerie.YOffset);
                }
            }
        }

        /// <summary>
        /// The highest point as drawn (scaled by the relative scale and mixture fraction) with x,
        /// after its offset, from xmin to xmax; xmin = xmax = 0 takes the whole pattern.
        /// </summary>
        public double YMaxInRange(double xmin, double xmax)
        {
            bool whole = xmin == 0 && xmax == 0;
            var ys = (InternalSerie?.PointsToPlot() ?? new List<DataPoint>())
                .Where(p => whole || (xmin <= p.X + InternalSerie.XOffset && p.X + InternalSerie.XOffset <= xmax))
                .Select(p => p.Y).ToList();
            return ys.Count == 0 ? 0 : ys.Max() * InternalSerie.RelativeScale * InternalSerie.MixtureFraction;
        }

        /// <summary>The y of the serie's points at x, on the straight line between the two around it; 0 outside.</summary>
        public double YValueAtX(double x)
        {
            return ValueAtX(InternalSerie?.PointsToPlot(), x);
        }

        /// <summary>The plot grid of the plot specs at y = 0: NumProfilePoints points from XMinLimit in steps of DeltaX.</summary>
        protected static List<DataPoint> GridPoints(CDPlotSpecs ps)
        {
            return Enumerable.Range(0, (int)ps.NumProfilePoints).Select(i => new DataPoint(ps.XMinLimit + (i * ps.DeltaX), 0)).ToList();
        }

        /// <summary>The y of points in ascending x at x, interpolated linearly; 0 outside them.</summary>
        protected static double ValueAtX(IList<DataPoint> points, double x)
        {
            if (points == null || points.Count == 0 || x < points[0].X || x > points[points.Count - 1].X)
            {
                return 0;
            }
            int j = 1;
            while (j < points.Count - 1 && points[j].X < x)
            {
                j++;
            }
            DataPoint p1 = points[Math.Max(0, j - 1)], p2 = points[j];
            return p2.X == p1.X ? p2.Y : p1.Y + ((x - p1.X) / (p2.X - p1.X) * (p2.Y - p1.Y));
        }

        /// <summary>Follows the changes of the serie that alter the pattern's share of a mixture.</summary>
        protected virtual void OnInternalSerieChanged()
        {
            if (internalSerie is INotifyPropertyChanged serie)
            {
                serie.PropertyChanged += InternalSerie_PropertyChanged;
            }
            OnPropertyChanged(nameof(InternalSerie));
        }

        private void InternalSerie_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CMISerie.MixtureFraction))
            {
                OnPropertyChanged(nameof(CMISerie.MixtureFraction));
            }
            else if (e.PropertyName == nameof(CMISerie.RelativeScale))
            {
                OnPropertyChanged(ProfileChangePropertyName);
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (LabelPropertyNames.Contains(propertyName))
            {
                UpdateLabels();
            }
        }
    }
}
