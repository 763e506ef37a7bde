using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CMGraphView.Model;
using CymeTec;

namespace DordaLio.Model
{
    /// <summary>
    /// The pattern simulated from a crystal: its reflexions drawn as peaks of the profile type of
    /// the plot specs on the plot grid, each peak with the area of its relative intensity.
    /// </summary>
    [Serializable]
    public partial class CDCrystalPattern : CDPattern
    {
        /// <summary>Half-widths from a Gaussian peak's centre beyond which it is left out.</summary>
        private const double GaussianReach = 3;

        /// <summary>Half-widths from a Lorentzian or pseudo-Voigt peak's centre beyond which it is left out.</summary>
        private const double LorentzianReach = 25;

        private const string LabelSeparator = "  •  ";

        /// <summary>The last profile calculated, which the labels stand on.</summary>
        [NonSerialized]
        private IList<DataPoint> profile;

        public CDCrystalPattern(CMCrystal crystal)
        {
            Crystal = crystal;
        }

        /// <summary>Copies the pattern with a copy of its crystal, so that the two are independent.</summary>
        protected CDCrystalPattern(CDCrystalPattern copyThis) : base(copyThis)
        {
            Crystal = (CMCrystal)copyThis.Crystal?.Clone();
            profile = copyThis.profile;
        }

        public override object Clone()
        {
            return new CDCrystalPattern(this);
        }

        public CMCrystal Crystal { get; private set; }

        public void ReplaceCrystal(CMCrystal crystal)
        {
            Crystal = crystal;
        }

        public override string Notes
        {
            get { return Crystal?.Notes ?? string.Empty; }
        }

        #region Profile

        /// <summary>The profile with the shared plot specs and the reflexions the crystal has.</summary>
        public IList<DataPoint> CalculateProfile()
        {
            return CalculateProfile(CDPlotSpecs.Instance, false);
        }

        /// <summary>
        /// The profile on the grid of the plot specs, from the crystal's reflexions, calculated
        /// first when recalculateDiffraction is set. With a serie, its peak overlay and labels
        /// follow.
        /// </summary>
        public IList<DataPoint> CalculateProfile(CDPlotSpecs ps, bool recalculateDiffraction)
        {
            if (recalculateDiffraction)
            {
                Crystal?.CalculateDiffract(ps, false);
            }
            profile = ProfileForReflexions(Crystal?.Reflexions, ps);
            if (InternalSerie != null)
            {
                ShowPeakOverlayAndLabels(ps);
            }
            return profile;
        }

        /// <summary>
        /// Calculates the crystal's reflexions and draws the new profile, then redraws the mixture
        /// that holds the pattern when updateParent is set.
        /// </summary>
        public void RecalculateDiffraction(CDPlotSpecs ps, bool writeInOutFiles, bool updateParent)
        {
            Crystal?.CalculateDiffract(ps, writeInOutFiles);
            Replot(ps, updateParent);
        }

        /// <summary>Draws the profile of the present reflexions, and the mixture's when updateParent is set.</summary>
        public void Replot(CDPlotSpecs ps, bool updateParent = false)
        {
            IList<DataPoint> points = CalculateProfile(ps, false);
            if (InternalSerie != null)
            {
                InternalSerie.DataPoints = points;
            }
            if (Parent != null && updateParent)
            {
                Parent.Replot(ps);
            }
        }

        public override IList<DataPoint> PointsForMixture(CDPlotSpecs plotSpecs)
        {
            return ProfileForReflexions(Crystal?.Reflexions, plotSpecs).Select(p => new DataPoint(p.X, p.Y * InternalSerie.RelativeScale)).ToList();
        }

        /// <summary>
        /// The sum of the reflexions' peaks on the grid of the plot specs (NumProfilePoints points
        /// from XMinLimit in steps of DeltaX). Each peak has its relative intensity as area, its
        /// half-width (at least one step) as full width at half maximum, and the profile type of
        /// the plot specs: a stick on the nearest point, a Gaussian, a Lorentzian, or their
        /// pseudo-Voigt mix with Eta as the Lorentzian share.
        /// </summary>
        public static IList<DataPoint> ProfileForReflexions(IList<CDReflexion> reflexions, CDPlotSpecs ps)
        {
            var points = GridPoints(ps);
            foreach (CDReflexion r in reflexions ?? new List<CDReflexion>())
            {
                foreach (DataPoint p in PeakPoints(r, ps))
                {
                    int i = (int)Math.Round((p.X - ps.XMinLimit) / ps.DeltaX);
                    points[i].Y += p.Y;
                }
            }
            return points;
        }

