using System;
using System.Collections.Generic;
using DordaLio.ViewModel.Refinement;

namespace DordaLio.ViewModel {
    /// <summary>
    /// The least-squares cycle of the refinement and the parameter sets it builds.
    /// </summary>
    public partial class VMRefinement {
        /// <summary>
        /// One damped least-squares step over the included parameters.
        /// </summary>
        private RefinementCycleStatus LeastSquaresIteration(out NSError error) {
            throw new NotImplementedException(RefinementWrapper.RefinementEngineIssue);
        }

        /// <summary>
        /// Makes the native profile and the observed arrays follow a new fitting range between
        /// cycles.
        /// </summary>
        private void ChangeFittingRangeMidRefinement(double minX, double maxX) {
            throw new NotImplementedException(RefinementWrapper.RefinementEngineIssue);
        }

        /// <summary>
        /// The stages of automatic refinement for the fractional coordinates, each a list of
        /// parameter paths; null when coordinates are not refined automatically.
        /// </summary>
        private List<List<string>> AutoRefinementOrderForFractionalCoordinates() {
            throw new NotImplementedException(RefinementWrapper.RefinementEngineIssue);
        }

        /// <summary>
        /// The unit-cell parameters of a crystal, constrained by its crystal system.
        /// </summary>
        private List<CDRefinementParameter> CreateUnitCellParametersForCrystal(IntPtr crystalPtr, RefinementCrystal crystal) {
            throw new NotImplementedException(RefinementWrapper.RefinementEngineIssue);
        }
    }
}
