/*
 * Exercises the crystal model and its view model. Rock salt is built from two sites and
 * recalculated after changes of wavelength, cell and occupancy. The tests also check how each
 * crystal system ties its cell parameters and how a locked site rescales its occupants. The
 * scattering factor table is edited, saved, reverted and reset against a temporary file, in a
 * collection of its own with parallel runs switched off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DordaLio.Model;
using DordaLio.ViewModel;
using Xunit;

namespace DordaLio.Tests
{
    /// <summary>Simulation settings, crystal editing and the scattering factors.</summary>
    public class SimulationTests
    {
        /// <summary>Rock salt in a crystal pattern, calculated as the program calculates an imported one.</summary>
        private static CDCrystalPattern RockSalt(CDPlotSpecs ps)
        {
            // The steps run in the order the program uses: reciprocal cell, sites with Na at the
            // origin and Cl at (½, ½, ½), space group, unit cell, then the diffraction.
            var crystal = new CMCrystal { A = 5.64, B = 5.64, C = 5.64, Alpha = 90, Beta = 90, Gamma = 90, SpaceGroupSymbol = "F m -3 m" };
            crystal.CalculateReciprocalCell();
            crystal.SetSites(new[] { ("Na", 0.0), ("Cl", 0.5) }.Select(s => new CDSite(s.Item2, s.Item2, s.Item2, s.Item1 + "1", new List<CDSiteOccupant> { new CDSiteOccupant(s.Item1, 1) })).ToList());
            crystal.DetectSpaceGroup();
            crystal.GenerateUnitCell();
            var pattern = new CDCrystalPattern(crystal);
            pattern.RecalculateDiffraction(ps, false, false);
            return pattern;
        }

        private static CDReflexion Find(CDCrystalPattern pattern, int h, int k, int l)
        {
            // Matches a reflexion by its absolute indices sorted from largest down, so 200, 020
            // and 0-20 all match Find(pattern, 2, 0, 0), and the first in the list is taken. The
            // indices passed must already be in descending order.
            return pattern.Crystal.Reflexions.First(r => new[] { Math.Abs(r.H), Math.Abs(r.K), Math.Abs(r.L) }.OrderByDescending(i => i).SequenceEqual(new[] { h, k, l }));
        }

        [Fact]
        public void ChangingTheWavelengthMovesTheReflexions()
        {
            CDPlotSpecs ps = CDPlotSpecs.Instance.Clone();
            CDCrystalPattern salt = RockSalt(ps);
            Assert.Equal(31.70, Find(salt, 2, 0, 0).TwoTheta, 2);

            // What the main window does on a change of the settings.
            ps.Lambda = 0.70930;
            salt.RecalculateDiffraction(ps, false, false);

            // d(200) is a / 2 = 5.64 / 2 = 2.82 whatever the wavelength. Bragg's law then gives 2θ
            // = 2 asin(0.7093 / 5.64), about 14.45°.
            CDReflexion r200 = Find(salt, 2, 0, 0);
            Assert.Equal(2.82, r200.DSpacing, 4);
            Assert.Equal(2 * Math.Asin(0.7093 / (2 * 2.82)) * 180 / Math.PI, r200.TwoTheta, 3);
            Assert.True(salt.Crystal.Reflexions.Count > 20);
        }

        [Fact]
        public void ACellEditKeepsTheCubicMetricAndRestoringGivesTheOriginalCellBack()
        {
            CDPlotSpecs ps = CDPlotSpecs.Instance.Clone();
            var crystal = new VMCrystal(RockSalt(ps), ps, true);

            // In a cubic cell, setting a ties b and c to it, so d(200) becomes 5.80 / 2 = 2.90.
            crystal.A = 5.80;
            Assert.Equal(new[] { 5.80, 5.80, 5.80 }, new[] { crystal.A, crystal.B, crystal.C });
            Assert.Equal(2.90, Find(crystal.Pattern, 2, 0, 0).DSpacing, 4);

            crystal.RestoreOriginalCell();
            Assert.Equal(new[] { 5.64, 5.64, 5.64, 90, 90, 90 }, new[] { crystal.A, crystal.B, crystal.C, crystal.Alpha, crystal.Beta, crystal.Gamma });
            Assert.Equal(2.82, Find(crystal.Pattern, 2, 0, 0).DSpacing, 4);
            // The volume of the restored cubic cell is 5.64³ ≈ 179.41.
            Assert.Equal(5.64 * 5.64 * 5.64, crystal.Volume, 6);
        }

        [Fact]
        public void EachCrystalSystemTiesAndFixesItsOwnCellParameters()
        {
            var quartz = new CMCrystal { A = 4.91, B = 4.91, C = 5.40, Alpha = 90, Beta = 90, Gamma = 120, SpaceGroupSymbol = "P 32 2 1" };
            quartz.CalculateReciprocalCell();
            // Parameter indices run 0 to 5 for a, b, c, alpha, beta, gamma. In this hexagonal
            // cell, b drags a along and gamma stays fixed at 120.
            quartz.SetCellParameter(1, 5.0, true);
            quartz.SetCellParameter(5, 100, true);
            Assert.Equal(new[] { 5.0, 5.0, 5.40, 90, 90, 120 }, new[] { quartz.A, quartz.B, quartz.C, quartz.Alpha, quartz.Beta, quartz.Gamma });

            var monoclinic = new CMCrystal { A = 5, B = 6, C = 7, Alpha = 90, Beta = 100, Gamma = 90, SpaceGroupSymbol = "P 1 21/c 1" };
            // In the monoclinic cell beta may change, but alpha stays at 90.
            monoclinic.SetCellParameter(4, 105, true);
            monoclinic.SetCellParameter(3, 80, true);
            Assert.Equal(new[] { 90, 105, 90.0 }, new[] { monoclinic.Alpha, monoclinic.Beta, monoclinic.Gamma });

            // Without the symmetry kept, an edit changes that parameter alone.
            quartz.SetCellParameter(0, 4.0, false);
            quartz.SetCellParameter(5, 100, false);
            Assert.Equal(new[] { 4.0, 5.0, 100 }, new[] { quartz.A, quartz.B, quartz.Gamma });
        }

        [Fact]
        public void AnOccupancyEditChangesTheIntensitiesAsTheStructureFactorSays()
        {
            CDPlotSpecs ps = CDPlotSpecs.Instance.Clone();
            var crystal = new VMCrystal(RockSalt(ps), ps, false);
            double before = Find(crystal.Pattern, 1, 1, 1).Intensity / Find(crystal.Pattern, 2, 0, 0).Intensity;

            // Halving the Na occupancy changes the structure factors of both reflexions, as
            // checked below.
            crystal.Sites.First(s => s.Label == "Na1").Occupants = new List<CDSiteOccupant> { new CDSiteOccupant("Na", 0.5) };

            // F(hkl) of the face-centred cell: 4(fCl − fNa/2) for 111, 4(fCl + fNa/2) for 200.
            foreach (int[] hkl in new[] { new[] { 1, 1, 1 }, new[] { 2, 0, 0 } })
            {
                CDReflexion r = Find(crystal.Pattern, hkl[0], hkl[1], hkl[2]);
                // s is 1 / (2d), the argument of XRayFactor; for 111, d = 5.64 / √3 ≈ 3.256 and s
                // ≈ 0.154. Only 111 takes the minus sign.
                double s = 1 / (2 * r.DSpacing), sign = hkl[0] == 1 ? -1 : 1;
                double f = 4 * (VMScatteringFactors.FactorForSymbol("Cl").XRayFactor(s) + sign * 0.5 * VMScatteringFactors.FactorForSymbol("Na").XRayFactor(s));
                // Compared with the magnitude of the calculated F, to one decimal place.
                Assert.Equal(Math.Abs(f), Math.Sqrt(r.FReal * r.FReal + r.FImag * r.FImag), 1);
            }
            double after = Find(crystal.Pattern, 1, 1, 1).Intensity / Find(crystal.Pattern, 2, 0, 0).Intensity;
            // Less Na shrinks the subtraction in F(111) and the sum in F(200), so the ratio rises.
            Assert.True(after > before, string.Format("I111/I200 {0} before, {1} after", before, after));
        }

        [Fact]
        public void ALockedSiteKeepsItsTotalOccupancy()
        {
            // The site's total of 0.8 is locked, so two occupants of 1 each are scaled down to 0.8
            // / 2 = 0.4.
            var site = new CDSite(0, 0, 0, "M1", new List<CDSiteOccupant> { new CDSiteOccupant("Fe", 0.8) }) { LockOccupancyTotal = true };
            site.SetOccupants(new List<CDSiteOccupant> { new CDSiteOccupant("Fe", 1), new CDSiteOccupant("Mg", 1) });
            Assert.Equal(new[] { 0.4, 0.4 }, site.Occupants.Select(o => o.Occupancy));

            site.LockOccupancyTotal = false;
            site.SetOccupants(new List<CDSiteOccupant> { new CDSiteOccupant("Fe", 1), new CDSiteOccupant("Mg", 1) });
            // Unlocked, the occupancies are kept as given and sum to 2.
            Assert.Equal(2, site.Occupants.Sum(o => o.Occupancy));
        }

    }

    /// <summary>Runs alone, after the others: it changes the one factor table that they read.</summary>
    [CollectionDefinition("Scattering factor table", DisableParallelization = true)]
    public class ScatteringFactorTableCollection
    {
    }

    [Collection("Scattering factor table")]
    public class ScatteringFactorEditingTests
    {
        [Fact]
        public void ACustomScatteringFactorIsSavedRevertedAndResetToTheDefaults()
        {
            VMScatteringFactors factors = VMScatteringFactors.Instance;
            string path = VMScatteringFactors.CustomFactorsPath;
            // The custom factor file is redirected to a fresh random folder under the temporary
            // path. The finally block puts the old path back and refills the table.
            VMScatteringFactors.CustomFactorsPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "ScatteringFactors.txt");
            try
            {
                int changes = 0;
                // Counts only notifications for the ScatteringFactors property.
                factors.PropertyChanged += (o, e) => changes += e.PropertyName == nameof(factors.ScatteringFactors) ? 1 : 0;
                // Starting from a reset table gives a known count and the default B of Xe to
                // compare against later.
                factors.ResetFactoryCommand.Execute(null);
                int count = factors.ScatteringFactors.Count;
                double xenon = VMScatteringFactors.FactorForSymbol("Xe").B;

                factors.EditFactorsCommand.Execute(null);
                factors.ScatteringFactors.Add(new CDAtomicScatteringFactor { Symbol = "Qz", Mass = 50, HasXLo = true, XLo0 = 20, XLo4 = 10 });
                VMScatteringFactors.FactorForSymbol("Xe").B = 1.5;
                factors.SaveFactorsCommand.Execute(null);
                // Two lines are expected, matching the two factors changed: Qz added and Xe
                // edited.
                Assert.Equal(2, File.ReadAllLines(VMScatteringFactors.CustomFactorsPath).Length);
                Assert.False(factors.IsEditing);

                // Saved factors stand in the table as it is filled again.
                factors.ResetFactoryCommand.Execute(null);
                Assert.Equal(count + 1, factors.ScatteringFactors.Count);
                Assert.Equal(20, VMScatteringFactors.FactorForSymbol("Qz").XRayFactor(0), 6);
                Assert.Equal(1.5, VMScatteringFactors.FactorForSymbol("Xe").B);

                // A default atom is reverted, not deleted; a custom one is deleted.
                factors.SelectedFactor = VMScatteringFactors.FactorForSymbol("Xe");
                // Deleting a default atom is refused, so Xe stays in the table and RevertFactor
                // brings back its default B.
                factors.DeleteCustomAtomCommand.Execute(null);
                factors.RevertFactorCommand.Execute(null);
                Assert.Equal(xenon, VMScatteringFactors.FactorForSymbol("Xe").B);
                factors.SelectedFactor = VMScatteringFactors.FactorForSymbol("Qz");
                factors.DeleteCustomAtomCommand.Execute(null);
                Assert.Null(VMScatteringFactors.FactorForSymbol("Qz"));
                Assert.Equal(count, factors.ScatteringFactors.Count);

                // Undo brings back the deleted custom atom, so RevertAll has one to remove;
                // RevertAll also deletes the custom file.
                factors.UndoFactorCommand.Execute(null);
                Assert.NotNull(VMScatteringFactors.FactorForSymbol("Qz"));
                factors.RevertAllFactorsCommand.Execute(null);
                Assert.Null(VMScatteringFactors.FactorForSymbol("Qz"));
                Assert.Equal(xenon, VMScatteringFactors.FactorForSymbol("Xe").B);
                Assert.False(File.Exists(VMScatteringFactors.CustomFactorsPath));
                // Each change but the refused deletion told the main window to calculate the patterns again.
                Assert.Equal(7, changes);
            }
            finally
            {
                VMScatteringFactors.CustomFactorsPath = path;
                // Refilled after the path is restored, so later tests read the table from the
                // usual file.
                factors.ResetFactoryCommand.Execute(null);
            }
        }
    }
}
