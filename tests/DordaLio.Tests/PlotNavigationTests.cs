/*
 * Tests of what the plot does around the mouse and the window. One test picks the reflexion at a
 * 2θ position within a tolerance. One keeps the axis range set after a zoom, and clamps or swaps
 * it when applied. One writes the main-window state to the user preferences, reads it back and
 * fits it to a screen rectangle. Each test builds its own objects. The window-state test writes
 * through the shared preferences store and sits in the "Container" collection, so xUnit never runs
 * it in parallel with the other tests of that collection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CMGraphView.Model;
using CymeTec;
using DordaLio.Model;
using DordaLio.ViewModel;
using Xunit;

namespace DordaLio.Tests
{
    public class PeakTipTests
    {
        [Fact]
        public void ThePeakUnderTheMouseIsTheNearestReflexionOfTheDiffractedCrystal()
        {
            // A clone, so the limits set below leave CDPlotSpecs.Instance unchanged for other
            // tests.
            CDPlotSpecs ps = CDPlotSpecs.Instance.Clone();
            ps.XMinLimit = 30;
            ps.XMaxLimit = 60;
            // (60 − 30)/(3001 − 1) gives a profile step of 0.01°.
            ps.NumProfilePoints = 3001;
            // Copper, face-centred cubic: with Cu Kα1 (111) lies at 2θ = 43.32°, (200) at 50.45°.
            var copper = new CMCrystal { A = 3.615, B = 3.615, C = 3.615, Alpha = 90, Beta = 90, Gamma = 90, SpaceGroupSymbol = "F m -3 m" };
            copper.CalculateReciprocalCell();
            copper.SetSites(new List<CDSite> { new CDSite(0, 0, 0, "Cu1", new List<CDSiteOccupant> { new CDSiteOccupant("Cu", 1) }) });
            copper.DetectSpaceGroup();
            copper.GenerateUnitCell();
            var pattern = new CDCrystalPattern(copper);
            pattern.CalculateProfile(ps, true);

            // The (111) peak at 43.32° is 0.08° from 43.4, inside the 0.2° tolerance; with 0.05°,
            // in the last assertion, nothing is close enough and null comes back.
            CDReflexion peak = pattern.ReflexionAt(43.4, 0.2);

            // Compared by absolute value, so the test passes whichever signs the listed member of
            // the (111) family has.
            Assert.Equal(new[] { 1, 1, 1 }, new[] { peak.H, peak.K, peak.L }.Select(System.Math.Abs));
            Assert.Equal(43.32, peak.TwoTheta, 2);
            Assert.Equal(2.087, peak.DSpacing, 3);
            Assert.Equal(100, peak.RelativeIntensity, 1);
            // Eight, one for each sign combination of (±1 ±1 ±1).
            Assert.Equal(8, peak.Multiplicity);
            Assert.Null(pattern.ReflexionAt(43.4, 0.05));
        }

        [Fact]
        public void AReflexionWithoutIntensityHasNoTipAndOfTwoAsNearTheStrongerIsTaken()
        {
            // The reflexions are given directly and no profile is calculated, so only the choice
            // between them is tested.
            var pattern = new CDCrystalPattern(new CMCrystal
            {
                Reflexions = new List<CDReflexion>
                {
                    new CDReflexion { H = 1, TwoTheta = 30.0, RelativeIntensity = 0 },
                    new CDReflexion { H = 2, TwoTheta = 29.9, RelativeIntensity = 10 },
                    new CDReflexion { H = 3, TwoTheta = 30.1, RelativeIntensity = 40 },
                }
            });

            // At 30.0 the zero-intensity H = 1 is passed over; H = 2 and H = 3 are both 0.1 away,
            // and H = 3, at 40, beats H = 2 at 10.
            Assert.Equal(3, pattern.ReflexionAt(30.0, 0.2).H);
            // At 29.96 H = 2 is 0.04 away and H = 3 is 0.14 away, so the nearer, weaker one is
            // taken.
            Assert.Equal(2, pattern.ReflexionAt(29.96, 0.2).H);
        }
    }

    public class PlotRangeTests
    {
        [Fact]
        public void TheRangeChosenAfterZoomingIsKeptWithinTheDataLimits()
        {
            var x = new CMAxis { AbsoluteMin = 5, AbsoluteMax = 90, Min = 5, Max = 90 };
            var y = new CMAxis { AbsoluteMin = 0, AbsoluteMax = 100, Min = 0, Max = 100 };
            // Zooming by 4 about 50 gives 38.75–60: the width 85 becomes 21.25 and 50 keeps its
            // place, 45/4 = 11.25 above the new minimum and 40/4 = 10 below the new maximum.
            x.Zoom(4, 50, true);

            var range = new VMPlotRange(x, y);
            Assert.Equal(new[] { 38.75, 60.0 }, new[] { range.XMin, range.XMax });

            range.XMin = 120;
            range.XMax = 0;
            range.YMin = 500;
            range.YMax = -10;
            range.Apply(x, y);
            // The x values are reversed and both lie outside 5–90, and they give back the whole
            // 5–90. The reversed y values are only swapped, so y is not held to its absolute
            // 0–100.
            Assert.Equal(new[] { 5.0, 90, -10, 500 }, new[] { x.Min, x.Max, y.Min, y.Max });

            range.XMin = 95;
            range.XMax = 120;
            range.Apply(x, y);
            // Both ends above the absolute maximum also give back the whole 5–90.
            Assert.Equal(new[] { 5.0, 90 }, new[] { x.Min, x.Max });
        }
    }

    [Collection("Container")]
    public class WindowStateTests
    {
        [Fact]
        public void TheWindowStateSavedIsReadBackAndFittedToTheScreen()
        {
            var saved = new CDSavedWindowState
            {
                Left = 1900, Top = 40, Width = 1200, Height = 700, Maximized = true, ShowSidebar = true,
                PatternsListWidth = 300, ReflexionsListRelativeHeight = 0.4, InspectorTabChoice = 2,
                ExpandedPanels = new List<string> { "Plot", "Film" }
            };
            // Written through one Load call and read back through a second.
            Preferences<CDPreferences>.Load(false).UpdateUserPreference(nameof(CDPreferences.MainWindowState), saved);

            CDSavedWindowState read = Preferences<CDPreferences>.Load(false).UserPreferences.MainWindowState;

            Assert.Equal(new[] { 1900, 40, 1200, 700, 300, 0.4 }, new[] { read.Left, read.Top, read.Width, read.Height, read.PatternsListWidth, read.ReflexionsListRelativeHeight });
            // ShowInspector is never set, so it reads back false.
            Assert.True(read.Maximized && read.ShowSidebar && !read.ShowInspector);
            Assert.Equal(2, read.InspectorTabChoice);
            Assert.Equal(new[] { "Plot", "Film" }, read.ExpandedPanels);
            // On a wider screen it stays where it was; on a smaller one it is cut to the screen and centred.
            Assert.Equal(new Rect(1900, 40, 1200, 700), read.FrameOn(new Rect(0, 0, 3840, 2160)));
            // The width 1200 fits in 1280 and the height 700 is cut to 600. Centring then gives
            // left (1280 − 1200)/2 = 40 and top (600 − 600)/2 = 0.
            Assert.Equal(new Rect(40, 0, 1200, 600), read.FrameOn(new Rect(0, 0, 1280, 600)));
        }
    }
}
