/*
 * Runs whole least-squares refinements of simulated powder patterns and checks the engine's
 * derivatives against finite differences. RefinementFixture fills an uninitialised VMRefinement's
 * private state by reflection. It simulates observed counts from the current parameters with √y
 * Gaussian noise, then frees parameter groups and calls LeastSquaresCycleWithOptions. The two
 * fixtures refine once in their constructors and are shared through IClassFixture, so their tests
 * read the state left by the last cycle. The other tests build profiles, reflexions and crystals
 * in unmanaged memory through RefinementWrapper and free them at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using CommonServiceLocator;
using DordaLio.Model;
using DordaLio.ViewModel;
using DordaLio.ViewModel.Refinement;
using Prism.Events;
using Prism.Ioc;
using Unity;
using Xunit;

namespace DordaLio.Tests
{
    /// <summary>
    /// A refinement through VMRefinement's own cycle, LeastSquaresCycleWithOptions as the Run
    /// Cycle command calls it (without the replot, which needs WPF). VMRefinement is loaded as
    /// PrepareForNewRefinement loads it, less the observed pattern (a WPF series): the observed
    /// points are set directly, simulated by the engine with a fixed pseudo-random counting noise.
    /// </summary>
    public abstract class RefinementFixture
    {
        /// <summary>
        /// No constructor runs, so every field a cycle reads must be set by Load; anything left out
        /// stays null or zero.
        /// </summary>
        public readonly VMRefinement Refinement = (VMRefinement)FormatterServices.GetUninitializedObject(typeof(VMRefinement));

        /// <summary>A crystal of a CIF, read by the program's importer.</summary>
        protected static CMCrystal Import(string cif)
        {
            // The import flag is not checked; Single throws unless the CIF yields exactly one
            // crystal.
            var setup = new ImporterSetup();
            setup.Import(".cif", cif, out bool imported);
            return setup.Crystals.Single();
        }

        /// <summary>A cubic crystal of two elements, the first at the origin and the second at the body centre, as a CIF gives it.</summary>
        protected static CMCrystal Cubic(string name, double a, string symbol, string first, double u1, string second, double u2)
        {
            // InvariantCulture writes the numbers with a decimal point. The sites are labelled
            // element plus "1" (Na1, Cl1, K1), which is how the tests find them.
            return Import(string.Format(System.Globalization.CultureInfo.InvariantCulture, "data_{0}\n_cell_length_a {1}\n_cell_length_b {1}\n_cell_length_c {1}\n_cell_angle_alpha 90\n" +
                "_cell_angle_beta 90\n_cell_angle_gamma 90\n_symmetry_space_group_name_H-M '{2}'\nloop_\n_atom_site_label\n_atom_site_type_symbol\n_atom_site_fract_x\n" +
                "_atom_site_fract_y\n_atom_site_fract_z\n_atom_site_U_iso_or_equiv\n{3}1 {3} 0 0 0 {4}\n{5}1 {5} 0.5 0.5 0.5 {6}\n", name, a, symbol, first, u1, second, u2));
        }

        /// <summary>
        /// Loads the phases as PrepareForNewRefinement does: the crystals (each added to the
        /// engine's array of crystals), the profile, the tables, the matrices and the parameters.
        /// </summary>
        protected void Load(List<double> x, List<string> names, params CMCrystal[] phases)
        {
            // A new container is made on each Load and installed in the process-wide locators,
            // which is one reason every refinement test class shares the "Container" collection.
            var container = new UnityContainer();
            var events = new EventAggregator();
            container.RegisterInstance<IEventAggregator>(events);
            var locator = new UnityServiceLocator(container);
            ServiceLocator.SetLocatorProvider(() => locator);
            ContainerLocator.SetContainerExtension(() => locator);

            // These change the shared CDPlotSpecs.Instance, not a clone, so they stay set for
            // whatever runs later in the process.
            CDPlotSpecs.Instance.SimulationType = SimulationType.XRD;
            CDPlotSpecs.Instance.Monochromatic = true;
            CDPlotSpecs.Instance.Lambda = 1.5406;
            // At most 30 iterations a cycle, stopping after 5 without a decrease; a fractional χ²
            // decrease below 1e-4 does not count as progress.
            Set("Settings", new CDRefinementSettingsRec { MaxNumberCycleIterations = 30, MaxNumberIterationsWithoutDecrease = 5, MinFractionalChi2Decrease = 1e-4 });
            Call("ClearRefinementFlags");
            Set("LogController", new VMRefinementResults());
            Set("RefinementTrajectoryEvent", events.GetEvent<RefinementTrajectoryEvent>());
            Set("RefinementCorrelationEvent", events.GetEvent<RefinementCorrelationEvent>());
            Refinement.SelectedProfile = "Gaussian";
            Refinement.MinX = x.First();
            Refinement.MaxX = x.Last();
            // A flat 100 counts stands in until Simulate replaces it; the weights are computed
            // from it meanwhile.
            SetObserved(x, x.Select(v => 100.0).ToList());

            // The engine array, the pointer list, the record list and the names list are all
            // filled in phase order, so index i refers to the same phase in each.
            IntPtr crystals = RefinementWrapper.makeDynamicArrayWithCapacity(phases.Length);
            var pointers = new List<IntPtr>();
            var records = new List<RefinementCrystal>();
            foreach (CMCrystal phase in phases)
            {
                var converted = RefinementBridge.ConvertCDCrystal(phase);
                RefinementWrapper.addObjectToDynamicArray(crystals, converted.Item1);
                pointers.Add(converted.Item1);
                records.Add(converted.Item2);
            }
            Set("CrystalsPtr", crystals);
            Set("UniqueCrystalNames", names);
            Set("CrystalPtrs", pointers);
            Set("Crystals", records);
            // SelectedProfile was set to "Gaussian" above, before this call. The profile
            // derivative table below is built from the profileType this call returns, so it must
            // come after.
            var profile = (Tuple<IntPtr, RefinementProfile>)Call("CreateRefinementProfile");
            Set("ProfilePtr", profile.Item1);
            Set("Profile", profile.Item2);
            Set("IncludedParameters", new List<CDRefinementParameter>());
            Set("ReflexionDerivativesPtr", RefinementWrapper.ReflexionDerivativesHashTable());
            Set("ProfileDerivativesPtr", RefinementWrapper.ProfileDerivativesHashTable(profile.Item2.profileType));
            Set("BackgroundDerivativesPtr", RefinementWrapper.BackgroundDerivativesHashTable());
            IntPtr matrices = RefinementWrapper.makeRefinementMatrices();
            Set("RefinementCyclePtr", matrices);
            // A managed copy of the matrices record is read from the pointer just made.
            Set("RefinementCycle", Marshal.PtrToStructure<RefinementMatrices>(matrices));
            // Refinement.Parameters is the list Simulate and the constructors later pass to
            // Update.
            Refinement.Parameters = (List<CDRefinementParameter>)Call("CreateAllParameters");
            Call("CreateLogParameters");
            // A new, empty undo stack for the cycles; the undo and trajectory tests step through
            // it.
            Set("RefinementTimeline", new RefinementStack());
        }

        /// <summary>The observed points: the pattern of the parameters as they stand, with counting noise.</summary>
        protected List<double> Simulate(List<double> x, int seed)
        {
            // Update writes the parameters to the engine and recomputes CalculatedY, which the
            // noise is added to.
            Update(Refinement.Parameters);
            var random = new Random(seed);
            // Each point is y + √y·g with g standard normal, clamped at zero. The fixed seed makes
            // the observed pattern the same on every run.
            var observed = ((List<double>)Get("CalculatedY")).Select(y => Math.Max(y + Math.Sqrt(y) * Gaussian(random), 0)).ToList();
            // SetObserved also recomputes the weights from the noisy counts and empties
            // CalculatedY, so the pattern must be recalculated with Update before CalculatedY is
            // read again.
            SetObserved(x, observed);
            return observed;
        }

        /// <summary>A cycle with these parameters set free (and those freed before).</summary>
        protected bool Cycle(params string[] paths)
        {
            // Group names such as "Scale" and "UnitCell" must be keys of ParameterDictionary just
            // as full paths are, or Parameter throws KeyNotFoundException.
            Call("SetControlStateOnForParameters", paths.Select(Parameter).ToList());
            return (bool)Call("LeastSquaresCycleWithOptions", true, false, false);
        }

        public CDRefinementParameter Parameter(string path)
        {
            return ((Dictionary<string, CDRefinementParameter>)Get("ParameterDictionary"))[path];
        }

        public object Get(string name)
        {
            // Looks for a non-public field first, then a property of either visibility. A field
            // that exists but holds null also falls through to the property lookup.
            return typeof(VMRefinement).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(Refinement)
                ?? typeof(VMRefinement).GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Refinement);
        }

        public object Call(string name, params object[] arguments)
        {
            // Only non-public instance methods are found, by name alone. An exception inside the
            // method comes back wrapped in TargetInvocationException.
            return typeof(VMRefinement).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Refinement, arguments);
        }

        private void Set(string name, object value)
        {
            // Uses the same lookup order as Get: the field if there is one, otherwise the
            // property.
            FieldInfo field = typeof(VMRefinement).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
            {
                field.SetValue(Refinement, value);
            }
            else
            {
                typeof(VMRefinement).GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(Refinement, value);
            }
        }

        /// <summary>The observed arrays as PrepareArraysForObservedPattern fills them.</summary>
        private void SetObserved(List<double> x, List<double> y)
        {
            Set("ObservedX", x);
            Set("ObservedY", y);
            Set("numObservedPoints", x.Count);
            // The background starts as zeros, one for each observed point.
            Set("BackgroundY", new double[x.Count]);
            Set("CalculatedY", new List<double>());
            // The weights come straight from the counts passed in, not from the ObservedY field.
            Set("Weights", Call("WeightsForPts", y, null, x.Count));
        }

        /// <summary>Writes the values to the engine and calculates the pattern, as an edit in the list does.</summary>
        protected void Update(List<CDRefinementParameter> parameters)
        {
            var arguments = new object[] { parameters, null };
            // The call must report success, or the setup stops here.
            Assert.True((bool)typeof(VMRefinement).GetMethod("UpdateCrystalsAndRecalculateIntensitiesForParameters", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Refinement, arguments));
        }

        private static double Gaussian(Random random)
        {
            // Box–Muller transform. 1 − NextDouble() lies in (0, 1], so the logarithm is never
            // taken of zero.
            return Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
        }
    }

    /// <summary>
    /// Rock salt simulated from a = 5.640 Å; the refinement starts from a = 5.60 Å and a scale of
    /// 0.8 of the true one, with the cell and the scale free, and runs a second cycle with the
    /// background constant B0 free as well.
    /// </summary>
    public class RockSaltRefinement : RefinementFixture
    {
        public readonly CMCrystal Salt;
        public readonly double RwpBefore;
        public readonly double[] CellAfterFirstCycle, CellAfterSecondCycle;
        public readonly bool[] Converged = new bool[2];

        public RockSaltRefinement()
        {
            Salt = Cubic("NaCl", 5.640, "F m -3 m", "Na", 0.015, "Cl", 0.012);
            // 3001 points at 0.02° steps run from 20° to 80°.
            var x = Enumerable.Range(0, 3001).Select(i => 20 + i * 0.02).ToList();
            Load(x, new List<string> { "NaCl" }, Salt);

            // The observed pattern: broader peaks (GW 0.09, a FWHM of 0.3°) on a background of 40 counts.
            Parameter("Instrument.GW").Value = 0.09;
            Parameter("Background.B0").Value = 40;
            // The true scale; the refinement later starts from 0.8e-3.
            Parameter("Scale.Scale").Value = 1e-3;
            // Seed 7 fixes the noise, so the cycles below see the same data on every run.
            List<double> observed = Simulate(x, 7);

            Parameter("UnitCell.a").Value = 5.60;
            Parameter("Scale.Scale").Value = 0.8e-3;
            // Needed because Simulate left CalculatedY empty; this puts the starting model's
            // pattern in it.
            Update(Refinement.Parameters);
            var calculated = (List<double>)Get("CalculatedY");
            var weights = (List<double>)Get("Weights");
            // Rwp = √(Σ w(o − c)² / Σ w o²) for the starting model; the rock-salt test expects the
            // refined Rwp to be under half of it.
            RwpBefore = Math.Sqrt(x.Select((v, i) => weights[i] * Math.Pow(observed[i] - calculated[i], 2)).Sum() / x.Select((v, i) => weights[i] * observed[i] * observed[i]).Sum());

            // Frees every Scale and UnitCell parameter; the second cycle adds B0 while these stay
            // free.
            Converged[0] = Cycle("Scale", "UnitCell");
            CellAfterFirstCycle = Cell();
            Converged[1] = Cycle("Background.B0");
            // The cell after each cycle is kept so the undo test can compare against it.
            CellAfterSecondCycle = Cell();
        }

        public double[] Cell()
        {
            return new[] { "a", "b", "c" }.Select(p => Parameter("UnitCell." + p).Value).ToArray();
        }
    }

    /// <summary>
    /// Rock salt and sylvite (KCl) together, simulated with a = 5.640 and 6.2917 Å, scales of 1e-3
    /// and 0.5e-3, and U(iso) 0.010 for Na1 (its file says 0.020). The refinement starts from
    /// a = 5.60 and 6.25 Å, frees the scales and cells, then Na1's U(iso) from 0.020.
    /// </summary>
    public class TwoPhaseRefinement : RefinementFixture
    {
        public readonly bool[] Converged = new bool[2];

        public TwoPhaseRefinement()
        {
            var x = Enumerable.Range(0, 3001).Select(i => 20 + i * 0.02).ToList();
            // Na1's U(iso) is 0.020 in this CIF, and the names are listed in the same order as the
            // phases.
            Load(x, new List<string> { "NaCl", "KCl" }, Cubic("NaCl", 5.640, "F m -3 m", "Na", 0.020, "Cl", 0.012), Cubic("KCl", 6.2917, "F m -3 m", "K", 0.020, "Cl", 0.015));
            // Data collection starts on the trajectory singleton before the cycles, so that it has
            // rows for them.
            VMRefinementTrajectory.Instance.StartOrResumeDataCollection("NaCl and KCl");
            Parameter("Instrument.GW").Value = 0.09;
            Parameter("Background.B0").Value = 40;
            // With two phases each path carries the phase name, as in "Scale.NaCl.Scale"; the
            // one-phase fixture uses "Scale.Scale".
            Parameter("Scale.NaCl.Scale").Value = 1e-3;
            Parameter("Scale.KCl.Scale").Value = 0.5e-3;
            Parameter("DisplacementParameters.NaCl.Na1").Value = 0.010;
            Simulate(x, 11);

            Parameter("UnitCell.NaCl.a").Value = 5.60;
            Parameter("UnitCell.KCl.a").Value = 6.25;
            // Set back to the file's value before refining, so the second cycle must recover the
            // simulated 0.010.
            Parameter("DisplacementParameters.NaCl.Na1").Value = 0.020;
            Update(Refinement.Parameters);
            Converged[0] = Cycle("Scale", "UnitCell");
            // Na1's U(iso) is freed while the scales and cells stay free from the first cycle.
            Converged[1] = Cycle("DisplacementParameters.NaCl.Na1");
        }
    }

    [Collection("Container")]
    public class TwoPhaseRefinementTests : IClassFixture<TwoPhaseRefinement>
    {
        private readonly TwoPhaseRefinement fit;

        public TwoPhaseRefinementTests(TwoPhaseRefinement fit)
        {
            this.fit = fit;
        }

        [Fact]
        public void EachPhaseRefinesBackToItsOwnCell()
        {
            Assert.True(fit.Converged[0] && fit.Converged[1]);
            foreach (var phase in new[] { Tuple.Create("NaCl", 5.640), Tuple.Create("KCl", 6.2917) })
            {
                CDRefinementParameter a = fit.Parameter("UnitCell." + phase.Item1 + ".a");
                // Within three standard errors of the simulated length, with 1e-4 Å of slack
                // added.
                Assert.InRange(a.Value, phase.Item2 - 3 * a.Error - 1e-4, phase.Item2 + 3 * a.Error + 1e-4);
            }
        }

        [Fact]
        public void TheRefinedCrystalCarriesItsRefinedUiso()
        {
            double refined = fit.Parameter("DisplacementParameters.NaCl.Na1").Value;
            Assert.InRange(refined, 0.008, 0.012);
            // As ReplotCalculatedPatternAfterRefinementCycle makes the refined crystal pattern.
            CMCrystal crystal = RefinementBridge.ConvertRefinementCrystal(((List<RefinementCrystal>)fit.Get("Crystals"))[0], (RefinementProfile)fit.Get("Profile"));
            CDSite na = crystal.Sites.Single(s => s.Label == "Na1");
            Assert.Equal(refined, na.ThermalEllipsoid.UIso, 12);
            // Cl1 was never freed, so it keeps the CIF's 0.012.
            Assert.Equal(0.012, crystal.Sites.Single(s => s.Label == "Cl1").ThermalEllipsoid.UIso, 12);
        }

        [Fact]
        public void EachPhaseWeighsItsScaleTimesItsCellMassAndVolume()
        {
            // Recomputes the derived PhaseWeight parameters from the current scales and cells
            // before they are read.
            fit.Call("UpdateLogParameters");
            // Four formula units a cell: NaCl 58.443 and KCl 74.551 g/mol.
            double[] szmv = { fit.Parameter("Scale.NaCl.Scale").Value * 4 * 58.443 * Math.Pow(fit.Parameter("UnitCell.NaCl.a").Value, 3),
                fit.Parameter("Scale.KCl.Scale").Value * 4 * 74.551 * Math.Pow(fit.Parameter("UnitCell.KCl.a").Value, 3) };
            // Each weight is S·Z·M·V over the sum for both phases, with Z = 4 and V = a³ for a
            // cubic cell.
            Assert.Equal(szmv[0] / szmv.Sum(), fit.Parameter("PhaseWeight.NaCl.PhaseWeight").Value, 4);
            Assert.Equal(szmv[1] / szmv.Sum(), fit.Parameter("PhaseWeight.KCl.PhaseWeight").Value, 4);
        }

        [Fact]
        public void TheTrajectoryShowsTheCyclesKeptAfterUndoAndRedo()
        {
            var trajectory = VMRefinementTrajectory.Instance;
            var timeline = (RefinementStack)fit.Get("RefinementTimeline");
            double[][] rows = trajectory.CycleValues;
            // One row for each of the fixture's two cycles.
            Assert.Equal(2, rows.Length);

            // As OnRevertToEarlierCycleCommand and OnRevertToLaterCycleCommand hand the cycles to the trajectory.
            var current = timeline.CurrentCycle;
            var earlier = timeline.LastCycle;
            trajectory.UpdateValues(earlier.GOF, earlier.Rwp, earlier.Rexp);
            // Drops the current cycle's points after the earlier cycle's figures are set, which
            // leaves only the first row.
            trajectory.RemoveDataValues(current.chi2.Count);
            Assert.Equal(new[] { rows[0] }, trajectory.CycleValues);
            var later = timeline.NextCycle;
            trajectory.UpdateValues(later.GOF, later.Rwp, later.Rexp);
            // Stepping forward restores both rows.
            Assert.Equal(rows, trajectory.CycleValues);
        }
    }

    [Collection("Container")]
    public class RefinementTests : IClassFixture<RockSaltRefinement>
    {
        private readonly RockSaltRefinement fit;

        public RefinementTests(RockSaltRefinement fit)
        {
            this.fit = fit;
        }

        [Fact]
        public void RockSaltCellRefinesFrom560To5640WithinItsErrorAndRwpFalls()
        {
            CDRefinementParameter a = fit.Parameter("UnitCell.a");
            Assert.True(fit.Converged[0]);
            // a.Error is the error after the second cycle, the state the fixture ends in.
            Assert.InRange(fit.CellAfterFirstCycle[0], 5.640 - 3 * a.Error, 5.640 + 3 * a.Error);
            // The standard error of a must lie between 1e-6 and 1e-3 Å.
            Assert.InRange(a.Error, 1e-6, 1e-3);
            // b and c follow a, as the cubic system ties them.
            Assert.Equal(fit.CellAfterFirstCycle[0], fit.CellAfterFirstCycle[1]);
            Assert.Equal(fit.CellAfterFirstCycle[0], fit.CellAfterFirstCycle[2]);
            var log = (VMRefinementResults)fit.Get("LogController");
            // The log holds the residual after the second cycle.
            Assert.True(log.WeightedProfileResidual < fit.RwpBefore / 2, log.WeightedProfileResidual + " vs " + fit.RwpBefore);
            // The noise is the counting noise of the weights, so the fit ends near its expected residual.
            Assert.InRange(log.GoodnessOfFit, 0.8, 1.3);
            // The engine's own crystal record must hold the refined a, read straight from its
            // pointer.
            Assert.Equal(fit.CellAfterSecondCycle[0], Marshal.PtrToStructure<RefinementCrystal>(((List<IntPtr>)fit.Get("CrystalPtrs"))[0]).a);
        }

        [Fact]
        public void UndoRestoresTheParametersOfTheCycleBeforeAndRedoThoseAfter()
        {
            var timeline = (RefinementStack)fit.Get("RefinementTimeline");
            CDRefinementParameter b0 = fit.Parameter("Background.B0");
            double b0After = b0.Value, errorAfter = b0.Error;
            Assert.True(fit.Converged[1]);

            // As OnRevertToEarlierCycleCommand and OnRevertToLaterCycleCommand step through the cycles.
            Assert.True(timeline.CanGoBackwards());
            // LastCycle restores the first cycle's state: the cell, B0 at its starting 40 and not
            // included.
            timeline.LastCycle.RestoreParameters();
            Assert.Equal(fit.CellAfterFirstCycle, fit.Cell());
            Assert.Equal(40, b0.Value);
            Assert.True(b0.Include == false);
            Assert.True(timeline.CanGoForwards());
            // Stepping forward restores the second cycle's values and errors. This leaves the
            // shared fixture where the other tests expect it.
            timeline.NextCycle.RestoreParameters();
            Assert.Equal(fit.CellAfterSecondCycle, fit.Cell());
            Assert.Equal(b0After, b0.Value);
            Assert.Equal(errorAfter, b0.Error);
            Assert.False(timeline.CanGoForwards());
            // The current cycle keeps a correlation matrix.
            Assert.NotEqual(IntPtr.Zero, timeline.CurrentCycle.correlationMatrix);
        }

        [Fact]
        public void ExportedResultsHoldEachRefinedParameterWithItsError()
        {
            var log = (VMRefinementResults)fit.Get("LogController");
            var text = new MemoryStream();
            // Disposing the writer flushes it and closes the stream. MemoryStream.ToArray still
            // works after that, and StreamWriter's default UTF-8 writes no byte order mark to
            // spoil the header match.
            using (var writer = new StreamWriter(text))
            {
                typeof(VMRefinementResults).GetMethod("WriteRefinedParametersToCSV", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(log, new object[] { writer });
            }
            string[] lines = System.Text.Encoding.UTF8.GetString(text.ToArray()).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("Parameter, Value", lines[0]);
            foreach (string path in new[] { "Scale.Scale", "UnitCell.a", "Background.B0" })
            {
                CDRefinementParameter parameter = fit.Parameter(path);
                // Each row is the quoted path and the quoted formatted value, joined by a comma
                // with no space, unlike the header.
                Assert.Contains("\"" + path + "\",\"" + parameter.FormattedValue + "\"", lines);
                // The error is non-zero, so the formatted value has the value(uncertainty) form.
                Assert.Contains("(", parameter.FormattedValue);
            }
            // The derived volume is exported too, although it was never freed.
            Assert.Contains(lines, line => line.StartsWith("\"UnitCell.Volume\","));
        }
        /// <summary>
        /// Each profile type's derivative functions, as the Jacobian looks them up by parameter
        /// name, against a central difference of its profile function, at points across a peak
        /// (below the asymmetry cutoff for constant wavelength). A zero shift moves the peak
        /// centre with it, and dtt1 and dtt2 move it by d and d².
        /// </summary>
        [Fact]
        public void EachProfileDerivativeAgreesWithAFiniteDifference()
        {
            // The constant-wavelength peak sits at 2θ = 2·asin(1.5406/7) + 0.02 ≈ 25.45°, and the
            // sample points span about 25.03–25.95°, all below this 30° cutoff.
            RefinementWrapper.SetAsymmetryCutoff2Theta(30);
            // The names are the keys of the derivative table. "Asymmetry" and "Zero" are read from
            // the fields asym and zero.
            string[] constantWavelength = { "GU", "GV", "GW", "LX", "LY", "Asymmetry", "Zero" };
            string[] timeOfFlight = { "sigma0", "sigma1", "sigma2", "gamma0", "gamma1", "gamma2", "alpha0", "alpha1", "beta0", "beta1", "Zero", "dtt1", "dtt2" };
            // Every field is written into every profile, whichever type it is.
            var fields = new Dictionary<string, double>
            {
                { "GU", 0.02 }, { "GV", -0.01 }, { "GW", 0.03 }, { "LX", 0.04 }, { "LY", 0.02 }, { "asym", 0.05 }, { "dtt1", 5000 }, { "dtt2", 2 },
                { "sigma0", 5 }, { "sigma1", 40 }, { "sigma2", 1 }, { "gamma0", 2 }, { "gamma1", 3 }, { "gamma2", 1 }, { "alpha0", 0.01 }, { "alpha1", 0.5 }, { "beta0", 0.03 }, { "beta1", 0.005 },
            };
            foreach (RefinementProfileType type in Enum.GetValues(typeof(RefinementProfileType)))
            {
                // Enum values from kRefinementTimeOfFlightProfile1 on are time-of-flight types.
                bool tof = type >= RefinementProfileType.kRefinementTimeOfFlightProfile1;
                IntPtr profile = tof
                    ? RefinementWrapper.makeRefinementProfile(RefinementType.kRefinementTypeTimeOfFlightNeutrons, RadiationType.Neutrons, type, 0, 1000, 20000)
                    : RefinementWrapper.makeRefinementProfile(RefinementType.kRefinementTypeConstantWavelengthXRays, RadiationType.XRays, type, 1.5406, 10, 100);
                foreach (KeyValuePair<string, double> field in fields)
                {
                    Write(profile, field.Key, field.Value);
                }
                // The zero differs by type: 3 for time of flight and 0.02° for constant
                // wavelength.
                Write(profile, "zero", tof ? 3 : 0.02);
                IntPtr reflexion = RefinementWrapper.makeReflexion();
                double d = tof ? 2 : 3.5;
                Write<RefinementReflexion>(reflexion, "dSpacing", d);
                // For time of flight the centre is dtt1·d + dtt2·d² + zero = 10000 + 8 + 3 =
                // 10011. Both kinds store the centre in twoTheta.
                double centre = tof ? 5000 * d + 2 * d * d + 3 : 2 * Math.Asin(1.5406 / (2 * d)) * 180 / Math.PI + 0.02;
                double width = tof ? 15 : 0.2;
                var profileFunction = Marshal.GetDelegateForFunctionPointer<RefinementWrapper.ProfileFuncDelegate>(RefinementWrapper.ProfileFuncForProfileType(type));
                IntPtr table = RefinementWrapper.ProfileDerivativesHashTable(type);
                foreach (string name in tof ? timeOfFlight : constantWavelength)
                {
                    IntPtr function = RefinementWrapper.pointerForKey(table, name);
                    // A name has a table entry only where the profile uses it. Time of flight uses
                    // gamma terms only in Profile2. Constant wavelength always uses Zero and
                    // Asymmetry, the G terms except in the Lorentzian profile, and the L terms
                    // except in the Gaussian one.
                    bool used = tof ? type == RefinementProfileType.kRefinementTimeOfFlightProfile2 || !name.StartsWith("gamma")
                        : name == "Zero" || name == "Asymmetry" || (name[0] == 'G' ? type != RefinementProfileType.kRefinementConstantWavelengthLorentzianProfile : type != RefinementProfileType.kRefinementConstantWavelengthGaussianProfile);
                    Assert.True(used == (function != IntPtr.Zero), type + " " + name);
                    if (!used)
                    {
                        continue;
                    }
                    var derivative = Marshal.GetDelegateForFunctionPointer<RefinementWrapper.ProfileDiffDelegate>(function);
                    string field = name == "Asymmetry" ? "asym" : name == "Zero" ? "zero" : name;
                    double value = RefinementWrapper.ToDouble(RefinementWrapper.GetPointer<RefinementProfile>(profile, field));
                    // The step is relative, 1e-6 of the value, with a floor of 1e-8 for small
                    // values.
                    double step = 1e-6 * Math.Max(Math.Abs(value), 1e-2);
                    // The peak centre moves with the parameter: by h for the zero, d·h for dtt1
                    // and d²·h for dtt2. Those derivatives include the peak's shift.
                    double move = name == "Zero" ? 1 : name == "dtt1" ? d : name == "dtt2" ? d * d : 0;
                    Func<double, double, double> shifted = (x, h) =>
                    {
                        Write(profile, field, value + h);
                        Write<RefinementReflexion>(reflexion, "twoTheta", centre + move * h);
                        double p = profileFunction(x, reflexion, profile);
                        // Restored after every evaluation, so each call starts from the unshifted
                        // profile and reflexion.
                        Write(profile, field, value);
                        Write<RefinementReflexion>(reflexion, "twoTheta", centre);
                        return p;
                    };
                    double[] points = new[] { -2.1, -0.9, -0.3, 0.4, 1.2, 2.5 }.Select(offset => centre + offset * width).ToArray();
                    double[] expected = points.Select(x => (shifted(x, step) - shifted(x, -step)) / (2 * step)).ToArray();
                    // The tolerance scales with the largest derivative along the peak, so points
                    // where the derivative is near zero are not held to an impossibly tight bound.
                    double tolerance = 1e-4 * expected.Max(e => Math.Abs(e));
                    for (int i = 0; i < points.Length; i++)
                    {
                        Assert.True(Math.Abs(derivative(points[i], IntPtr.Zero, reflexion, profile) - expected[i]) <= tolerance, type + " " + name + " at " + points[i]);
                    }
                }
                // The table, reflexion and profile are freed before the next type is built.
                RefinementWrapper.freeHashTable(table);
                Marshal.FreeHGlobal(reflexion);
                RefinementWrapper.freeRefinementProfile(profile);
            }
        }

        [Fact]
        public void AGaussianWidthThatIsNegativeInsideTheRangeIsRefused()
        {
            IntPtr profile = RefinementWrapper.makeRefinementProfile(RefinementType.kRefinementTypeConstantWavelengthXRays, RadiationType.XRays,
                RefinementProfileType.kRefinementConstantWavelengthGaussianProfile, 1.5406, 20, 80);
            // U tan²θ + V tanθ + W is positive at 20° and 80°, and least, −0.058, near 44.5°.
            Write(profile, "GU", 9.92);
            Write(profile, "GV", -8.12);
            Write(profile, "GW", 1.61);
            Assert.False(RefinementWrapper.ProfileParametersAreValid(profile, IntPtr.Zero));
            // The engine's error buffer, read as an ANSI string, names the angle of the minimum.
            Assert.Contains("44.5", Marshal.PtrToStringAnsi(RefinementWrapper.GetErrorBuffer()));
            // From 60° its least lies below the range.
            Write(profile, "minX", 60);
            Assert.True(RefinementWrapper.ProfileParametersAreValid(profile, IntPtr.Zero));
            // The profile is freed once both checks are done.
            RefinementWrapper.freeRefinementProfile(profile);
        }

        /// <summary>
        /// The intensity derivatives that the Jacobian takes from the engine (a site coordinate
        /// moved off its special position, Uiso, an occupancy, the crystal's scale and the cell
        /// length) against central differences of calculateIntensityForReflexion.
        /// </summary>
        [Fact]
        public void IntensityDerivativesAgreeWithFiniteDifferences()
        {
            // Converted afresh, so moving the site below leaves the fixture's engine crystal
            // untouched.
            IntPtr crystal = RefinementBridge.ConvertCDCrystal(fit.Salt).Item1;
            IntPtr profile = RefinementWrapper.makeRefinementProfile(RefinementType.kRefinementTypeConstantWavelengthXRays, RadiationType.XRays,
                RefinementProfileType.kRefinementConstantWavelengthGaussianProfile, 1.5406, 20, 80);
            // The first site and its first occupant, reached through the engine's dynamic arrays.
            IntPtr site = Marshal.ReadIntPtr(Marshal.PtrToStructure<DynamicArrayRec>(Marshal.PtrToStructure<RefinementCrystal>(crystal).sites).objects);
            RefinementSite siteRecord = Marshal.PtrToStructure<RefinementSite>(site);
            IntPtr occupant = Marshal.ReadIntPtr(Marshal.PtrToStructure<DynamicArrayRec>(siteRecord.occupants).objects);
            // Moves the first site off its special position by 0.03 and regenerates the unit cell
            // from the moved site.
            Write<RefinementSite>(site, "x", siteRecord.x + 0.03);
            RefinementWrapper.generateUnitCell(crystal);
            IntPtr table = RefinementWrapper.ReflexionDerivativesHashTable();
            var byCell = Marshal.GetDelegateForFunctionPointer<RefinementWrapper.DiffReflexionIntensityDelegate>(RefinementWrapper.pointerForKey(table, "a"));
            var byScale = Marshal.GetDelegateForFunctionPointer<RefinementWrapper.DiffReflexionIntensityDelegate>(RefinementWrapper.pointerForKey(table, "Scale"));
            IntPtr reflexion = RefinementWrapper.makeReflexion();
            foreach (int[] hkl in new[] { new[] { 1, 1, 1 }, new[] { 2, 0, 0 }, new[] { 3, 1, 1 }, new[] { 4, 2, 0 } })
            {
                // Recomputes the reciprocal cell, the metric tensor, the d-spacing from the
                // current a and the unit cell, so a change to any of the four fields reaches the
                // intensity. Multiplicity 8 is used for every hkl; both the difference and the
                // derivative see the same reflexion.
                Func<double> intensity = () =>
                {
                    RefinementWrapper.calculateReciprocalCell(crystal);
                    RefinementWrapper.calculateMetricTensor(crystal);
                    Marshal.StructureToPtr(new RefinementReflexion { h = hkl[0], k = hkl[1], l = hkl[2], multiplicity = 8, dSpacing = RefinementWrapper.dSpacingForHKL(crystal, hkl[0], hkl[1], hkl[2]) }, reflexion, false);
                    RefinementWrapper.generateUnitCell(crystal);
                    RefinementWrapper.calculateIntensityForReflexion(crystal, reflexion, profile);
                    return Marshal.PtrToStructure<RefinementReflexion>(reflexion).intensity;
                };
                // Each case is a label, the record holding the field, the field name and the
                // engine's analytic derivative.
                var cases = new List<Tuple<string, IntPtr, string, Func<double>>>
                {
                    Tuple.Create("x", site, "x", (Func<double>)(() => RefinementWrapper.DiffReflexionIntensityWrtSiteAxis(crystal, reflexion, profile, site, 0))),
                    Tuple.Create("Uiso", siteRecord.thermalEllipsoid, "uIso", (Func<double>)(() => RefinementWrapper.DiffReflexionIntensityWrtSiteIsotropicTempFactor(crystal, reflexion, profile, site, 0))),
                    Tuple.Create("occupancy", occupant, "occupancy", (Func<double>)(() => RefinementWrapper.DiffReflexionIntensityWrtSiteOccupancy(crystal, reflexion, profile, site, occupant))),
                    Tuple.Create("a", crystal, "a", (Func<double>)(() => byCell(crystal, reflexion, profile))),
                };
                foreach (var c in cases)
                {
                    // The field's address is chosen by which record the case holds; Uiso lives in
                    // the site's thermal ellipsoid record.
                    IntPtr field = c.Item2 == site ? RefinementWrapper.GetPointer<RefinementSite>(site, "x")
                        : c.Item2 == crystal ? RefinementWrapper.GetPointer<RefinementCrystal>(crystal, "a")
                        : c.Item2 == occupant ? RefinementWrapper.GetPointer<RefinementSiteOccupant>(occupant, "occupancy")
                        : RefinementWrapper.GetPointer<RefinementThermalEllipsoidUij>(c.Item2, "uIso");
                    double value = RefinementWrapper.ToDouble(field), step = 1e-6 * Math.Max(Math.Abs(value), 1e-2);
                    Marshal.WriteInt64(field, BitConverter.DoubleToInt64Bits(value + step));
                    double up = intensity();
                    Marshal.WriteInt64(field, BitConverter.DoubleToInt64Bits(value - step));
                    double down = intensity();
                    Marshal.WriteInt64(field, BitConverter.DoubleToInt64Bits(value));
                    // Computed at the restored value, which also leaves the reflexion as it was
                    // before the analytic derivative is taken.
                    double centre = intensity();
                    double expected = (up - down) / (2 * step);
                    // The tolerance is 1e-5·|I|/max(|value|, 0.01), plus 1e-6 of the expected
                    // value.
                    Assert.True(Math.Abs(c.Item4() - expected) <= 1e-5 * Math.Abs(centre / Math.Max(Math.Abs(value), 1e-2)) + 1e-6 * Math.Abs(expected), c.Item1 + " " + string.Join("", hkl) + ": " + c.Item4() + " vs " + expected);
                }
                intensity();
                // The intensity is linear in the scale, so the scale derivative times the scale
                // must give the intensity back.
                Assert.Equal(Marshal.PtrToStructure<RefinementReflexion>(reflexion).intensity, byScale(crystal, reflexion, profile) * Marshal.PtrToStructure<RefinementCrystal>(crystal).scale, 6);
            }
            // The table, profile and crystal are freed once all four reflexions are checked.
            RefinementWrapper.freeHashTable(table);
            RefinementWrapper.freeRefinementProfile(profile);
            RefinementWrapper.freeRefinementCrystal(crystal);
        }

        /// <summary>
        /// The Uij codes that the site symmetry gives, as CDRefinementDisplacementParameter reads
        /// them: at the origin of F m-3m (m-3m) U11 = U22 = U33 and no off-diagonal term; moved
        /// along a (4mm about a) U11 is free and U22 = U33.
        /// </summary>
        [Fact]
        public void SiteSymmetryConstrainsTheDisplacementTensor()
        {
            IntPtr crystal = RefinementBridge.ConvertCDCrystal(fit.Salt).Item1;
            IntPtr site = Marshal.ReadIntPtr(Marshal.PtrToStructure<DynamicArrayRec>(Marshal.PtrToStructure<RefinementCrystal>(crystal).sites).objects);
            var codes = new int[6];
            // The codes go into a six-element array, one per Uij term.
            Assert.True(RefinementWrapper.TemperatureConstraintsForASite(crystal, site, codes));
            Assert.Equal(new[] { 1, 1, 1, 0, 0, 0 }, codes);
            Write<RefinementSite>(site, "x", Marshal.PtrToStructure<RefinementSite>(site).x + 0.1);
            Assert.True(RefinementWrapper.TemperatureConstraintsForASite(crystal, site, codes));
            // Moving x by 0.1 turns the first code to −1.
            Assert.Equal(new[] { -1, 1, 1, 0, 0, 0 }, codes);
            // A five-element array is refused, and the call returns false.
            Assert.False(RefinementWrapper.TemperatureConstraintsForASite(crystal, site, new int[5]));
            RefinementWrapper.freeRefinementCrystal(crystal);
        }

        private static void Write(IntPtr profile, string field, double value)
        {
            Write<RefinementProfile>(profile, field, value);
        }

        private static void Write<T>(IntPtr record, string field, double value)
        {
            // Writes the double's exact bit pattern at the address of the named field in a record
            // of type T.
            Marshal.WriteInt64(RefinementWrapper.GetPointer<T>(record, field), BitConverter.DoubleToInt64Bits(value));
        }
    }
}
