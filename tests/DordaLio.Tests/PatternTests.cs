/*
 * Tests for how a crystal pattern turns reflexions into a profile on a fixed 2θ grid for each
 * profile type, which reflexions get labels and what text they show, how a mixture adds its
 * children's profiles weighted by their fractions, and how MixtureManager.Balance keeps fractions
 * summing to one when the total is locked. Most tests hand the crystal its reflexions directly,
 * and only the first computes them from a cell and its sites. Areas are measured as the sum of Y
 * times the grid step, ps.DeltaX.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CymeTec;
using CymeTec.Mixtures;
using DordaLio.Model;
using Xunit;

namespace DordaLio.Tests
{
    public class PatternTests
    {
        /// <summary>2θ 20° to 40° in steps of 0.01°.</summary>
        private static CDPlotSpecs Grid(ProfileType type)
        {
            CDPlotSpecs ps = CDPlotSpecs.Instance.Clone();
            ps.XMinLimit = 20;
            ps.XMaxLimit = 40;
            // 2001 points from 20 to 40 give a step of 20 / 2000 = 0.01°, which the tests read
            // back as ps.DeltaX.
            ps.NumProfilePoints = 2001;
            ps.ProfileType = type;
            // The pseudo-Voigt mix, taken only by tests that ask for that profile type.
            ps.Eta = 0.5;
            return ps;
        }

        private static CDCrystalPattern PatternOf(params CDReflexion[] reflexions)
        {
            // Setting the reflexions directly skips the diffraction calculation, so the profile
            // depends only on the positions, intensities and widths given here.
            return new CDCrystalPattern(new CMCrystal { Reflexions = reflexions.ToList() });
        }

        private static CDReflexion Reflexion(int h, int k, int l, double d, double x, double relativeIntensity)
        {
            // Every reflexion is given a half width of 0.2°, which the width test measures as the
            // span of points at or above half the top.
            return new CDReflexion { H = h, K = k, L = l, DSpacing = d, TwoTheta = x, RelativeIntensity = relativeIntensity, HalfWidth = 0.2 };
        }

        [Fact]
        public void ADiffractedCrystalPatternPeaksAtItsStrongestReflexion()
        {
            CDPlotSpecs ps = Grid(ProfileType.PseudoVoigt);
            var crystal = new CMCrystal { A = 5.64, B = 5.64, C = 5.64, Alpha = 90, Beta = 90, Gamma = 90, SpaceGroupSymbol = "F m -3 m" };
            crystal.CalculateReciprocalCell();
            crystal.SetSites(new List<CDSite>
            {
                new CDSite(0, 0, 0, "Na1", new List<CDSiteOccupant> { new CDSiteOccupant("Na", 1) }),
                new CDSite(0.5, 0.5, 0.5, "Cl1", new List<CDSiteOccupant> { new CDSiteOccupant("Cl", 1) }),
            });
            crystal.DetectSpaceGroup();
            crystal.GenerateUnitCell();

            // A crystal set up from a cell and sites gives one profile point per grid point.
            IList<DataPoint> profile = new CDCrystalPattern(crystal).CalculateProfile(ps, true);

            Assert.Equal(2001, profile.Count);
            // The strongest peak is checked to one decimal place, ten times coarser than the grid
            // step.
            Assert.Equal(31.70, profile.OrderByDescending(p => p.Y).First().X, 1);
        }

        [Theory]
        [InlineData(ProfileType.Gaussian)]
        [InlineData(ProfileType.Lorentzian)]
        [InlineData(ProfileType.PseudoVoigt)]
        public void EachPeakHasItsIntensityAsAreaAndItsHalfWidthAtHalfMaximum(ProfileType type)
        {
            CDPlotSpecs ps = Grid(type);
            IList<DataPoint> profile = PatternOf(Reflexion(1, 1, 1, 3.0, 30, 100)).CalculateProfile(ps, false);

            DataPoint top = profile.OrderByDescending(p => p.Y).First();
            Assert.Equal(30, top.X, 6);
            // The area under the peak is taken as the sum of Y times the 0.01 step and must be
            // within 2% of the intensity, 100.
            Assert.Equal(100, profile.Sum(p => p.Y) * ps.DeltaX, 0.02 * 100);
            // The 1e-9 relative slack keeps points whose value sits exactly at half the top
            // despite rounding.
            List<DataPoint> above = profile.Where(p => p.Y >= top.Y / 2 * (1 - 1e-9)).ToList();
            // With the peak at 30, the first and last points at or above half height are 29.9 and
            // 30.1.
            Assert.Equal(0.2, above.Last().X - above.First().X, 6);
        }

        [Fact]
        public void AStickPutsTheWholeIntensityOnTheNearestPointAndPeaksOffTheGridAreLeftOut()
        {
            CDPlotSpecs ps = Grid(ProfileType.Delta);
            // 30.004 is nearer to grid point 30.00 than to 30.01, and 55 lies beyond the grid's
            // upper limit of 40, so only one stick appears.
            IList<DataPoint> profile = PatternOf(Reflexion(1, 1, 1, 3.0, 30.004, 100), Reflexion(2, 0, 0, 1.0, 55, 100)).CalculateProfile(ps, false);

            DataPoint stick = profile.Single(p => p.Y > 0);
            Assert.Equal(30, stick.X, 6);
            // The height times the step gives the intensity, so the stick is 100 / 0.01 = 10000
            // high.
            Assert.Equal(100, stick.Y * ps.DeltaX, 6);
        }

        [Fact]
        public void LabelsAreForReflexionsAboveTheThresholdWithTheTextChosen()
        {
            CDCrystalPattern pattern = PatternOf(Reflexion(1, 1, 1, 3.1, 28, 100), Reflexion(2, 0, 0, 2.7, 32, 30), Reflexion(2, 2, 0, 1.9, 47, 5));
            pattern.CalculateProfile(Grid(ProfileType.Gaussian), false);
            // With ShowLabels off there is no label list at all, rather than an empty one.
            Assert.Null(pattern.LabelsInRange(0, 90));

            pattern.ShowLabels = true;
            // As fractions the intensities are 1.0, 0.3 and 0.05, so only the third falls below
            // 0.1.
            pattern.LabelThreshold = 0.1;
            pattern.LabelDSpacing = true;
            pattern.LabelRelativeIntensity = true;
            List<CDPatternLabel> labels = pattern.LabelsInRange(0, 90);

            Assert.Equal(new[] { "(1 1 1)  •  d = 3.1000 Å  •  I = 100.0%", "(2 0 0)  •  d = 2.7000 Å  •  I = 30.0%" }, labels.Select(l => l.Text));
            // The label keeps the intensity as a fraction, 0.3, while its text shows it as a
            // percentage.
            Assert.Equal(0.3, labels[1].Intensity, 9);
            Assert.True(labels[0].Point.Y > labels[1].Point.Y && labels[1].Point.Y > 0);
            // Of the two labelled reflexions, only the one at 32° lies between 30 and 40.
            Assert.Single(pattern.LabelsInRange(30, 40));
        }

        [Fact]
        public void AMixtureAddsItsProfilesWeightedByTheirFractions()
        {
            CDPlotSpecs ps = Grid(ProfileType.Gaussian);
            IList<DataPoint> first = PatternOf(Reflexion(1, 1, 1, 3.0, 25, 100)).CalculateProfile(ps, false);
            IList<DataPoint> second = PatternOf(Reflexion(1, 1, 1, 2.5, 35, 100)).CalculateProfile(ps, false);
            // The Mixture panel sets the first child's fraction from an equal share to 0.25; with
            // the total locked the mixture balances the other to 0.75 before it is drawn again.
            List<double> fractions = new MixtureManager().Balance(new[] { 0.25, 0.5 }, 0);

            // The mixed profile reuses the children's x values.
            IList<DataPoint> mixture = CDMixturePattern.MixedProfile(ps, new[] { first, second }, fractions);

            Assert.Equal(first.Select(p => p.X), mixture.Select(p => p.X));
            // The peaks at 25 and 35 lie on opposite sides of 30, so splitting the area at 30
            // recovers each child's weighted area: 0.25 × 100 and 0.75 × 100.
            Assert.Equal(25, mixture.Sum(p => p.Y * ps.DeltaX * (p.X < 30 ? 1 : 0)), 0.5);
            Assert.Equal(75, mixture.Sum(p => p.Y * ps.DeltaX * (p.X > 30 ? 1 : 0)), 0.5);
        }

        [Fact]
        public void LockedFractionsKeepSummingToOne()
        {
            var manager = new MixtureManager();
            // A third pattern joins with an equal share; the others give up theirs in proportion.
            Assert.Equal(new[] { 0.4 * 2 / 3, 0.4, 1.0 / 3 }.Select(f => Math.Round(f, 12)), manager.Balance(new[] { 0.4, 0.6, 1.0 / 3 }, 2).Select(f => Math.Round(f, 12)));
            // One pattern leaves: the rest are scaled up.
            Assert.Equal(new[] { 0.4, 0.6 }, manager.Balance(new[] { 0.2, 0.3 }).Select(f => Math.Round(f, 12)));
            // A fraction set above one is kept at one; zero fractions share the rest equally.
            Assert.Equal(new[] { 1.0, 0, 0 }, manager.Balance(new[] { 1.5, 0.2, 0.3 }, 0));
            // The 0.5 left over is split equally between the two zero fractions.
            Assert.Equal(new[] { 0.5, 0.25, 0.25 }, manager.Balance(new[] { 0.5, 0, 0 }, 0));
            // A single pattern holds the whole mixture.
            Assert.Equal(new[] { 1.0 }, manager.Balance(new[] { 0.3 }, 0));

            manager.LockOccupancyTotal = false;
            // With the lock off, Balance returns the fractions as given.
            Assert.Equal(new[] { 0.2, 0.3 }, manager.Balance(new[] { 0.2, 0.3 }, 0));
        }
    }
}
