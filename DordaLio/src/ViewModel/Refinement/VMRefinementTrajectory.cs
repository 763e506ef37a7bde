using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;

namespace DordaLio.ViewModel.Refinement
{
    /// <summary>
    /// Singleton behind the refinement trajectory window: the χ² of each least-squares iteration,
    /// which VMRefinement publishes through RefinementTrajectoryEvent, and the goodness of fit and
    /// the residuals of each cycle, for the observed pattern being refined. The values are handed
    /// out as new arrays on each change, since the cycles run on a worker thread.
    /// </summary>
    public class VMRefinementTrajectory : INotifyPropertyChanged
    {
        public static VMRefinementTrajectory Instance { get; } = new VMRefinementTrajectory();

        private readonly List<double> chi2Values = new List<double>();
        private readonly List<double[]> cycleValues = new List<double[]>();
        private readonly object valuesLock = new object();

        private VMRefinementTrajectory()
        {
            ClearGraphCommand = new DelegateCommand(Clear);
            // Chi² values arrive newest first when a stack of them is published at once.
            ContainerLocator.Container.Resolve<IEventAggregator>().GetEvent<RefinementTrajectoryEvent>()
                .Subscribe(values => AddChi2Values(values.Reverse()), ThreadOption.PublisherThread, true);
        }

        /// <summary>The name of the pattern whose values are collected.</summary>
        public string PatternName { get; private set; }

        /// <summary>The χ² of each iteration, oldest first.</summary>
        public double[] Chi2Values { get; private set; } = new double[0];

        /// <summary>The goodness of fit, Rwp and Rexp of each cycle, oldest first.</summary>
        public double[][] CycleValues { get; private set; } = new double[0][];

        /// <summary>Clears the collected values and the graph.</summary>
        public ICommand ClearGraphCommand { get; }

        /// <summary>Starts collecting values for a pattern, or goes on with those collected for it.</summary>
        public void StartOrResumeDataCollection(string patternName)
        {
            if (PatternName != patternName)
            {
                Clear();
                PatternName = patternName;
                NotifyPropertyChanged(nameof(PatternName));
            }
        }

        /// <summary>
        /// Adds the figures of merit of a cycle: one run, or one that a redo brings back. An undo
        /// adds those of the cycle it goes back to, and then has its own removed
        /// (RemoveDataValues).
        /// </summary>
        public void UpdateValues(double goodnessOfFit, double weightedProfileResidual, double expectedProfileResidual)
        {
            lock (valuesLock)
            {
                cycleValues.Add(new[] { goodnessOfFit, weightedProfileResidual, expectedProfileResidual });
            }
            Publish();
        }

        /// <summary>
        /// Removes what a cycle that was undone added: its last count χ² values and its figures of
        /// merit, with those that the undo added for the cycle it went back to, which stand
        /// already; so the cycles that are kept remain.
        /// </summary>
        public void RemoveDataValues(int count)
        {
            lock (valuesLock)
            {
                chi2Values.RemoveRange(Math.Max(chi2Values.Count - count, 0), Math.Min(Math.Max(count, 0), chi2Values.Count));
                cycleValues.RemoveRange(Math.Max(cycleValues.Count - 2, 0), Math.Min(2, cycleValues.Count));
            }
            Publish();
        }

        private void AddChi2Values(IEnumerable<double> values)
        {
            lock (valuesLock)
            {
                chi2Values.AddRange(values);
            }
            Publish();
        }

        private void Clear()
        {
            lock (valuesLock)
            {
                chi2Values.Clear();
                cycleValues.Clear();
            }
            Publish();
        }

        private void Publish()
        {
            lock (valuesLock)
            {
                Chi2Values = chi2Values.ToArray();
                CycleValues = cycleValues.ToArray();
            }
            NotifyPropertyChanged(nameof(Chi2Values));
            NotifyPropertyChanged(nameof(CycleValues));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
