using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using DordaLio.Model;
using DordaLio.ViewModel.Refinement;

namespace DordaLio.ViewModel {
    /// <summary>
    /// The least-squares cycle of the refinement and the parameter sets it builds.
    /// </summary>
    public partial class VMRefinement {
        /// <summary>
        /// Whether an iteration of the running cycle has lowered χ²; a cycle that stops without
        /// one has failed.
        /// </summary>
        static bool cycleHasImproved = false;

        /// <summary>
        /// One Levenberg–Marquardt step over the included parameters. The first iteration of a
        /// cycle calculates the pattern and χ². Each iteration then builds the Jacobian, solves
        /// the damped normal equations and applies the shifts (each damped by its parameter and
        /// kept within its limits). A lower χ² keeps them and divides λ by 3; the cycle has
        /// converged once χ² falls by less than Settings.MinFractionalChi2Decrease, or after
        /// Settings.MaxNumberCycleIterations iterations. A higher χ² restores the values and
        /// doubles λ, until Settings.MaxNumberIterationsWithoutDecrease such iterations in a row
        /// or λ above kLambdaMax end the cycle: converged if an earlier iteration lowered χ²,
        /// RefinementCycleDecreasingChi2Failed if none did. With λ at 0 the step only builds the
        /// matrices that the errors and correlations are taken from, and changes nothing.
        /// </summary>
        private RefinementCycleStatus LeastSquaresIteration(out NSError error) {
            error = null;
            var weights = Weights.ToArray();
            var wasUpdating = Updating;
            // The values below change many times in a step; the edit handler must not
            // recalculate and replot for each.
            Updating = true;
            try {
                RefinementCycle = Marshal.PtrToStructure<RefinementMatrices>(RefinementCyclePtr);
                if (RefinementCycle.isFirstCycleIteration) {
                    numIterationsTotal = 0;
                    numIterationsWithoutImprovement = 0;
                    cycleHasImproved = false;
                    if (!RecalculateIntensities(out error)) {
                        return RefinementCycleStatus.RefinementCycleError;
                    }
                    var first = RefinementCycle;
                    first.chi2 = Chi2ForCalculatedPattern(weights);
                    first.isFirstCycleIteration = false;
                    UpdateRefinementCycle(first);
                }
                RecalculateJacobianAnalytically();
                if (!RefinementWrapper.solveNormalEquations(RefinementCyclePtr, weights)) {
                    error = RefinementError(RefinementErrorCode.RefinementMatrixIsSingularError);
                    return RefinementCycleStatus.RefinementCycleError;
                }
                if (RefinementCycle.lambda == 0) {
                    return RefinementCycleStatus.RefinementCycleConverged;
                }
                var shifts = RefinementWrapper.ReadMatrix(RefinementCycle.deltaParams);
                var oldValues = IncludedParameters.Select(p => p.Value).ToArray();
                var oldChi2 = RefinementCycle.chi2;
                for (var i = 0; i < IncludedParameters.Count; i++) {
                    IncludedParameters[i].UpdateValueWithShift(shifts[i, 0]);
                }
                numIterationsTotal++;
                var newChi2 = UpdateCrystalsAndRecalculateIntensities(out error) ? Chi2ForCalculatedPattern(weights) : double.NaN;
                var fit = RefinementCycle;
                if (newChi2 < oldChi2) {
                    fit.chi2 = newChi2;
                    fit.lambda = Math.Max(fit.lambda * kLambdaDown, kLambdaMin);
                    UpdateRefinementCycle(fit);
                    numIterationsWithoutImprovement = 0;
                    cycleHasImproved = true;
                    var smallDecrease = (oldChi2 - newChi2) / oldChi2 < Settings.MinFractionalChi2Decrease;
                    return smallDecrease || numIterationsTotal >= Settings.MaxNumberCycleIterations
                        ? RefinementCycleStatus.RefinementCycleConverged
                        : RefinementCycleStatus.RefinementCycleContinue;
                }
                for (var i = 0; i < IncludedParameters.Count; i++) {
                    IncludedParameters[i].Value = oldValues[i];
                }
                NSError notUsed;
                UpdateCrystalsAndRecalculateIntensities(out notUsed);
                fit.chi2 = Chi2ForCalculatedPattern(weights);
                fit.lambda = fit.lambda * kLambdaUp;
                UpdateRefinementCycle(fit);
                numIterationsWithoutImprovement++;
                if (numIterationsWithoutImprovement < Settings.MaxNumberIterationsWithoutDecrease && fit.lambda <= kLambdaMax &&
                    numIterationsTotal < Settings.MaxNumberCycleIterations) {
                    return RefinementCycleStatus.RefinementCycleContinue;
                }
                if (cycleHasImproved) {
                    return RefinementCycleStatus.RefinementCycleConverged;
                }
                error = error ?? RefinementErrorWithMessage("The refinement could not lower χ².",
                    "Try refining fewer parameters or starting from other values.");
                return RefinementCycleStatus.RefinementCycleDecreasingChi2Failed;
            }
            finally {
                Updating = wasUpdating;
            }
        }

