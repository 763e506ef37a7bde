using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Prism.Ioc;

namespace DordaLio.ViewModel.Refinement
{
    /// <summary>
    /// Singleton that holds its own copy of the native correlation matrix and its parameter list
    /// while no view is attached, and forwards updates and clear requests to the view once one is
    /// set.
    /// </summary>
    public class VMRefinementCorrelation : INotifyPropertyChanged
    {
        #region Properties

        public static VMRefinementCorrelation Instance { get { return instance; } }
        /// <summary>
        /// Built on first use of the type, so outside design mode the Prism container must already
        /// be set up by then.
        /// </summary>
        private static readonly VMRefinementCorrelation instance = new VMRefinementCorrelation();

        /// <summary>
        /// The currently stored native pointer for the correlation matrix.
        /// As there is no way to tell sub views if their HWND already has a value, this can ensure
        /// that HWNDs are not lost when collapsing/expanding sub panels.
        /// </summary>
        private IntPtr StoredCorrelationMatrix;
        /// <summary>
        /// The currently stored list of parameters for the correlation matrix.
        /// Used to ensure sub views know what parameters are included even if they were
        /// expanded or collapsed, which otherwise destroys the HWND.
        /// </summary>
        private List<CDRefinementParameter> StoredIncludedParameters;
        /// <summary>
        /// Guards the stored matrix and parameters against concurrent event handlers.
        /// </summary>
        private readonly object storedLock = new object();

        private IRefinementCorrelationView _correlationView;
        /// <summary>
        /// The view for displaying the refinement correlation matrix.
        /// </summary>
        public IRefinementCorrelationView CorrelationView {
            get { return _correlationView; }
            set {
                if (Equals(_correlationView, value)) return;

                _correlationView = value;
                NotifyPropertyChanged();
            }
        }

        #endregion
        #region Constructors

        private VMRefinementCorrelation() {
            // In design mode there is no container to resolve from, so events are not subscribed.
            if(!System.ComponentModel.DesignerProperties.GetIsInDesignMode(new System.Windows.DependencyObject())) {
                var eventAggregator = Prism.Ioc.ContainerLocator.Container.Resolve<Prism.Events.IEventAggregator>();
                // Handlers run on a background thread and the subscription is kept alive by a
                // strong reference for the life of the singleton.
                eventAggregator.GetEvent<RefinementCorrelationEvent>().Subscribe(o => this.RequestUpdateForMatrix(o.Item1, o.Item2), Prism.Events.ThreadOption.BackgroundThread, true);
                eventAggregator.GetEvent<ClearRefinementCorrelationEvent>().Subscribe(() => this.RequestClearCorrelationMatrix(), Prism.Events.ThreadOption.BackgroundThread, true);
            }

            // Zero means nothing is stored; the update path checks for it before freeing.
            StoredCorrelationMatrix = IntPtr.Zero;
            StoredIncludedParameters = null;
        }

        #endregion


        #region Public Methods

        /// <summary>
        /// Requests the data in the view be reloaded, ensuring that the stored matrix and parameters are used instead of any properties.
        /// </summary>
        public void Init() {
            // Without an earlier update this passes IntPtr.Zero and null.
            this.RequestUpdateForMatrix(StoredCorrelationMatrix, StoredIncludedParameters);
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Requests from the view that it update it's stored matrix and parameters for the given
        /// matrix. The view is only updated immediately if it already has basic setup.
        /// </summary>
        /// <param name="newCorrelationMatrix">The matrix containing the data.</param>
        /// <param name="includedParameters">The list of parameters represented by the matrix, in index order.</param>
        private void RequestUpdateForMatrix(IntPtr newCorrelationMatrix, List<CDRefinementParameter> includedParameters) {
            // With a view attached, the incoming pointer goes straight through uncopied and the
            // stored values stay as they were.
            if(this.CorrelationView != null) {
                this.CorrelationView.RequestUpdateForMatrix(newCorrelationMatrix, includedParameters);
            } else lock(storedLock) {
                // Free the previous copy first, so at most one stored copy is held.
                if(StoredCorrelationMatrix != IntPtr.Zero) {
                    RefinementWrapper.freeMatrix(StoredCorrelationMatrix);
                    StoredCorrelationMatrix = IntPtr.Zero;
                }

                // The stored matrix is a copy this class owns and frees on the next replacement.
                StoredCorrelationMatrix = RefinementWrapper.copyMatrix(newCorrelationMatrix);
                // Snapshot the list, so later changes to the sender's list don't alter it; null
                // stays null.
                StoredIncludedParameters = includedParameters != null ? includedParameters.ToList() : null;
            }
        }

        /// <summary>
        /// Requests the view clear the correlation matrix and unload it's display.
        /// </summary>
        public void RequestClearCorrelationMatrix() {
            // With no view attached the stored matrix and parameters are released instead.
            if(this.CorrelationView != null) {
                this.CorrelationView.RequestClearCorrelationMatrix();
            } else lock(storedLock) {
                if(StoredCorrelationMatrix != IntPtr.Zero) {
                    RefinementWrapper.freeMatrix(StoredCorrelationMatrix);
                    StoredCorrelationMatrix = IntPtr.Zero;
                }
                StoredIncludedParameters = null;
            }
        }

        #endregion

        #region PropertyChanged


        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null) {
            // Copy to a local so an unsubscribe between the null check and the call cannot cause a
            // null invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if(handler != null) {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

		#endregion
	}
}
