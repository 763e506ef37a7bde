/*
 * Represents a measured data serie as a pattern: it resamples the serie's points onto the plot's x
 * grid, writes them to a text file, finds peaks and fits a background through the native
 * PeakFinderWrapper routines, moves data between x axes by way of d-spacing, and builds peak
 * labels. The serie's XOffset is the state most members share. Peak search and export add it to
 * raw x, and labels subtract it again. ConvertToDSpacingsForPlotSpecs folds the offset into the
 * points and zeroes it, so ConvertFromDSpacingsForPlotSpecs is meant to run after it, as
 * ConvertForPlotSpecs does. Peak positions are stored on the serie with the offset included, so
 * FindPeakPositions must run again after the points change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using System.ComponentModel;

using CymeTec;
using CMGraphView.Model;
using DordaLio.ViewModel;

namespace DordaLio.Model
{
    /// <summary>
    /// A pattern whose serie is an observed serie. Most members reach that serie through
    /// InternalObservedSerie and the serie's offsets, scale and background.
    /// </summary>
    [Serializable]
    public class CDObservedPattern : CDPattern
    {
        /// <summary>
        /// The 'as' cast gives null when the serie is not a CMIObservedSerie, so the members that
        /// read through it need an observed serie to be set.
        /// </summary>
        public CMIObservedSerie InternalObservedSerie
        {
            get
            {
                return InternalSerie as CMIObservedSerie;
            }
        }

       public CDObservedPattern()
        {
        }


        /// <summary>
        /// Copy constructor for Clone; the copying itself is left to the base pattern.
        /// </summary>
        protected CDObservedPattern(CDObservedPattern copyThis) : base(copyThis)
        {
        }


        public override object Clone()
        {
            var copy = new CDObservedPattern(this);
            return copy;
        }


        #region Overrides from CDPattern

        /// <summary>
        /// Runs the base handling first, then listens to the new serie's change notifications so
        /// that smoothing, background and scale edits reach this pattern's own listeners.
        /// </summary>
        protected override void OnInternalSerieChanged()
        {
            base.OnInternalSerieChanged();
            if (this.InternalSerie is INotifyPropertyChanged)
            {
                (this.InternalSerie as INotifyPropertyChanged).PropertyChanged += new PropertyChangedEventHandler(CDObservedPattern_PropertyChanged);
            }
        }

        void CDObservedPattern_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these five serie properties change the drawn profile. Any other property change
            // is ignored here.
            if ((e.PropertyName == ReflectionExtension.GetName(() => InternalObservedSerie.SmoothData)) ||
                (e.PropertyName == ReflectionExtension.GetName(() => InternalObservedSerie.SmoothRadius)) ||
                (e.PropertyName == ReflectionExtension.GetName(() => InternalObservedSerie.PreviewSmoothing)) ||
                (e.PropertyName == ReflectionExtension.GetName(() => InternalObservedSerie.StripBackground)) ||
                (e.PropertyName == nameof(InternalObservedSerie.RelativeScale)))
            {
                // Passed on under the single profile-change name, so listeners redraw without
                // caring which setting changed.
                this.OnPropertyChanged(ProfileChangePropertyName);
            }
        }

        /// <summary>
        /// The points for the mixture represented by this pattern (essentially the points for the pattern itself into the PlotSpecs instance).
        /// </summary>
        public override IList<DataPoint> PointsForMixture(CDPlotSpecs plotSpecs)
        {
            // Output starts as NumProfilePoints zero points, one for each grid step, and is then
            // filled from XMinLimit in steps of DeltaX.
            List<DataPoint> points = InternalObservedSerie.PointsForMixture().ToList();
            double dX = plotSpecs.DeltaX;

            List<DataPoint> theMixturePoints = new List<DataPoint>();
            for (int i = 0; i < plotSpecs.NumProfilePoints; i++)
            {
                theMixturePoints.Add(new DataPoint(0, 0));
            }

            List<DataPoint> sortedPoints = new List<DataPoint>();
            for (int i = 0; i < points.Count; i++)
            {
                if (i < points.Count)
                {
                    sortedPoints.Add(new DataPoint(points[i].X, points[i].Y));
                }
            }

            // The interpolation assumes the points ascend in x: tMin is the first point's x and
            // tMax the last. Grid points at or outside these ends keep the value 0.
            double tMin = sortedPoints[0].X;
            double tMax = sortedPoints.Last().X;
            double t = plotSpecs.XMinLimit;
            double val = 0;
            int lastUsedIndexOfPoints = 0;
            for (int i = 0; i < plotSpecs.NumProfilePoints; i++)
            {
                val = 0.0;
                if (t > tMin && t < tMax)
                {
                    // The search resumes from the last bracket found, because t only grows. A
                    // point above t always exists while t < tMax, and j is at least 1 because t >
                    // tMin.
                    int j = lastUsedIndexOfPoints;
                    for (; j < points.Count; j++)
                    {
                        if (sortedPoints[j].X > t)
                        {
                            break; // j is now the first index greater than t.
                        }
                    }
                    lastUsedIndexOfPoints = j - 1; // We keep track of this to quickly iterate through the array next time (so we don't iterate through the whole array every time).
                    DataPoint p1 = sortedPoints[j - 1];
                    DataPoint p2 = sortedPoints[j];
                    // Linear interpolation between the bracketing points. For example p1 = (1.0,
                    // 10), p2 = (1.2, 20) and t = 1.05 give fraction 0.25 and val 12.5.
                    double fraction = (t - p1.X) / (p2.X - p1.X);
                    val = p1.Y + (fraction * (p2.Y - p1.Y));
                }
                theMixturePoints[i].X = t;
                theMixturePoints[i].Y = val;
                t += dX;
            }

            return theMixturePoints;
        }


        /// <summary>
        /// Writes one tab-separated line per point, keeping only points whose offset x lies within
        /// XMin..XMax, both ends inclusive.
        /// </summary>
        public override void ExportProfile(string path, CDPlotSpecs plotSpecs)
        {
            // Write the pattern points:
            Stream stream = new FileStream(path, FileMode.Create);
            using (stream)
            {
                CMStreamWriter outStream = new CMStreamWriter(stream);
                using (outStream)
                {
                    foreach (var p in InternalObservedSerie.PointsToPlot())
                    {
                        // The window test uses x with the offset, but the line written holds the
                        // raw p.X.
                        var pTrans = p.X + InternalSerie.XOffset;
                        if (plotSpecs.XMin <= pTrans)
                        {
                            if (pTrans <= plotSpecs.XMax)
                            {
                                // Y is scaled and then shifted. For example y = 100, RelativeScale
                                // 0.5, MixtureFraction 0.8 and YOffset 2 write 42.
                                outStream.WriteLine("{0:F4}\t{1,10:0.0000e+00}", p.X, (p.Y * InternalSerie.RelativeScale * InternalSerie.MixtureFraction) + InternalSerie.YOffset);
                            }
                            else
                            {
                                // Stops at the first point past XMax, which relies on the points
                                // ascending in x.
                                break;
                            }
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Does nothing unless updateParent is true and a parent exists; the pattern itself has no
        /// replot work here.
        /// </summary>
        public void Replot(CDPlotSpecs plotSpecs, bool updateParent = false)
        {
            if (this.Parent != null & updateParent)
            {
                this.Parent.Replot(plotSpecs);
            }
        }

        #region Peak Positions
        public void FindPeakPositions(CDPlotSpecs ps)
        {
            // Cleared first, so a serie with fewer than three points ends with no peaks instead of
            // stale ones.
            this.InternalObservedSerie.PeakPositions = null;
            var peakPoints = PeakPoints();
            if (peakPoints == null)
            {
                return;
            }
            this.InternalObservedSerie.PeakPositions = PeakPositionsForPoints(peakPoints, this.InternalObservedSerie.NumPeakPositionsRequested, this.InternalObservedSerie.PeakPositionsThreshold, ps);
        }

        /// <summary>
        /// The peaks of the points (x with the offset) as FindPeakPositions keeps them; it needs no
        /// serie, so the search also runs where the graph's series can't be made.
        /// </summary>
        public static List<CDPeakPosition> PeakPositionsForPoints(List<PeakFinderWrapper.CMPointRec> peakPoints, int numPeakPositionsRequested, double peakPositionsThreshold, CDPlotSpecs ps)
        {
            // The points are copied into one unmanaged block, laid out back to back at the
            // marshalled struct size, for the native peak search. The block is freed after all
            // ranges are processed.
            var numPoints = peakPoints.Count;
            int sizeOfCMPointRec = System.Runtime.InteropServices.Marshal.SizeOf(typeof(PeakFinderWrapper.CMPointRec));
            var pointsPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeOfCMPointRec * numPoints);
            var pointsArray = pointsPtr.ToInt64();
            for (int i = 0; i < numPoints; i++)
            {
                var pointsPtrElem = new System.IntPtr(pointsArray);
                System.Runtime.InteropServices.Marshal.StructureToPtr(peakPoints[i], pointsPtrElem, false);
                pointsArray += sizeOfCMPointRec;
            }
            var peaks = new List<CDPeakPosition>();
            var peakCount = 0;
            // The native search returns peakCount ranges, or a zero pointer when it has none, in
            // which case the list stays empty.
            var peakRangePtr = PeakFinderWrapper.locatePeakRanges(pointsPtr, numPoints, numPeakPositionsRequested, ref peakCount);
            if(peakRangePtr != System.IntPtr.Zero)
            {
                var peakRanges = PeakFinderWrapper.UnmarshalPeakPointsData(peakRangePtr, peakCount);
                for (int i = 0; i < peakCount; i++)
                {
                    var peak = new CDPeakPosition() {  };
                    var peakRange = peakRanges[i];
                    // Each range is first fitted with a pseudo-Voigt profile. On success the peak
                    // is the fitted centre x0 and the profile's value there; the fit matrix is
                    // freed afterwards.
                    var matrixPtr = PeakFinderWrapper.pseudoVoigtFit(peakRange);
                    if (matrixPtr != System.IntPtr.Zero)
                    {
                        double x0 = 0, fwhm = 0, eta = 0, a0 = 0, a1 = 0;
                        // If parameter extraction returns 0 or less, the peak keeps the default X
                        // and Y of a new CDPeakPosition.
                        if (PeakFinderWrapper.peakParametersForPseudoVoigt(matrixPtr, ref x0, ref fwhm, ref eta, ref a0, ref a1) > 0)
                        {
                            peak.X = x0;
                            peak.Y = PeakFinderWrapper.pseudoVoigt(x0, matrixPtr);
                        }
                        PeakFinderWrapper.freeMatrix(matrixPtr);
                    }
                    else
                    {
                        // Without a fit the range's centre point and height are used. The centre
                        // stays a default point when the range carries no centre pointer.
                        var centrePt = new PeakFinderWrapper.CMPointRec();
                        if(peakRange.centrePt != System.IntPtr.Zero)
                        {
                            centrePt = System.Runtime.InteropServices.Marshal.PtrToStructure<PeakFinderWrapper.CMPointRec>(peakRange.centrePt);
                        }
                        peak.X = centrePt.x;
                        peak.Y = peakRange.height;
                    }
                    peaks.Add(peak);
                }
            }
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pointsPtr);
            // Remove peaks that are below the relative intensity threshold:
            var maxHeight = 0.0;
            foreach(var peak in peaks)
            {
                if(peak.Y > maxHeight)
                {
                    maxHeight = peak.Y;
                }
            }
            foreach (var peak in peaks)
            {
                peak.RelativeIntensity = peak.Y / maxHeight;
                // DSpacing is taken from the peak x, which already holds the offset because
                // PeakPoints adds it.
                peak.DSpacing = ps.DSpacingForX(peak.X);
            }
            var peaksAboveThresholdList = new List<CDPeakPosition>();
            foreach(var peak in peaks)
            {
                if(peak.RelativeIntensity > peakPositionsThreshold)
                {
                    peaksAboveThresholdList.Add(peak);
                }
            }
            return peaksAboveThresholdList;
        }

        /// <summary>
        /// Returns null for a missing serie point list or fewer than three points; both callers
        /// treat null as nothing to do.
        /// </summary>
        private List<PeakFinderWrapper.CMPointRec> PeakPoints()
        {
            var points = InternalObservedSerie.PointsToPlot();
            if ((points == null) || (points.Count < 3))
            {
                return null;
            }
            var peaksPoints = points.Select
            (p => new PeakFinderWrapper.CMPointRec()
                {
                    x = p.X + InternalObservedSerie.XOffset,
                    y = p.Y
                }
            ).ToList();
            return peaksPoints;
        }

        public void WritePeakPositions(StreamWriter stream)
        {
            WritePeakPositions(this.InternalObservedSerie.PeakPositions, stream);
        }

        /// <summary>
        /// Writes only included peaks, one per line: d-spacing to four decimals, then relative
        /// intensity as a percentage. For example 0.4567 is written as 45.7.
        /// </summary>
        public static void WritePeakPositions(IEnumerable<CDPeakPosition> peakPositions, TextWriter stream)
        {
            foreach (var p in peakPositions)
            {
                if(p.Include)
                {
                    stream.WriteLine($"{p.DSpacing:F4}    {100.0*p.RelativeIntensity:F1}");
                }
            }
        }
        #endregion

        public void OnAutoCalculateBackgroundCommand()
        {
            // The old background goes first, so it is removed even when there are too few points
            // to fit a new one.
            ClearBackground();
            var peakPoints = this.PeakPoints();
            if(peakPoints == null)
            {
                return;
            }
            var pointsCount = InternalObservedSerie.PointsToPlot().Count;
            // The fit returns one background point per plotted point, which is why the same count
            // is passed both ways.
            var bkgdPointsRec = PeakFinderWrapper.fittedBackground(peakPoints.ToArray(), pointsCount);
            if (bkgdPointsRec != System.IntPtr.Zero)
            {
                var bkgdPoints = PeakFinderWrapper.UnmarshalBackgroundPointsData(bkgdPointsRec, pointsCount);
                var bkgdDataPoints = new List<DataPoint>();
                for (int i = 0; i < pointsCount; i++)
                {
                    bkgdDataPoints.Add(new DataPoint(bkgdPoints[i].x, bkgdPoints[i].y));
                }

                InternalObservedSerie.AddBackground(bkgdDataPoints);
            }
            // Set after every run, fitted or not, so the new background is shown rather than
            // subtracted.
            InternalObservedSerie.StripBackground = false;
        }

        private void ClearBackground()
        {
            InternalObservedSerie.ClearBackground();
        }

        public void OnRemoveBackgroundCommand()
        {
            ClearBackground();
        }

        /// <summary>
        /// Maps the raw x range, shifted by the offset, to d-spacing. Negative results are clamped
        /// to 0, and the ends are swapped when the mapping reverses their order.
        /// </summary>
        public CMRange DSpacingRangeForPlot(CDPlotSpecs ps)
        {
            var range = RawXRange();
            double offset = InternalObservedSerie.XOffset;

            CMRange dsp = new CMRange(0.0,0.0);
            dsp.Min = ps.DSpacingForX(range.Min + offset);
            if (dsp.Min < 0.0)
            {
                dsp.Min = 0.0;
            }

            dsp.Max = ps.DSpacingForX(range.Max + offset);
            if (dsp.Max < 0.0)
            {
                dsp.Max = 0.0;
            }

            if (dsp.Max < dsp.Min)
            {
                var tmp = dsp.Min;
                dsp.Min = dsp.Max;
                dsp.Max = tmp;
            }
            return dsp;
        }

        /// <summary>
        /// X expressed as Two-Theta corresponding to the loaded file, prior to any transformation.
        /// </summary>
        /// <returns></returns>
        public CMRange RawXRange()
        {
            // First and last plotted points, not a min and max search, so the range follows point
            // order. First() throws on an empty list, so there must be at least one point.
            var points = InternalObservedSerie.PointsToPlot();
            var firstPoint = points.First();
            var lastPoint = points.Last();
            var range = new CMRange(firstPoint.X, lastPoint.X);
            return range;
        }

        /// <summary>
        /// The offset is folded into every point before conversion and then set to 0, so it is not
        /// applied twice after the points are converted back.
        /// </summary>
        public void ConvertToDSpacingsForPlotSpecs(CDPlotSpecs ps)
        {
            if (InternalObservedSerie.DataPoints != null)
            {
                InternalObservedSerie.DataPoints = ConvertPointsTODSpacing(InternalObservedSerie.DataPoints, ps);
            }
            InternalObservedSerie.XOffset = 0;
        }


        /// <summary>
        /// The offset is left as it is; after ConvertToDSpacingsForPlotSpecs it is already 0.
        /// </summary>
        public void ConvertFromDSpacingsForPlotSpecs(CDPlotSpecs ps)
        {
            if (InternalObservedSerie.DataPoints != null)
            {
                InternalObservedSerie.DataPoints = ConvertPointsFromDSpacing(InternalObservedSerie.DataPoints, ps);
            }
        }

        /// <summary>The peak positions with x scaled by a factor, as X Scale scales the points, and their d-spacings with it.</summary>
        public static void ScalePeakPositions(IEnumerable<CDPeakPosition> peakPositions, double factor, CDPlotSpecs ps)
        {
            foreach (var peak in peakPositions ?? new List<CDPeakPosition>())
            {
                peak.X *= factor;
                peak.DSpacing = ps.DSpacingForX(peak.X);
            }
        }

        /// <summary>
        /// Moves the points, the background and the peak positions from the axis of one plot
        /// specs to that of another, each keeping its d-spacing.
        /// </summary>
        public void ConvertForPlotSpecs(CDPlotSpecs from, CDPlotSpecs to)
        {
            // The background is converted while XOffset still has its old value, because
            // ConvertToDSpacingsForPlotSpecs zeroes the offset. It is then added again after the
            // points are moved.
            var background = InternalObservedSerie.HasBackground
                ? InternalObservedSerie.BackgroundPoints.Select(p => new DataPoint(to.XForDSpacing(from.DSpacingForX(p.X + InternalSerie.XOffset)), p.Y)).ToList() : null;
            ConvertToDSpacingsForPlotSpecs(from);
            ConvertFromDSpacingsForPlotSpecs(to);
            if (background != null)
            {
                InternalObservedSerie.AddBackground(background);
            }
            // Peaks move by their stored d-spacing, so their x lands on the new axis without using
            // the offset.
            foreach (var peak in InternalObservedSerie.PeakPositions ?? new List<CDPeakPosition>())
            {
                peak.X = to.XForDSpacing(peak.DSpacing);
            }
        }

        private List<DataPoint> ConvertPointsTODSpacing(IList<DataPoint> thePoints, CDPlotSpecs ps)
        {
            var points = new List<DataPoint>();
            foreach (var samplePoint in thePoints)
            {
                DataPoint p = samplePoint;
                p.X += InternalSerie.XOffset;
                p.X = ps.DSpacingForX(p.X);
                points.Add(p);
            }

            // Converting to d-spacing can reverse the order. For example x values 10, 20 and 30
            // might map to d 8.8, 4.4 and 2.9; the first is greater than the last, so the list is
            // re-sorted ascending for interpolation and export.
            if (CDObservedPattern.ArePointsSortedByXDescendingInArray(points))
            {
                return CDObservedPattern.PointsSortedByXAscendingFromArray(points);
            }
            return points;
        }

        private List<DataPoint> ConvertPointsFromDSpacing(IList<DataPoint> thePoints, CDPlotSpecs ps)
        {
            var points = new List<DataPoint>();
            foreach (var samplePoint in thePoints)
            {
                DataPoint p = samplePoint;
                p.X = ps.XForDSpacing(p.X);
                points.Add(p);
            }

            if (CDObservedPattern.ArePointsSortedByXDescendingInArray(points))
            {
                return CDObservedPattern.PointsSortedByXAscendingFromArray(points);
            }
            return points;
        }

        /// <summary>
        /// Test if array of points has (x) points sorted in descending order.
        /// </summary>
        /// <param name="theArray">Array to be tested.</param>
        /// <returns>True if array is not null and definitely sorted in descending order.</returns>
        public static bool ArePointsSortedByXDescendingInArray(List<DataPoint> theArray)
        {
            // Only the two end points are compared, so a list that is merely out of order inside
            // is not reported.
            if (theArray != null && theArray.Count > 1)
            {
                var firstPt = theArray.First();
                var lastPt = theArray.Last();
                if (firstPt.X > lastPt.X)
                {
                    return true;
                }
            }
            return false;
        }

        public static List<DataPoint> PointsSortedByXAscendingFromArray(List<DataPoint> theArray)
        {
            if (theArray != null && theArray.Count > 1)
            {
                // OrderBy is a stable sort, so points with equal x keep their relative order. Null
                // or single-point lists come back unchanged.
                var sorted = theArray.OrderBy(p => p.X).ToList();
                return sorted;
            }
            return theArray;
        }

        #region Overrides

        public override string Notes
        {
            get
            {
                string s = string.Empty;
                var d = RawXRange();
                // The count comes from DataPoints, but the range comes from the plotted points
                // through RawXRange.
                s = string.Format("{0} data points from x = {1:F3} to {2:F3}", InternalSerie.DataPoints != null ? InternalSerie.DataPoints.Count : 0, d.Min, d.Max);
                return s;
            }
        }

        #endregion

        public override List<CDPatternLabel> LabelsInRange(double xMin, double xMax)
        {
            // Null, not an empty list, is returned when labels are hidden or the serie has no
            // peaks.
            if (!ShowLabels)
            {
                return null;
            }
            if ((this.InternalObservedSerie == null) || (this.InternalObservedSerie.PeakPositions == null) || (this.InternalObservedSerie.PeakPositions.Count == 0))
            {
                return null;
            }
            // Transform to take x offset into account:
            xMin -= this.InternalSerie.XOffset;
            // The window is moved by minus XOffset before comparing it with the peak x, which is
            // moved the same way. Both bounds are inclusive.
            xMax -= this.InternalSerie.XOffset;
            var labels = new List<CDPatternLabel>();
            foreach (var p in this.InternalObservedSerie.PeakPositions)
            {
                if (p.Include)
                {
                    // For example, with an offset of 0.5 and a window of 10 to 20, the window
                    // becomes 9.5 to 19.5, and a peak stored at X 12 gives raw 11.5, which is
                    // inside.
                    var rawX = p.X - this.InternalSerie.XOffset;
                    if((rawX < xMin) || (rawX > xMax))
                    {
                        continue;
                    }
                    labels.Add(LabelForPeakPosition(p));
                }
            }
            return labels;
        }

        private CDPatternLabel LabelForPeakPosition(CDPeakPosition position)
        {
            // The peak x holds the offset, which the graph adds to the label's point itself.
            var x = position.X - this.InternalSerie.XOffset;
            // The label's y is read from the pattern at the raw x, so it sits on the drawn curve.
            var label = new CDPatternLabel() { Point = new DataPoint(x, YValueAtX(x)), Intensity = position.RelativeIntensity, Text = this.LabelStringForPeakPosition(position, LabelPhaseName, LabelDSpacing, LabelTwoTheta, LabelRelativeIntensity) };
            return label;
        }

        private string LabelStringForPeakPosition(CDPeakPosition position, bool includePhaseName, bool includeDSpacing, bool includeTwoTheta, bool includeRelativeIntensity)
        {
            // Parts are joined in a fixed order: phase name, d-spacing, x, then intensity. The
            // separator goes only between parts, so an empty phase name leaves no leading
            // separator.
            var separator = "  •  ";
            string s = "";
            if (includePhaseName)
            {
                s = this.InternalSerie.Name;
            }
            if (includeDSpacing)
            {
                if (s.Length > 0)
                {
                    s += separator;
                }
                s += position.LabelWithDSpacing;
            }
            if (includeTwoTheta)
            {
                if (s.Length > 0)
                {
                    s += separator;
                }
                // The placeholder is replaced with the units of the shared CDPlotSpecs instance,
                // not of any plot specs passed to other members.
                s += position.LabelWithTwoTheta.Replace("<XAxisUnits>", CDPlotSpecs.Instance.XUnits);
            }
            if (includeRelativeIntensity)
            {
                if (s.Length > 0)
                {
                    s += separator;
                }
                s += position.LabelWithRelativeIntensity;
            }
            return s;
        }
    }
}
