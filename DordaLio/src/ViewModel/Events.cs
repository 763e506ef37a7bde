using System;
using System.Collections.Generic;
using DordaLio.Model;
using DordaLio.ViewModel.Refinement;
using Prism.Events;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// Prism event. Subscribers receive the new values of the refinement's figures of merit.
    /// </summary>
    public class RefinementTrajectoryEvent : PubSubEvent<double[]>
    {
    }

    /// <summary>
    /// Prism event. Subscribers receive the correlation matrix and the parameters it is for.
    /// </summary>
    public class RefinementCorrelationEvent : PubSubEvent<Tuple<IntPtr, List<CDRefinementParameter>>>
    {
    }

    /// <summary>
    /// Prism event. The correlation matrix is gone.
    /// </summary>
    public class ClearRefinementCorrelationEvent : PubSubEvent
    {
    }

    /// <summary>
    /// Prism event. The simulation type changed.
    /// </summary>
    public class SimulationTypeEvent : PubSubEvent
    {
    }

    /// <summary>
    /// Prism event. The plot must be drawn again.
    /// </summary>
    public class RequestReplotEvent : PubSubEvent
    {
    }

    /// <summary>
    /// Prism event. Subscribers receive a pattern to add to the plot.
    /// </summary>
    public class AddPatternEvent : PubSubEvent<CDPattern>
    {
    }

    /// <summary>
    /// Prism event. Subscribers receive a pattern to remove from the plot.
    /// </summary>
    public class RemovePatternEvent : PubSubEvent<CDPattern>
    {
    }

    /// <summary>
    /// Prism event. Subscribers receive the path of a file to load.
    /// </summary>
    public class LoadPathEvent : PubSubEvent<string>
    {
    }

    /// <summary>
    /// Prism event. The peak positions of the observed pattern must be found.
    /// </summary>
    public class FindPeakPositionsEvent : PubSubEvent
    {
    }
}
