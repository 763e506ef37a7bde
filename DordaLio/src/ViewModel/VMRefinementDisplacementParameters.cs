/*
 * Holds two process-wide flags for displacement refinement options as static properties. Each
 * setter stores its value and raises a matching static change event, with a null sender and a
 * cached argument naming the property. The static constructor attaches no-op handlers, so each
 * event has a subscriber from type initialization on.
 */
using System;
using System.ComponentModel;
using PropertyChanged;

namespace DordaLio.ViewModel
{
    [AddINotifyPropertyChangedInterface]
    public class VMRefinementDisplacementParameters
    {
        static VMRefinementDisplacementParameters()
        {
            // The empty handler means the null-conditional invoke in the setter always has a
            // target.
            ConstrainSelectedToBeEquivalentOptionIsEnabledChanged +=  (sender, e) =>
                                                                      {
                                                                      };

            CanAdjustIsotropicOptionChanged +=  (sender, e) =>
                                                {
                                                };
        }

        /// <summary>
        /// The setter raises the event on every assignment, even when the value is unchanged.
        /// </summary>
        public static bool ConstrainSelectedToBeEquivalentOptionIsEnabled
        {
            get => _ConstrainSelectedToBeEquivalentOptionIsEnabled;
            set
            {
                _ConstrainSelectedToBeEquivalentOptionIsEnabled = value;
                ConstrainSelectedToBeEquivalentOptionIsEnabledChanged?.Invoke(null, ConstrainSelectedToBeEquivalentOptionIsEnabledPropertyEventArgs);
            }
        }

        public static bool CanAdjustIsotropicOption
        {
            get => _CanAdjustIsotropicOption;
            set
            {
                _CanAdjustIsotropicOption = value;
                CanAdjustIsotropicOptionChanged?.Invoke(null, CanAdjustIsotropicOptionPropertyEventArgs);
            }
        }

        /// <summary>
        /// The PropertyNameChanged naming with EventHandler matches the pattern WPF uses to bind to
        /// static properties.
        /// </summary>
        public static event EventHandler ConstrainSelectedToBeEquivalentOptionIsEnabledChanged;
        public static event EventHandler CanAdjustIsotropicOptionChanged;

        #region Private Static Fields

        private static bool _ConstrainSelectedToBeEquivalentOptionIsEnabled;
        private static bool _CanAdjustIsotropicOption;
        /// <summary>
        /// PropertyChangedEventArgs derives from EventArgs, so one cached instance serves every
        /// raise of the plain EventHandler event.
        /// </summary>
        private static readonly PropertyChangedEventArgs ConstrainSelectedToBeEquivalentOptionIsEnabledPropertyEventArgs = new PropertyChangedEventArgs(nameof(ConstrainSelectedToBeEquivalentOptionIsEnabled));
        private static readonly PropertyChangedEventArgs CanAdjustIsotropicOptionPropertyEventArgs = new PropertyChangedEventArgs(nameof(CanAdjustIsotropicOption));
        #endregion
    }
}