        /// <summary>The points of the grid that one reflexion's peak reaches, with its values there.</summary>
        private static List<DataPoint> PeakPoints(CDReflexion r, CDPlotSpecs ps)
        {
            var peak = new List<DataPoint>();
            double dx = ps.DeltaX;
            int last = (int)ps.NumProfilePoints - 1;
            if (!(dx > 0) || r.TwoTheta < ps.XMinLimit - (dx / 2) || r.TwoTheta > ps.XMaxLimit + (dx / 2))
            {
                return peak;
            }
            if (ps.ProfileType == ProfileType.Delta)
            {
                int i = (int)Math.Round((r.TwoTheta - ps.XMinLimit) / dx);
                peak.Add(new DataPoint(ps.XMinLimit + (i * dx), r.RelativeIntensity / dx));
                return peak;
            }
            double h = Math.Max(r.HalfWidth, dx);
            double eta = ps.ProfileType == ProfileType.Lorentzian ? 1 : ps.ProfileType == ProfileType.Gaussian ? 0 : ps.Eta;
            double reach = (eta > 0 ? LorentzianReach : GaussianReach) * h;
            int first = Math.Max(0, (int)Math.Ceiling((r.TwoTheta - reach - ps.XMinLimit) / dx));
            int end = Math.Min(last, (int)Math.Floor((r.TwoTheta + reach - ps.XMinLimit) / dx));
            for (int i = first; i <= end; i++)
            {
                double x = ps.XMinLimit + (i * dx);
                peak.Add(new DataPoint(x, r.RelativeIntensity * ((eta * LorentzianPeak(x - r.TwoTheta, h)) + ((1 - eta) * GaussianPeak(x - r.TwoTheta, h)))));
            }
            return peak;
        }

        /// <summary>The Gaussian of unit area and full width at half maximum h, at an offset from its centre.</summary>
        internal static double GaussianPeak(double offset, double h)
        {
            return 2 / h * Math.Sqrt(Math.Log(2) / Math.PI) * Math.Exp(-Math.Log(2) * 4 * offset * offset / (h * h));
        }

        /// <summary>The Lorentzian of unit area and full width at half maximum h, at an offset from its centre.</summary>
        internal static double LorentzianPeak(double offset, double h)
        {
            return 2 / (Math.PI * h) / (1 + (4 * offset * offset / (h * h)));
        }

        protected override void OnInternalSerieChanged()
        {
            base.OnInternalSerieChanged();
            if (InternalSerie != null)
            {
                ShowPeakOverlayAndLabels(CDPlotSpecs.Instance);
            }
        }

        /// <summary>Hands the graph model one overlay curve per peak, and the labels.</summary>
        private void ShowPeakOverlayAndLabels(CDPlotSpecs ps)
        {
            GraphModel?.AddOverlayForSerie(InternalSerie, PeakCurves(ps, 1));
            UpdateLabels();
        }

        /// <summary>One curve per peak on the grid of the plot specs, its values times factor.</summary>
        internal List<IList<DataPoint>> PeakCurves(CDPlotSpecs ps, double factor)
        {
            return (Crystal?.Reflexions ?? new List<CDReflexion>()).Select(r => PeakPoints(r, ps)).Where(p => p.Count > 0)
                .Select(p => (IList<DataPoint>)p.Select(d => new DataPoint(d.X, d.Y * factor)).ToList()).ToList();
        }

        #endregion

        #region Peak tips

        /// <summary>
        /// The reflexion with some intensity whose peak is nearest x, within tolerance; of two as
        /// near, the stronger. Null when there is none.
        /// </summary>
        public CDReflexion ReflexionAt(double x, double tolerance)
        {
            return (Crystal?.Reflexions ?? new List<CDReflexion>())
                .Where(r => r.RelativeIntensity > 0 && Math.Abs(r.TwoTheta - x) <= tolerance)
                .OrderBy(r => Math.Abs(r.TwoTheta - x)).ThenByDescending(r => r.RelativeIntensity)
                .FirstOrDefault();
        }

        #endregion

        #region Labels

        public override List<CDPatternLabel> LabelsInRange(double xMin, double xMax)
        {
            return ShowLabels ? ReflexionLabels(this, profile, xMin, xMax) : null;
        }

        /// <summary>
        /// Labels for the reflexions from xMin to xMax whose relative intensity exceeds the
        /// threshold of settings, with the text that settings chooses, standing on profile.
        /// </summary>
        internal List<CDPatternLabel> ReflexionLabels(CDPattern settings, IList<DataPoint> onProfile, double xMin, double xMax)
        {
            return (Crystal?.Reflexions ?? new List<CDReflexion>())
                .Where(r => r.TwoTheta >= xMin && r.TwoTheta <= xMax && r.RelativeIntensity / 100.0 > settings.LabelThreshold)
                .Select(r => new CDPatternLabel { Point = new DataPoint(r.TwoTheta, ValueAtX(onProfile, r.TwoTheta)), Intensity = r.RelativeIntensity / 100.0, Text = LabelText(r, settings) })
                .ToList();
        }

        private string LabelText(CDReflexion r, CDPattern settings)
        {
            var parts = new List<string>();
            if (settings.LabelPhaseName)
            {
                parts.Add(Title);
            }
            if (settings.LabelHKL)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "({0} {1} {2})", r.H, r.K, r.L));
            }
            if (settings.LabelDSpacing)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "d = {0:F4} Å", r.DSpacing));
            }
            if (settings.LabelTwoTheta)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "{0:F3} {1}", r.TwoTheta, CDPlotSpecs.Instance.XUnits));
            }
            if (settings.LabelRelativeIntensity)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "I = {0:F1}%", r.RelativeIntensity));
            }
            return string.Join(LabelSeparator, parts.Where(s => !string.IsNullOrEmpty(s)));
        }

        #endregion
    }
}
