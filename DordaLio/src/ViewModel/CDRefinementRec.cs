/*
 * Plain data holders for a refinement run: flags for cancelling, running, user edits and invalid
 * parameters, and limits on iterations and on the minimum fractional chi-squared decrease.
 */
using System;

namespace DordaLio.ViewModel {
    public class CDRefinementFlagsRec {
        public Boolean CancelRefinementFlag { get; set; }
        public Boolean IsRefinementRunningFlag { get; set; }
        public Boolean UserDidBeginEditingFlag { get; set; }
        public Boolean InvalidParametersFlag { get; set; }
    }

    public class CDRefinementSettingsRec {
        public int MaxNumberIterationsWithoutDecrease { get; set; }
        public int MaxNumberCycleIterations { get; set; }
        public double MinFractionalChi2Decrease { get; set; }
    }
}
