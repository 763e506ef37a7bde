/*
 * Adapts an observed data series to the pattern model. The pattern exposes the series in its
 * observed form and resamples it onto the shared plot grid for mixing. It also writes the visible
 * part of the series to a text file. Each time the internal series is replaced, the pattern
 * subscribes to that series' property notifications, so later changes to its smoothing,
 * background, or scale settings are raised again as a profile change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Serialization;
using System.Windows;
using CMControlLibrary;
using CymeTec;
using CMGraphView.Model;

namespace DordaLio.Model
{
    [Serializable]
    public class CDObservedPattern : CDPattern
    {

        #region Properties

        public CMIObservedSerie InternalObservedSerie 
        { 
            get
            {
                // Yields null when the internal series is not an observed series, because of the
                // "as" cast.
                return InternalSerie as CMIObservedSerie;
            }
        }

        #endregion

        #region Constructors

        public CDObservedPattern()
        {
        }

        /// <summary>
        /// Used by Clone; all copying is left to the base class.
        /// </summary>
        protected CDObservedPattern(CDObservedPattern copyThis)
            : base(copyThis)
        {
        }


        #endregion

        #region Methods

        public override object Clone()
        {
            return new CDObservedPattern(this);
        }


        protected override void OnInternalSerieChanged()
        {
            base.OnInternalSerieChanged();
            if (InternalSerie is INotifyPropertyChanged)
            {
                (InternalSerie as INotifyPropertyChanged).PropertyChanged += CDObservedPattern_PropertyChanged;
            }
        }

        private void CDObservedPattern_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these five settings are passed on as a profile change. Any other property
            // change on the series is ignored here.
            if (e.PropertyName == ReflectionExtension.GetName(() => InternalObservedSerie.SmoothData) ||
                e.PropertyName == ReflectionExtension.GetName(() => InternalObservedSerie.SmoothRadius) ||
                e.PropertyName == ReflectionExtension.GetName(() => InternalObservedSerie.PreviewSmoothing) ||
                e.PropertyName == ReflectionExtension.GetName(() => InternalObservedSerie.StripBackground) ||
                e.PropertyName == ReflectionExtension.GetName(() => InternalObservedSerie.RelativeScale))
            {
                OnPropertyChanged(ProfileChangePropertyName);
            }
        }

        /// <summary>
        /// Points of the profile needed for the mixture.
        /// NB: differs from the points to plot because here we
        /// must respect the plot specs (min, max, step)
        /// </summary>
        /// <returns></returns>
        public override IList<DataPoint> PointsForMixture()
        {
            List<DataPoint> originalPoints = InternalObservedSerie.PointsForMixture().ToList();

            CDPlotSpecs plotSpecs = CDPlotSpecs.Instance;
            double deltaX = plotSpecs.DeltaX;

            List<DataPoint> profilePoints = new List<DataPoint>();

            // Pre-filled with zero points, so grid positions outside the series range stay at Y =
            // 0.
            for (int i = 0; i < plotSpecs.NumProfilePoints; i++)
            {
                profilePoints.Add(new DataPoint(0, 0));
            }

            List<DataPoint> points = new List<DataPoint>();
            for (int i = 0; i < originalPoints.Count; i++)
            {
                if (i < originalPoints.Count)
                {
                    points.Add(new DataPoint(originalPoints[i].X, originalPoints[i].Y));
                }
            }

            double step = deltaX;
            // An empty series makes this index throw.
            double min = points[0].X;
            double max = points.Last().X;

            double x = plotSpecs.XMinLimit;
            double newY = 0.0;
            int startIndex = 0;

            for (int i = 0; i < plotSpecs.NumProfilePoints; i++)
            {
                newY = 0;
                // The comparisons are strict, so grid points exactly at the first or last series X
                // also get 0. Inside the range, the first series point has X below x, so the
                // search below always ends with j >= 1.
                if (x > min && x < max)
                {
                    int j;
                    for (j = startIndex; j < originalPoints.Count; j++)
                    {
                        if (points[j].X > x)
                        {
                            break;
                        }
                    }

                    // The grid only moves upward, so the next search resumes from this bracket
                    // instead of from zero. This relies on the series X values ascending.
                    startIndex = j - 1;

                    DataPoint p1 = points[j - 1];
                    DataPoint p2 = points[j];

                    double f21 = (x - p1.X) / (p2.X - p1.X);
                    // Linear interpolation between the two bracketing points. For example, with p1
                    // = (1, 2), p2 = (2, 4) and x = 1.5, f21 is 0.5 and newY is 3.
                    newY = p1.Y + f21 * (p2.Y - p1.Y);
                }

                profilePoints[i].X = x;
                profilePoints[i].Y = newY;

                x += step;
            }

            return profilePoints;

        }




        #endregion

        public override void ExportProfile(string path)
        {
            using (Stream stream = new FileStream(path, FileMode.Create))
            using (CMStreamWriter swr = new CMStreamWriter(stream))
            {
                foreach (var p in InternalObservedSerie.PointsToPlot())
                {
                    // The range check uses the offset-shifted X, while the file receives the
                    // unshifted X.
                    double tempx = p.X + InternalSerie.XOffset;

                    // do not plot if it's outside the currently set range
                    if (tempx < CDPlotSpecs.Instance.XMin)
                    {
                        continue;
                    }
                    else if (tempx > CDPlotSpecs.Instance.XMax)
                    {
                        // Stops at the first point past XMax, assuming the plotted points ascend
                        // in X.
                        break;
                    }

                    // X is written with four decimals. Y is scaled by relative scale and mixture
                    // fraction, shifted by YOffset, and written in exponent form right-aligned to
                    // ten characters.
                    swr.WriteLine("{0:F4}\t{1,10:0.0000e+00}", p.X,
                        p.Y * InternalSerie.RelativeScale * InternalSerie.MixtureFraction
                        + InternalSerie.YOffset);
                }
            }
        }


        public void Replot(bool updateParent = false)
        {
            // Does nothing unless a parent exists and updateParent is true.
            if (Parent != null & updateParent)
            {
                Parent.Replot();
            }
        }

    }


}
