using System;
using System.Windows.Input;

namespace DordaLio.ViewModel.Refinement
{
    /// <summary>
    /// Singleton behind the refinement trajectory window: the goodness of fit and the residuals
    /// of each cycle, for the observed pattern being refined.
    /// </summary>
    public class VMRefinementTrajectory
    {
        public static VMRefinementTrajectory Instance { get; } = new VMRefinementTrajectory();

        private VMRefinementTrajectory()
        {
        }

        /// <summary>Clears the collected values and the graph.</summary>
        public ICommand ClearGraphCommand
        {
            get { throw new NotImplementedException(RefinementWrapper.RefinementEngineIssue); }
        }

        /// <summary>Starts collecting values for a pattern, or goes on with those collected for it.</summary>
        public void StartOrResumeDataCollection(string patternName)
        {
            throw new NotImplementedException(RefinementWrapper.RefinementEngineIssue);
        }

        /// <summary>Adds the figures of merit of a cycle.</summary>
        public void UpdateValues(double goodnessOfFit, double weightedProfileResidual, double expectedProfileResidual)
        {
            throw new NotImplementedException(RefinementWrapper.RefinementEngineIssue);
        }

        /// <summary>Removes the last count values.</summary>
        public void RemoveDataValues(int count)
        {
            throw new NotImplementedException(RefinementWrapper.RefinementEngineIssue);
        }
    }
}