        /// <summary>
        /// Stores the residuals of the calculated pattern in the matrices and returns their χ².
        /// </summary>
        private double Chi2ForCalculatedPattern(double[] weights) {
            RefinementWrapper.calculateResiduals(RefinementCyclePtr, ObservedY.ToArray(), CalculatedY.ToArray());
            return RefinementWrapper.calculateChi2(RefinementCycle.residuals, weights);
        }

        /// <summary>
        /// Makes the native profile and the observed arrays follow a new fitting range between
        /// cycles (the range of the profile unchanged, nothing is done): the profile's range, the points and weights in it, and the reflexions (whose
        /// smallest d-spacing follows the range), then the calculated curves.
        /// </summary>
        private void ChangeFittingRangeMidRefinement(double minX, double maxX) {
            if (ProfilePtr == IntPtr.Zero || RefinementObservedPattern == null || minX >= maxX ||
                (minX == Profile.minX && maxX == Profile.maxX)) {
                return;
            }
            var wasUpdating = Updating;
            Updating = true;
            MinX = minX;
            MaxX = maxX;
            Updating = wasUpdating;
            Profile.minX = minX;
            Profile.maxX = maxX;
            Marshal.StructureToPtr(Profile, ProfilePtr, false);
            NSError error = null;
            var prepared = PrepareArraysForObservedPattern(RefinementObservedPattern, minX, maxX);
            for (var i = 0; prepared && i < CrystalPtrs.Count; i++) {
                var crystal = Crystals[i];
                prepared = RefinementCrystalMultithread.diffractRefinementCrystal(CrystalPtrs[i], ref crystal, ProfilePtr, ref Profile);
                Crystals[i] = crystal;
            }
            if (prepared && RecalculateIntensities(out error)) {
                ReplotCalculatedPatternAfterRefinementCycle();
            }
            else {
                RemoveCalculatedPatterns();
            }
        }

        /// <summary>
        /// The stages of automatic refinement for the fractional coordinates: one stage per site
        /// that has a free coordinate, the strongest scatterer first (Σ occupancy × f(0) for
        /// X-rays, Σ occupancy × |b| for neutrons), each the site's parameter path. Null when no
        /// site has a free coordinate.
        /// </summary>
        private List<List<string>> AutoRefinementOrderForFractionalCoordinates() {
            var theSites = SiteFractionalCoordinatesForAllPhases();
            if (theSites == null) {
                return null;
            }
            var xRays = Profile.refinementType == RefinementType.kRefinementTypeConstantWavelengthXRays;
            var theRecords = new List<ParameterScatterRec>();
            foreach (var aSite in theSites) {
                var aCoordinate = aSite.Children?.OfType<CDRefinementSiteParameter>().FirstOrDefault();
                if (aCoordinate == null || !aSite.Children.Any(p => p.IsRefinable)) {
                    continue;
                }
                var site = Marshal.PtrToStructure<RefinementSite>(aCoordinate.Site);
                var strength = 0.0;
                var theOccupants = site.occupants == IntPtr.Zero ? new DynamicArrayRec() : Marshal.PtrToStructure<DynamicArrayRec>(site.occupants);
                for (var k = 0; k < theOccupants.count; k++) {
                    var occupantPtr = Marshal.ReadIntPtr(new IntPtr(((IntPtr)theOccupants.objects).ToInt64() + k * IntPtr.Size));
                    var occupant = Marshal.PtrToStructure<RefinementSiteOccupant>(occupantPtr);
                    if (occupant.asf == IntPtr.Zero) {
                        continue;
                    }
                    var asf = Marshal.PtrToStructure<RefinementAtomicScatteringFactor>(occupant.asf);
                    strength += occupant.occupancy * (xRays ? asf.xLo0 + asf.xLo1 + asf.xLo2 + asf.xLo3 + asf.xLo8 : Math.Abs(asf.b));
                }
                theRecords.Add(new ParameterScatterRec { dictKey = aSite.PrettyPath, scatterStrength = strength });
            }
            if (theRecords.Count < 1) {
                return null;
            }
            return theRecords.OrderByDescending(r => r.scatterStrength).Select(r => new List<string> { r.dictKey }).ToList();
        }

