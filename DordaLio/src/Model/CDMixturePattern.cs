using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using CMGraphView.Model;
using CymeTec;
using CymeTec.Mixtures;

namespace DordaLio.Model
{
    /// <summary>
    /// A mixture of patterns: the sum of its children's points on the plot grid, each weighted by
    /// its serie's mixture fraction. Its MixtureManager keeps those fractions summing to one when
    /// a child joins or leaves or a fraction is changed.
    /// </summary>
    [Serializable]
    public class CDMixturePattern : CDPattern
    {
        /// <summary>Set while the fractions are being balanced, so that their changes are not balanced again.</summary>
        [NonSerialized]
        private bool balancing;

        public CDMixturePattern(List<CDPattern> children)
        {
            Create(children);
        }

        /// <summary>Copies the mixture and label settings; the copy's children are added by its caller.</summary>
        protected CDMixturePattern(CDMixturePattern copyThis) : base(copyThis)
        {
            Create(null);
            MixtureManager.LockOccupancyTotal = copyThis.MixtureManager.LockOccupancyTotal;
            IsExpanded = copyThis.IsExpanded;
        }

        public override object Clone()
        {
            return new CDMixturePattern(this);
        }

        public ObservableCollection<CDPattern> Children { get; private set; }

        public MixtureManager MixtureManager { get; private set; }

        public bool IsExpanded { get; set; }

        /// <summary>The profile with the shared plot specs.</summary>
        public IList<DataPoint> CalculateProfile()
        {
            return CalculateProfile(CDPlotSpecs.Instance);
        }

        /// <summary>The children's points on the grid of the plot specs, weighted by their mixture fractions and added.</summary>
        public IList<DataPoint> CalculateProfile(CDPlotSpecs ps)
        {
            return MixedProfile(ps, Children.Select(c => c.PointsForMixture(ps)).ToList(), Children.Select(c => c.InternalSerie.MixtureFraction).ToList());
        }

        /// <summary>
        /// The sum on the grid of the plot specs (NumProfilePoints points from XMinLimit in steps
        /// of DeltaX) of profiles on that grid, each times its fraction.
        /// </summary>
        public static IList<DataPoint> MixedProfile(CDPlotSpecs ps, IList<IList<DataPoint>> profiles, IList<double> fractions)
        {
            var points = GridPoints(ps);
            for (int n = 0; n < profiles.Count; n++)
            {
                for (int i = 0; i < points.Count && i < profiles[n].Count; i++)
                {
                    points[i].Y += fractions[n] * profiles[n][i].Y;
                }
            }
            return points;
        }

        /// <summary>Draws the mixture of the children's present points, and as its peak overlay the crystal children's peaks with their shares.</summary>
        public void Replot(CDPlotSpecs ps)
        {
            if (InternalSerie != null)
            {
                InternalSerie.DataPoints = CalculateProfile(ps);
                GraphModel?.AddOverlayForSerie(InternalSerie, Children.OfType<CDCrystalPattern>().Where(c => c.InternalSerie != null)
                    .SelectMany(c => c.PeakCurves(ps, c.InternalSerie.RelativeScale * c.InternalSerie.MixtureFraction)).ToList());
            }
            UpdateLabels();
        }

        /// <summary>The labels of the crystal children's reflexions, with the mixture's settings, on the mixture's profile.</summary>
        public override List<CDPatternLabel> LabelsInRange(double xMin, double xMax)
        {
            if (!ShowLabels)
            {
                return null;
            }
            IList<DataPoint> points = InternalSerie?.PointsToPlot();
            return Children.OfType<CDCrystalPattern>().SelectMany(c => c.ReflexionLabels(this, points, xMin, xMax)).ToList();
        }

        public override string Notes
        {
            get { return string.Join(Environment.NewLine, Children.Select(c => string.Format("{0}: {1:P1}", c.Title, c.InternalSerie?.MixtureFraction))); }
        }

        #region Children

        /// <summary>The children, each adopted, and the mixture manager, both followed.</summary>
        private void Create(List<CDPattern> children)
        {
            Children = new ObservableCollection<CDPattern>(children ?? new List<CDPattern>());
            MixtureManager = new MixtureManager();
            Follow();
            foreach (CDPattern child in Children)
            {
                Adopt(child);
            }
        }

        private void Follow()
        {
            Children.CollectionChanged += Children_CollectionChanged;
            MixtureManager.PropertyChanged += MixtureManager_PropertyChanged;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            Follow();
            foreach (CDPattern child in Children)
            {
                child.PropertyChanged += Child_PropertyChanged;
            }
        }

        private void Adopt(CDPattern child)
        {
            child.Parent = this;
            child.PropertyChanged += Child_PropertyChanged;
        }

        /// <summary>
        /// A child that joins takes an equal share when the total is locked, one that leaves gives
        /// its share to the others; then the mixture is drawn again.
        /// </summary>
        private void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (CDPattern child in e.OldItems?.Cast<CDPattern>() ?? Enumerable.Empty<CDPattern>())
            {
                child.PropertyChanged -= Child_PropertyChanged;
                child.Parent = null;
            }
            int joined = -1;
            foreach (CDPattern child in e.NewItems?.Cast<CDPattern>() ?? Enumerable.Empty<CDPattern>())
            {
                Adopt(child);
                joined = Children.IndexOf(child);
            }
            BalanceFractions(joined, joined >= 0);
        }

        private void Child_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CMISerie.MixtureFraction) && !balancing)
            {
                BalanceFractions(Children.IndexOf((CDPattern)sender));
            }
            else if (e.PropertyName == ProfileChangePropertyName)
            {
                Replot(CDPlotSpecs.Instance);
            }
        }

        private void MixtureManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            BalanceFractions(-1);
        }

        /// <summary>
        /// Balances the children's fractions, keeping the one at fixedIndex (or giving it its
        /// share when it joined), and draws the mixture again.
        /// </summary>
        private void BalanceFractions(int fixedIndex, bool joined = false)
        {
            if (Children.Any(c => c.InternalSerie == null))
            {
                return;
            }
            List<double> current = Children.Select(c => c.InternalSerie.MixtureFraction).ToList();
            List<double> fractions = joined ? MixtureManager.Join(current, fixedIndex) : MixtureManager.Balance(current, fixedIndex);
            balancing = true;
            try
            {
                for (int i = 0; i < Children.Count; i++)
                {
                    Children[i].InternalSerie.MixtureFraction = fractions[i];
                }
            }
            finally
            {
                balancing = false;
            }
            Replot(CDPlotSpecs.Instance);
        }

        #endregion
    }
}