        /// <summary>
        /// The unit-cell parameters of a crystal, a, b, c, alpha, beta and gamma, bound to its
        /// fields and errors, and constrained by its crystal system: cubic a = b = c; tetragonal,
        /// trigonal and hexagonal a = b; rhombohedral a = b = c and α = β = γ; the angles that the
        /// system fixes are locked (monoclinic keeps free the angle that is not 90°); triclinic
        /// and unknown systems leave all six free.
        /// </summary>
        private List<CDRefinementParameter> CreateUnitCellParametersForCrystal(IntPtr crystalPtr, RefinementCrystal crystal) {
            if (crystalPtr == IntPtr.Zero) {
                return null;
            }
            var anErrorsPtr = RefinementWrapper.GetPointer<RefinementCrystal>(crystalPtr, "errors");
            var theNames = new[] { "a", "b", "c", "alpha", "beta", "gamma" };
            var parameters = new List<CDRefinementParameter>();
            for (var i = 0; i < theNames.Length; i++) {
                var aParameter = new CDRefinementParameter(theNames[i], RefinementWrapper.GetPointer<RefinementCrystal>(crystalPtr, theNames[i]),
                    RefinementWrapper.GetPointer<RefinementCrystalErrors>(anErrorsPtr, theNames[i] + "Error"));
                if (i < 3) {
                    aParameter.SetLimits(0.01, 1000.0);
                }
                else {
                    aParameter.SetLimits(1.0, 179.0);
                }
                parameters.Add(aParameter);
            }
            var a = parameters[0];
            var alpha = parameters[3];
            var theAngles = parameters.Skip(3).ToList();
            switch (crystal.crystalSystem) {
            case CDSpaceGroups.CrystalSystemCubic:
                TrackValueOf(a, parameters[1], parameters[2]);
                SetMode(CDParameterMode.kParameterModeLocked, theAngles);
                break;
            case CDSpaceGroups.CrystalSystemTetragonal:
            case CDSpaceGroups.CrystalSystemTrigonal:
            case CDSpaceGroups.CrystalSystemHexagonal:
                TrackValueOf(a, parameters[1]);
                SetMode(CDParameterMode.kParameterModeLocked, theAngles);
                break;
            case CDSpaceGroups.CrystalSystemRhombohedral:
                TrackValueOf(a, parameters[1], parameters[2]);
                TrackValueOf(alpha, parameters[4], parameters[5]);
                break;
            case CDSpaceGroups.CrystalSystemOrthorhombic:
                SetMode(CDParameterMode.kParameterModeLocked, theAngles);
                break;
            case CDSpaceGroups.CrystalSystemMonoclinic:
                var theCellAngles = new[] { crystal.alpha, crystal.beta, crystal.gamma };
                var theUniqueAngle = Array.FindIndex(theCellAngles, angle => Math.Abs(angle - 90.0) > TOLERANCE);
                SetMode(CDParameterMode.kParameterModeLocked, theAngles.Where((p, i) => i != (theUniqueAngle < 0 ? 1 : theUniqueAngle)).ToList());
                break;
            }
            PointCrystalParameters(parameters, crystalPtr);
            return parameters;
        }

        /// <summary>Makes the followers track the master's value, as the parameter links do.</summary>
        private static void TrackValueOf(CDRefinementParameter master, params CDRefinementParameter[] followers) {
            foreach (var aFollower in followers) {
                aFollower.Mode = CDParameterMode.kParameterModeTrackMasterValue;
                aFollower.LinkFactor = 1.0;
            }
            master.LinkedObjects = followers.ToList();
        }

        /// <summary>
        /// Runs the action on the UI thread, from the worker thread that runs the cycles. Kept out
        /// of the cycle itself, which then needs no WPF type to compile.
        /// </summary>
        private static void OnUIThread(Action action) {
            Application.Current.Dispatcher.Invoke(action);
        }
    }
}
