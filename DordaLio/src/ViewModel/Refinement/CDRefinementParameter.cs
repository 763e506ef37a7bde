using PropertyChanged;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DordaLio.ViewModel.Refinement
{
    /// <summary>
    /// Class for managing refinement parameters.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public partial class CDRefinementParameter
    {
        /// <summary>
        /// If true, include changes are not passed on to linked parameters, children and parents.
        /// </summary>
        public static bool DoNotPropagateIncludeChanges = false;

        /// <summary>
        /// If true, linked parameters are not altered when this parameter's value changes.
        /// </summary>
        public static bool DoNotPropagateValueChanges = false;

        /// <summary>
        /// Damping value that applies no damping.
        /// </summary>
        public const double kNoDamping = 0.0;

        /// <summary>
        /// Damping value that applies the strongest possible damping.
        /// </summary>
        public const double kStrongestDamping = 1.0;

        /// <summary>
        /// Fraction of the limit range used to move a value away from a limit.
        /// </summary>
        private const double kNudgeFactor = 0.001;

        /// <summary>
        /// Fraction of the distance to a limit that a shift may cover.
        /// </summary>
        private const double kShiftFactor = 0.99;

        /// <summary>
        /// Graphical user interface name to display.
        /// </summary>
        private string _name;

        /// <summary>
        /// Points to the current parameter value.
        /// </summary>
        private IntPtr _valuePointer;

        /// <summary>
        /// Points to the error value.
        /// </summary>
        private IntPtr _errorPointer;

        /// <summary>
        /// To identify the parameter.
        /// </summary>
        private string _prettyPath;

        /// <summary>
        /// Tool tip to show in the GUI.
        /// </summary>
        private string _toolTip;

        // These nullable bools work as follows: all children default to false,
        // and are edited by the user through their check boxes. If all children
        // are unchecked, the check box for parent gets unchecked as well. On the
        // other hand, if all children are checked, then the check box for the parent
        // gets checked as well. Only if some children are checked and others are
        // unchecked, the checkbox for the parent goes into an indeterminate/null state.
        // If the user then checks them all again, the entire branch gets checked.
        private bool?       _include;

        private double      _value;
        private double      _lastValue;
        private double      _error;
        private double      _damping;
        private double      _undampedShift;
        private bool        _useLimit;
        private bool        _hitLimit;
        private double      _minValue;
        private double      _maxValue;
        private CDRefinementParameter   _parent;
        private List<CDRefinementParameter> _children;
        private CDParameterMode         _mode;
        private CDParameterType         _type;
        private CDRefinementParameterFlags  _flags;
        private CDRefinementParameter       _master;
        private List<CDRefinementParameter> _linkedObjects;
        private double      _linkFactor;
        private IntPtr      _crystal;
        private bool        _isExpanded;
        /// <summary>
        /// Per-instance guard, set while OnIncludeChanged or RestoreState is running on this
        /// parameter.
        /// </summary>
        private bool        Updating;

        /// <summary>
        ///  Gets or sets the name to be used by the GUI.
        /// </summary>
        public string Name
        {
            get { return this._name; }

            set
            {
                if (string.Equals(this._name, value, StringComparison.Ordinal))
                {
                    return;
                }

                this._name = value;
            }
        }

        /// <summary>
        /// Gets or sets a pointer to the actual parameter value being refined,
        /// ValuePointer will point to the C++ instance of CDRefinementParameter.
        /// </summary>
        public IntPtr ValuePointer
        {
            get { return this._valuePointer; }

            set
            {
                if (this._valuePointer == value)
                {
                    return;
                }

                this._valuePointer = value;
            }
        }

        /// <summary>
        /// Gets or sets a pointer to the parameter's standard deviation,
        /// which is only available after a refinement.
        /// </summary>
        public IntPtr ErrorPointer
        {
            get { return this._errorPointer; }

            set
            {
                if (this._errorPointer == value)
                {
                    return;
                }

                this._errorPointer = value;
            }
        }

        /// <summary>
        /// Gets or sets a unique string identifying the parameter.
        /// </summary>
        public string PrettyPath
        {
            get { return this._prettyPath; }

            set
            {
                if (string.Equals(this._prettyPath, value, StringComparison.Ordinal))
                {
                    return;
                }

                this._prettyPath = value;
            }
        }

        /// <summary>
        /// Gets or sets the descriptions used to populate hover text.
        /// </summary>
        public string ToolTip
        {
            get { return this._toolTip; }

            set
            {
                if (string.Equals(this._toolTip, value, StringComparison.Ordinal))
                {
                    return;
                }

                this._toolTip = value;
            }
        }

        /// <summary>
        /// Gets or sets a value that guides the refinement algorithm when refining a
        /// parameter in the leaf of the parameter tree. It works as follows: all children
        /// default to false except for isotropic Uiso ADPs and occupancies, which default
        /// to true. All children are edited by the user through their check boxes. See
        /// UpdateIncludeForParent and UpdateIncludeForChildren. If all children are
        /// unchecked, the check box for parent gets unchecked as well. On the other
        /// hand, if all children are checked, then the check box for the parent gets
        /// checked as well. Only if some children are checked and others are unchecked,
        /// the checkbox for the parent goes into an indeterminate/null state. If the user
        /// then checks them all again, the entire branch gets checked. At the leaf level,
        /// the include value is checked against the mode, and only those with a valid mode
        /// will be used in refinement as parameters.
        /// </summary>
        public bool? Include
        {
            get { return this._include; }

            set
            {
                if (System.Nullable.Equals(this._include, value))
                {
                    return;
                }

                this._include = value;
            }
        }

        /// <summary>
        /// Gets or sets the current value of the parameter. Notice that refinement
        /// parameter references to value member variables of crystals and structures
        /// in the C++ code. Whenever the refinement updates Value below, it also updates the
        /// actual value in the physical structure/crystal instance. If the value is a
        /// lattice dimension, the refinement will also ask for the crystal to be
        /// reinitialized to make sure that all derived values are updated to be
        /// consistent with the refinement result. All other changes to the structure are
        /// instantaneously reflected in the refinement parameter list, just as you would
        /// expect for a one step refinement algorithm like Gauss-Newton. For ADP values,
        /// you are actually refining the Ui_ij values of the structure, not the Uij
        /// values. To give you an Icalc of 1, Ui_ij must be zero for all atoms.
        /// </summary>
        public double Value
        {
            get { return this._value; }

            set
            {
                // Exact comparison: assigning the same value does nothing, so LastValue is not
                // overwritten and linked parameters are not touched.
                if (this._value == value)
                {
                    return;
                }

                // Every change of Value passes through OnValueChanged, which also overwrites
                // LastValue with oldValue.
                double oldValue = this.Value;
                this._value = value;
                this.OnValueChanged(oldValue, value);
            }
        }

        /// <summary>
        /// Gets or sets a place holder in case we need to delay value updates
        /// until the refinement cycle is complete, which turns out to be the
        /// case most of the time.
        /// </summary>
        public double LastValue
        {
            get { return this._lastValue; }

            set
            {
                if (this._lastValue == value)
                {
                    return;
                }

                this._lastValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the original std. deviation from the parameter value in the calculated data.
        /// </summary>
        public double Error
        {
            get { return this._error; }

            set
            {
                if (this._error == value)
                {
                    return;
                }

                this._error = value;
                this.OnErrorChanged();
            }
        }

        /// <summary>
        /// Gets or sets a value for damping each shift before applying to the current value.
        /// </summary>
        public double Damping
        {
            get { return this._damping; }

            set
            {
                if (this._damping == value)
                {
                    return;
                }

                this._damping = value;
            }
        }

        /// <summary>
        /// Gets or sets the last computed shift for this parameter.
        /// </summary>
        public double UndampedShift
        {
            get { return this._undampedShift; }

            set
            {
                if (this._undampedShift == value)
                {
                    return;
                }

                this._undampedShift = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the refinement step should use
        /// a limit for this parameter, where the limits are set through and held in
        /// min and max value below. There are specific rules for how the limits work.
        /// These are listed in UpdateValueWithShift and NudgeStartValue, so please
        /// understand those rules before making adjustments to the algorithm code.
        /// </summary>
        public bool UseLimit
        {
            get { return this._useLimit; }

            set
            {
                if (this._useLimit == value)
                {
                    return;
                }

                this._useLimit = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the most recent refinement cycle
        /// hit a limit for this parameter.
        /// </summary>
        public bool HitLimit
        {
            get { return this._hitLimit; }

            set
            {
                if (this._hitLimit == value)
                {
                    return;
                }

                this._hitLimit = value;
            }
        }

        /// <summary>
        /// Gets or sets the minimum allowed value of the parameter.
        /// </summary>
        public double MinValue
        {
            get { return this._minValue; }

            set
            {
                if (this._minValue == value)
                {
                    return;
                }

                this._minValue = value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum allowed value of the parameter.
        /// </summary>
        public double MaxValue
        {
            get { return this._maxValue; }

            set
            {
                if (this._maxValue == value)
                {
                    return;
                }

                this._maxValue = value;
            }
        }

        /// <summary>
        /// Gets or sets a pointer to the parent parameter, if any, of this parameter in
        /// the tree. Parent parameters are just placeholders.
        /// </summary>
        public CDRefinementParameter Parent
        {
            get { return this._parent; }

            set
            {
                if (this._parent == value)
                {
                    return;
                }

                this._parent = value;
            }
        }

        /// <summary>
        /// Gets the child parameters.
        /// </summary>
        public List<CDRefinementParameter> Children
        {
            get { return this._children; }

            set
            {
                if (this._children == value)
                {
                    return;
                }

                this._children = value;
            }
        }

        /// <summary>
        /// Gets or sets the mode of this parameter.
        /// </summary>
        public CDParameterMode Mode
        {
            get { return this._mode; }

            set
            {
                if (this._mode == value)
                {
                    return;
                }

                this._mode = value;
            }
        }

        /// <summary>
        /// Gets or sets the kind of refinement parameter this is.
        /// </summary>
        public CDParameterType Type
        {
            get { return this._type; }

            set
            {
                if (this._type == value)
                {
                    return;
                }

                this._type = value;
            }
        }

        /// <summary>
        /// Gets or sets the flags of the parameter.
        /// </summary>
        public CDRefinementParameterFlags Flags
        {
            get { return this._flags; }

            set
            {
                if (this._flags == value)
                {
                    return;
                }

                this._flags = value;
            }
        }

        /// <summary>
        /// Gets or sets the master of the parameter.
        /// </summary>
        public CDRefinementParameter Master
        {
            get { return this._master; }

            set
            {
                if (this._master == value)
                {
                    return;
                }

                this._master = value;
            }
        }

        /// <summary>
        /// Gets or sets those parameters that deriving their values from this parameter.
        /// </summary>
        public List<CDRefinementParameter> LinkedObjects
        {
            get { return this._linkedObjects; }

            set
            {
                if (this._linkedObjects == value)
                {
                    return;
                }

                this._linkedObjects = value;
            }
        }

        /// <summary>
        /// Gets or sets the ratio between this parameter and its master parameter.
        /// </summary>
        public double LinkFactor
        {
            get { return this._linkFactor; }

            set
            {
                if (this._linkFactor == value)
                {
                    return;
                }

                this._linkFactor = value;
            }
        }

        /// <summary>
        /// Gets or sets a pointer to the crystal/structure instance that holds this parameter's value.
        /// </summary>
        public IntPtr Crystal
        {
            get { return this._crystal; }

            set
            {
                if (this._crystal == value)
                {
                    return;
                }

                this._crystal = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the parameter should be
        /// collapsed or expanded to show its children.
        /// </summary>
        public bool IsExpanded
        {
            get { return this._isExpanded; }

            set
            {
                if (this._isExpanded == value)
                {
                    return;
                }

                this._isExpanded = value;
            }
        }

        #region Public Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="CDRefinementParameter"/> class.
        /// </summary>
        public CDRefinementParameter()
            : this(string.Empty, IntPtr.Zero)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CDRefinementParameter"/> class.
        /// </summary>
        /// <param name="theName">Display name for the GUI.</param>
        public CDRefinementParameter(string theName)
            : this(theName, IntPtr.Zero)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CDRefinementParameter"/> class.
        /// </summary>
        /// <param name="theName">Display name for the GUI.</param>
        /// <param name="thePointer">Pointer to the value to be refined.</param>
        public CDRefinementParameter(string theName, IntPtr thePointer)
        {
            this.Name = theName;
            this.ValuePointer = thePointer;

            this.ErrorPointer = IntPtr.Zero;
            this.ToolTip = null;
            this.PrettyPath = null;
            // Value and Error already start at zero, so these assignments return early and neither
            // change handler runs here.
            this.Value = 0.0;
            this.LastValue = 0.0;
            this.Damping = 0.0;
            this.Error = 0.0;
            this.UndampedShift = 0.0;

            // The default range of -1000 to 1000 is only enforced once UseLimit is switched on, as
            // SetLimits does.
            this.MinValue = -1000.0;
            this.MaxValue = 1000.0;

            this.UseLimit = false;
            this.HitLimit = false;
            // Starts unchecked, not indeterminate.
            this.Include = false;

            this.Children = null;
            this.Parent = null;
            this.Master = null;
            this.LinkedObjects = null;
            this.LinkFactor = 1.0;
            this.Mode = CDParameterMode.kParameterModeFree;
            this.Type = CDParameterType.kParameterTypeNone;
            // All flags start set, so the flags alone allow refining, including and limit editing
            // until a caller clears them.
            this.Flags = CDRefinementParameterFlags.kRefinementParameterAllFlags;

            this.Crystal = IntPtr.Zero;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CDRefinementParameter"/> class.
        /// </summary>
        /// <param name="theName">Display name for the GUI.</param>
        /// <param name="thePointer">Pointer to the value to be refined.</param>
        /// <param name="theErrorPointer">Pointer to the std. deviation of the value.</param>
        public CDRefinementParameter(string theName, IntPtr thePointer, IntPtr theErrorPointer)
            : this(theName, thePointer)
        {
            this.ErrorPointer = theErrorPointer;
        }

        /// <summary>
        /// Sets both min and max values at once.
        /// </summary>
        /// <param name="min">Minimum allowed value.</param>
        /// <param name="max">Maximum allowed value.</param>
        public void SetLimits(double min, double max)
        {
            // Limits are only accepted in free mode and only for a positive range; equal bounds
            // are rejected too. The current value is not moved into the new range.
            if (this.Mode != CDParameterMode.kParameterModeFree || min >= max)
            {
                return;
            }

            this.UseLimit = true;
            this.MinValue = min;
            this.MaxValue = max;
        }

        /// <summary>
        /// Called after refinement to update the structure.
        /// </summary>
        public virtual void UpdatePointedToValue()
        {
            // A zero pointer means there is no native storage; nothing is written.
            if (this.ValuePointer == IntPtr.Zero)
            {
                return;
            }

            byte[] destination = BitConverter.GetBytes(this.Value);
            // Copies the 8 bytes of the double in machine byte order to the address in
            // ValuePointer, so that address must hold a native double.
            Marshal.Copy(destination, 0, this.ValuePointer, destination.Length);
        }

        /// <summary>
        /// Called after refinement to update the structure.
        /// </summary>
        /// <param name="value">Value to be sent to the parameter.</param>
        protected void UpdatePointedToValue(double value)
        {
            if (this.ValuePointer == IntPtr.Zero)
            {
                return;
            }

            // Writes the given value rather than Value, letting subclasses send a derived value to
            // the native field.
            byte[] destination = BitConverter.GetBytes(value);
            Marshal.Copy(destination, 0, this.ValuePointer, destination.Length);
        }

        /// <summary>
        /// Called after refinement to update the structure.
        /// </summary>
        public void UpdatePointedToError()
        {
            if (this.ErrorPointer == IntPtr.Zero)
            {
                return;
            }

            byte[] destination = BitConverter.GetBytes(this.Error);
            // Same layout as the value: the 8 bytes of Error go to the address in ErrorPointer.
            Marshal.Copy(destination, 0, this.ErrorPointer, destination.Length);
        }

        /// <summary>
        /// Called when a new refinement is starting to take its initial copy
        /// of a structure to work with.
        /// </summary>
        public virtual void SetInitialValueUsingPointedToValue()
        {
            if (this.ValuePointer == IntPtr.Zero)
            {
                return;
            }

            // C# assigns LastValue first and then Value. When the read value differs from the
            // current Value, the Value setter stores the previous Value in LastValue, so LastValue
            // only ends up equal to the read value when Value already held it.
            this.Value = this.LastValue = RefinementWrapper.ToDouble(this.ValuePointer);
        }

        /// <summary>
        /// Swaps the current value with the last value.
        /// </summary>
        public void Reset()
        {
            // Each assignment to Value triggers OnValueChanged, which moves linked parameters
            // unless DoNotPropagateValueChanges is set. Calling Reset twice restores the starting
            // pair. The native value is not written.
            double t = this.LastValue;
            this.LastValue = this.Value;
            this.Value = t;
        }
        #endregion

        #region Public Static Methods
        /// <summary>
        /// Nudges all parameters away from their minimum and maximum limits.
        /// </summary>
        /// <param name="flatParametersArray">All parameters in a list.</param>
        /// <returns>True if any of the values were changed.</returns>
        public static bool NudgeStartValues(List<CDRefinementParameter> flatParametersArray)
        {
            bool hasNudged = false;

            foreach (CDRefinementParameter p in flatParametersArray)
            {
                // Every parameter is nudged; the result is only collected, so the loop never stops
                // at the first change.
                if (p.NudgeStartValue())
                {
                    hasNudged = true;
                }
            }

            return hasNudged;
        }

        /// <summary>
        /// Restores the initial value of parameters.
        /// </summary>
        /// <param name="flatParametersArray">All parameters in a list.</param>
        public static void ResetToLastValues(List<CDRefinementParameter> flatParametersArray)
        {
            foreach (CDRefinementParameter p in flatParametersArray)
            {
                p.Reset();
            }
        }

        /// <summary>
        /// Nudges start value away from the minimum and maximum limits.
        /// </summary>
        /// <returns>True if the value was changed.</returns>
        public bool NudgeStartValue()
        {
            if (this.UseLimit)
            {
                double oldValue = this.Value;

                if (this.Value <= this.MinValue)
                {
                    // The nudge is 0.1% of the limit range, capped at 0.1 by limiting the range to
                    // 100. Limits 0 and 10 move a value of 0 up to 0.01; limits -1000 and 1000
                    // move it to -999.9. A value exactly on a limit counts as on it.
                    this.Value = this.MinValue + kNudgeFactor * Math.Min(this.MaxValue - this.MinValue, 100);
                }
                else if (this.Value >= this.MaxValue)
                {
                    this.Value = this.MaxValue - kNudgeFactor * Math.Min(this.MaxValue - this.MinValue, 100);
                }

                if (oldValue != this.Value)
                {
                    // The Value setter has already stored oldValue in LastValue; this keeps the
                    // pre-nudge value there explicitly.
                    this.LastValue = oldValue;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Updates the refinement parameter used in the calculation with the shift/correction
        /// adjustmant from the minimizer. The refinement parameter is not a simple variable,
        /// instead it is a member variable that points to a C++ double value deep inside the
        /// crystal and atom structures with which the refinement is working. Moving this
        /// parameter is the same as moving the C++ value. For individual atom parameters, this
        /// direct access to the refinement variable is slow. Therefore the structure code aims
        /// to hide the complication from the minimizer code. For parameters that are not atom
        /// parameters, then the direct access to the refinement variables is fine, because there
        /// are typically only tens of these values at most and we are spending about 90% of the
        /// time in refinement in the structure factor calculations. However, DO NOT unilaterally
        /// disable where possible the CDRefinementParameterData that you use to avoid the
        /// abstraction of the refinevariableinfo to km in the structure factor calculation.
        /// </summary>
        /// <param name="shift">The calculated shift.</param>
        public void UpdateValueWithShift(double shift)
        {
            // The shift is stored before damping, so UndampedShift holds the minimizer's raw shift
            // for this cycle.
            this.UndampedShift = shift;
            shift = this.CalculateDampedShift(shift);

            // This is where the actual refinement parameter is updated with the result from this step. Notice that we
            // update the parameter first to keep with the original refinement algorithm. Reflections must be updated
            // at the end of this refinement cycle for this to work correctly.
            this.LastValue = this.Value;

            if (this.UseLimit)
            {
                // The value is first pushed strictly inside the limits, so the clipped step below,
                // which covers 99% of the remaining distance, stops short of the limit instead of
                // landing on it. With limits 0 and 10, a value of 9 and a shift of 5, the value
                // becomes 9 + 0.99 × 1 = 9.99.
                this.NudgeStartValue();
                // The comparisons are strict, so a shift that lands exactly on a limit is applied
                // in full; the next call nudges it off again. Each assignment to Value below also
                // moves linked parameters and sets LastValue to the value just before this shift,
                // which is the nudged value when a nudge happened.
                if (this.Value + shift > this.MaxValue)
                {
                    double realshift = kShiftFactor * (this.MaxValue - this.Value);
                    this.Value += realshift;
                    // HitLimit is only ever set to true here; it stays true until some other code
                    // clears it.
                    this.HitLimit = true;
                }
                else if (this.Value + shift < this.MinValue)
                {
                    double realshift = kShiftFactor * (this.MinValue - this.Value);
                    this.Value += realshift;
                    this.HitLimit = true;
                }
                else
                {
                    this.Value += shift;
                }
            }
            else
            {
                this.Value += shift;
            }
        }
        #endregion

        #region Private Instance Methods

        private void OnErrorChanged()
        {
            // Update the pointed to value to with new standard deviations.
            if (this.ErrorPointer != IntPtr.Zero)
            {
                this.UpdatePointedToError();
            }

            // Update the deriving parameters with their new standard deviations.
            if (this.LinkedObjects != null)
            {
                // Error propagation is not governed by DoNotPropagateValueChanges, so it also runs
                // during RestoreState and bulk updates.
                foreach (CDRefinementParameter p in this.LinkedObjects)
                {
                        switch (p.Mode)
                        {
                            // For linked parameters that track shift, we do not really know what the uncertainly
                            // will be until the next refinement is run. But we can estimate the uncertainty based
                            // the value for the master parameter. This is needed to make the GUI display as much
                            // sense as possible for these quantities.
                            case CDParameterMode.kParameterModeTrackMasterValue:
                            case CDParameterMode.kParameterModeTrackMasterShift:
                                // A linked error is scaled by the absolute link factor, since a
                                // standard deviation is never negative: a factor of -0.5 and a
                                // master error of 0.02 give 0.01. Setting p.Error runs p's own
                                // OnErrorChanged, so errors follow whole link chains.
                                p.Error = Math.Abs(p.LinkFactor) * this.Error;
                                break;
                            case CDParameterMode.kParameterModeLocked: // Should never get called.
                                break;
                            case CDParameterMode.kParameterModeFree: // Should never get called.
                                break;
                        }
                }
            }
        }


        #endregion

        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether the parameter is a leaf in the parameter tree.
        /// </summary>
        public virtual bool IsLeaf
        {
            get
            {
                // Only a null Children list makes a leaf; an empty list still counts as a branch.
                if (this.Children != null)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Gets the number of direct children.
        /// </summary>
        public int CountOfChildren
        {
            get
            {
                if (this.Children != null)
                {
                    return this.Children.Count;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the parameter value can be changed by the user.
        /// </summary>
        public bool IsEditable
        {
            get
            {
                return this.Mode == CDParameterMode.kParameterModeFree;
            }
        }

        /// <summary>
        /// Check if a flag is set.
        /// </summary>
        /// <param name="theFlag">The specific flag.</param>
        /// <returns>True if the flag is set.</returns>
        public bool HasFlag(CDRefinementParameterFlags theFlag)
        {
            // True if any bit of theFlag is set, when theFlag combines several flags.
            return (this.Flags & theFlag) != 0;
        }

        /// <summary>
        /// Gets a value indicating whether the parameter value can be changed by the user AND the include bit is not on.
        /// </summary>
        public bool IsLocked
        {
            get
            {
                // Only the mode decides this; Include is not consulted.
                return this.Mode == CDParameterMode.kParameterModeLocked;
            }
        }

        /// <summary>
            /// Gets a value indicating whether the parameter can be refined. True if the parameter is a leaf
            /// in the parameter tree, is not constrained by symmetry to be a linked parameter, and has
            /// the appropriate flag. The appropriate flag is set on a per parameter type basis when the parameter
            /// is created.
            /// </summary>
        public bool IsRefinable
        {
            get
            {
                // Include is not consulted; this says whether the parameter could be refined, not
                // whether it is selected.
                return this.IsLeaf && this.IsEditable &&
                    this.HasFlag(CDRefinementParameterFlags.kRefinementParameterRefinableFlag);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the parameter can be refined only because it is a
        /// master or linked parameter where the master parameter is refinable.
        /// </summary>
        public bool IsImplicitlyRefinable
        {
            get
            {
                // The master's own state is not checked here.
                return this.IsLeaf && (this.Mode == CDParameterMode.kParameterModeTrackMasterShift ||
                    this.Mode == CDParameterMode.kParameterModeTrackMasterValue);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the parameter can take part in refinement and that
        /// is has the appropriate flag. The appropriate flag is set on a per parameter type
        /// basis when the parameter is created.
        /// </summary>
        public bool AllowInclude
        {
            get
            {
                return this.IsLocked == false &&
                    this.HasFlag(CDRefinementParameterFlags.kRefinementParameterAllowIncludeFlag);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the parameter can have its limits set and that
        /// is has the appropriate flag. The appropriate flag is set on a per parameter type
        /// basis when the parameter is created.
        /// </summary>
        public bool AllowLimitEditing
        {
            get
            {
                // Requiring IsRefinable also requires free mode, which matches the rule in
                // SetLimits.
                return this.IsRefinable && this.HasFlag(CDRefinementParameterFlags.kRefinementParameterAllowLimitEditingFlag);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the parameter is an isotropic thermal factor.
        /// </summary>
        public virtual bool IsIsotropicDisplacementParameter { get { return false; } }

        /// <summary>
        /// Gets a value indicating whether the parameter can be edited in pop over edit popup.
        /// </summary>
        public virtual bool ShouldShowEditPopover
        {
            get
            {
                return this.IsLeaf;
            }
        }

        /// <summary>
        /// Gets the minimum value of the parameter formated for WPF binding.
        /// </summary>
        public double MinValueBinding
        {
            get
            {
                if (this.UseLimit)
                {
                    return this.MinValue;
                }
                else
                {
                    // Without limits the binding spans every finite double, from the most negative
                    // to the largest.
                    return Double.MinValue;
                }
            }
        }

        /// <summary>
        /// Gets the mmaximum value of the parameter formated for WPF binding.
        /// </summary>
        public double MaxValueBinding
        {
            get
            {
                if (this.UseLimit)
                {
                    return this.MaxValue;
                }
                else
                {
                    return Double.MaxValue;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this parameter is for the isotropic Uiso.
        /// </summary>
        public virtual bool IsUiso { get { return false; } }

        /// <summary>
        /// Gets a value indicating whether these parameters are for wavelength properties.
        /// </summary>
        public virtual bool IsWavelengthParameter { get { return false; } }

        /// <summary>
        /// Gets a value indicating whether this parameter is for a crystal property.
        /// </summary>
        public bool IsCrystalParameter
        {
            get
            {
                switch (this.Type)
                {
                    case CDParameterType.kParameterTypeUnitCell:
                    case CDParameterType.kParameterTypeSiteXYZ:
                    case CDParameterType.kParameterTypeSiteThermalEllipsoid:
                    case CDParameterType.kParameterTypeSiteOccupancy:
                    case CDParameterType.kParameterTypeLength:
                    case CDParameterType.kParameterTypeAngle:
                    case CDParameterType.kParameterTypeCrystalOffset:
                    case CDParameterType.kParameterTypeCrystalUpsP:
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Gets a count of the immediate refined child parameters.
        /// </summary>
        public uint CountOfRefinedChildren
        {
			get
			{
				if (this.Children == null)
				{
					return 0;
				}

				uint countOfRefinedChildren = 0;

				foreach (CDRefinementParameter child in this.Children)
				{
					// Counts the same children RefinedChildren returns, including those shown only
					// because their master is.
					if (child.ShowParameterInLog())
					{
						countOfRefinedChildren++;
					}
				}

				return countOfRefinedChildren;
			}
        }

        /// <summary>
        /// Gets an array of the child parameters to be saved to the log file.
        /// </summary>
        public List<CDRefinementParameter> RefinedChildren
        {
            get
            {
                if (this.Children == null)
                {
                    // A leaf gives null, while a branch with no matching children gives an empty
                    // list.
                    return null;
                }

                List<CDRefinementParameter> refinedChildren = new List<CDRefinementParameter>();

                foreach (CDRefinementParameter childParameter in this.Children)
                {
                    if (childParameter.ShowParameterInLog())
                    {
                        refinedChildren.Add(childParameter);
                    }
                }

                return refinedChildren;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this parameter should be shown in log.
        /// </summary>
        /// <returns>True if the parameter should be shown.</returns>
        public bool ShowParameterInLog()
        {
            if (this.IsLeaf)
            {
                // A leaf is shown if it is itself included and refinable, or if its master chain
                // leads to a parameter that is shown. A branch is shown if any descendant is.
                return (
                        (this.Include == true && this.IsRefinable) ||
                        (this.Master != null && this.Master.ShowParameterInLog())
                    );
            }
            else
            {
                foreach (CDRefinementParameter child in this.Children)
                {
                    if (child.ShowParameterInLog())
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Updates the include setting of linked parameters, children and parents.
        /// </summary>
        public void IncludeChanged()
        {
            // Same order as OnIncludeChanged, without the Updating and
            // DoNotPropagateIncludeChanges guards.
            this.UpdateIncludeForLinked();

            this.UpdateIncludeForChildren();

            this.UpdateIncludeForParent();
        }

        #endregion

        #region Private Instance Methods

        private void OnIncludeChanged()
        {
            if (CDRefinementParameter.DoNotPropagateIncludeChanges)
            {
                return;
            }

            // Updating blocks a second walk started from this same instance, and the static flag
            // blocks walks started from any other parameter whose Include is set during this one,
            // so one change produces one pass over linked parameters, children and parents.
            if (this.Updating)
            {
                return;
            }

            this.Updating = true;
            CDRefinementParameter.DoNotPropagateIncludeChanges = true;

            // Linked parameters and children are updated before the parent so that the roll-up
            // sees the Include values the downward pass has set.
            this.UpdateIncludeForLinked();

            this.UpdateIncludeForChildren();

            this.UpdateIncludeForParent();

            this.Updating = false;
            CDRefinementParameter.DoNotPropagateIncludeChanges = false;
        }

        /// <summary>
        /// Each time the include is changed for this parameter, walk any linked parameters
        /// and make their include match. This follows this parameter's master pointer to the
        /// new master while assigning its include to all linked. Turns out that C# properly
        /// passes nullable by value. So we do not need to take a copy or use ref for assignment
        /// later. The declaration of Include = new_value is all we need.
        /// </summary>
        public void UpdateIncludeForLinked()
        {
            // The indeterminate state is never pushed to linked parameters; only true and false
            // are.
            if (this.Include == null)
            {
                return;
            }

            // When this parameter has a master, the include goes to the master and the master
            // spreads it to its own linked objects, which include this one if the links are set
            // both ways. LinkedObjects is only used directly on a parameter with no master.
            if (this.Master != null)
            {
                this.Master.Include = this.Include;
                this.Master.UpdateIncludeForLinked();
            }
            else if (this.LinkedObjects != null)
            {
                foreach (CDRefinementParameter p in this.LinkedObjects)
                {
                    p.Include = this.Include;
                }
            }
        }

        /// <summary>
        /// Recursively walk the children checking and unchecking boxes for children.
        /// </summary>
        public void UpdateIncludeForChildren()
        {
            // A null Include stops the downward pass, so an indeterminate parent never overwrites
            // its children's own choices.
            if (this.Include == null || this.Children == null)
            {
                return;
            }

            foreach (CDRefinementParameter child in this.Children)
            {
                child.Include = this.Include;
                child.UpdateIncludeForChildren();
            }
        }

        /// <summary>
        /// Walking upward towards the root of the parameter tree, this function updates parent values for Include.
        /// </summary>
        private void UpdateIncludeForParent()
        {
            if (this.Parent == null)
            {
                return;
            }

            int count = 0;
            bool partial = false;
            foreach (CDRefinementParameter child in this.Parent.Children)
            {
                // A child in the indeterminate state makes the parent indeterminate as well.
                if (child.Include == null)
                {
                    partial = true;
                }
                else if (child.Include == true)
                {
                    count++;
                }
            }

            // With three children, none included gives false, one or two give null, and all three
            // give true. Parent.Children must not be null here.
            if (count == 0 && !partial)
            {
                this.Parent.Include = false;
            }
            else if (partial || count < this.Parent.Children.Count) // This is why it is nullable.
            {
                this.Parent.Include = null;
            }
            else
            {
                this.Parent.Include = true;
            }

            // Recurses so each ancestor is recomputed from its own children, up to the root.
            this.Parent.UpdateIncludeForParent();
        }

        private void OnValueChanged(double oldValue, double newValue)
        {
            // The functions can call this can bulk changes without triggering all the derived changes on each variable.
            // In that case they change the DoNotPropagateValueChanges bool before making the changes and then change
            // it back when finished. The sequence needs to be oldValue = value and then value = newValue, because
            // the value change can trigger changes to the linked parameters, which copy the values from the master
            // and if the crystal needs to be re-initialized, then we end up in the structure factor code before we
            // have updated the refinement data variable. Hence "instantaneous feedback" in the GUI for refinement
            // parameters is really done before a full refinement cycle that updates each refinement parameter using
            // the minimizer resultant. This feedback is enabled through optionA in RedrawParameterReflections.
            this.LastValue = oldValue;

            if (CDRefinementParameter.DoNotPropagateValueChanges)
            {
                return;
            }

            if (this.LinkedObjects != null)
            {
                foreach (CDRefinementParameter p in this.LinkedObjects)
                {
                    switch (p.Mode)
                    {
                        case CDParameterMode.kParameterModeTrackMasterValue:
                            p.LastValue = p.Value;
                            // The linked value is a fixed multiple of the master, independent of
                            // its own previous value; a factor of 2 and a master of 1.5 give 3.0.
                            p.Value = p.LinkFactor * this.Value;
                            break;
                        case CDParameterMode.kParameterModeTrackMasterShift:
                            p.LastValue = p.Value;
                            // Moves the linked parameter by the master's step scaled by
                            // LinkFactor. With a master going from 1.0 to 1.2, a factor of -1 and
                            // a linked value of 5.0, the linked value becomes 4.8. Assigning
                            // p.Value runs p's own OnValueChanged, so chains of links follow on.
                            p.Value = p.Value + p.LinkFactor * (this.Value - this.LastValue);
                            break;
                        case CDParameterMode.kParameterModeLocked: // Should never be called.
                            break;
                        case CDParameterMode.kParameterModeFree: // Should never be called.
                            break;
                    }
                }
            }

            // Runs only after the linked parameters have moved, and is skipped in bulk mode
            // together with them. Nothing here writes native memory; that only happens in
            // UpdatePointedToValue.
            this.ValueChanged();
        }

        /// <summary>
        /// Deriving classes may want to perform an action when value changes.
        /// </summary>
        protected virtual void ValueChanged()
        {

        }

        #endregion

        #region Static Methods

        /// <summary>
        /// In SHELX parameters use the file as the authority for the refinement parameter values instead of the structure.
        /// So after the structure file is read, we need to set the crystal properties based on the shelx phase file.
        /// </summary>
        /// <param name="theParameters">The root parameter(s) of the tree.</param>
        public static void SetInitialValuesForParameters(List<CDRefinementParameter> theParameters)
        {
            if (theParameters == null || theParameters.Count < 1)
            {
                return;
            }

            // Linked parameters are not driven from their masters while values are read, so each
            // one takes the value from its own pointer whatever the visiting order.
            CDRefinementParameter.DoNotPropagateValueChanges = true;

            Stack<CDRefinementParameter> parameterStack = new Stack<CDRefinementParameter>(theParameters);

            while (parameterStack.Any())
            {
                CDRefinementParameter parameter = parameterStack.Pop();
                if (parameter.Children != null)
                {
                    foreach (CDRefinementParameter child in parameter.Children)
                    {
                        parameterStack.Push(child);
                    }
                }

                // Branch nodes read their pointer too; a zero pointer leaves the value untouched.
                parameter.SetInitialValueUsingPointedToValue();
            }

            CDRefinementParameter.DoNotPropagateValueChanges = false;
        }

        /// <summary>
        /// Constructs a list of leaf parameters from a tree.
        /// </summary>
        /// <param name="theParameters">The root parameter(s) of the tree.</param>
        /// <returns>A flat list containing only leafs of the tree.</returns>
        public static List<CDRefinementParameter> FlattenParameterTree(IList<CDRefinementParameter> theParameters)
        {
            if (theParameters == null || theParameters.Count < 1)
            {
                // Null or empty input gives null, not an empty list.
                return null;
            }

            List<CDRefinementParameter> outList = new List<CDRefinementParameter>();
            List<CDRefinementParameter> inList = theParameters.ToList();

            while (inList.Count > 0)
            {
                CDRefinementParameter parameter = inList.First();
                inList.RemoveAt(0);

                if (parameter.IsLeaf)
                {
                    outList.Add(parameter);
                }
                else
                {
                    // Branch nodes themselves never appear in the result. Roots keep their order
                    // and each subtree is expanded in place, depth first, so a parameter reachable
                    // twice appears twice.
                    outList.AddRange(FlattenParameterTree(parameter.Children) ?? new List<CDRefinementParameter>());
                }
            }

            return outList;
        }
        #endregion

        #region Pretty Format Methods
        /// <summary>
        /// Gets a formatted value for the GUI.
        /// </summary>
        public string FormattedValue
        {
            get { return VMUtils.FormattedNumber(this.Value, this.Error); }
        }

        /// <summary>
        /// Gets a pretty formatted value for the R3 readout file.
        /// </summary>
        public string PrettyFormattedValue
        {
            get { return VMUtils.FormattedNumber(this.Value, this.Error); }
        }
        #endregion

        #region Restore point helpers
        /// <summary>
        /// Returns a dictionary to be used to Save the state for undoing refinements.
        /// </summary>
        /// <returns>A dictionary of the state of parameters.</returns>
        public Dictionary<string, object> SaveState()
        {
            // Tree links are stored as references to the live lists and parameters, not copies.
            // Name, pointers, PrettyPath, LinkFactor and Crystal are not part of the saved state.
            Dictionary<string, object> dict = new Dictionary<string, object>
            {
                {"include", this.Include},
                {"value", this.Value},
                {"lastValue", this.LastValue},
                {"error", this.Error},
                {"damping", this.Damping},
                {"undampedShift", this.UndampedShift},
                {"useLimit", this.UseLimit},
                {"hitLimit", this.HitLimit},
                {"minValue", this.MinValue},
                {"maxValue", this.MaxValue},
                {"children", this.Children},
                {"parent", this.Parent},
                {"master", this.Master},
                {"linkedObjects", this.LinkedObjects},
                {"mode", this.Mode},
                {"type", this.Type},
                {"flags", this.Flags}
            };
            return dict;
        }

        /// <summary>
        /// Sets the state of a parameter. Include and value changes are not passed on
        /// to other parameters while the state is restored.
        /// </summary>
        /// <param name="dictForParameter">Saved dictionary of proterties.</param>
        public void RestoreState(Dictionary<string, object> dictForParameter)
        {
            // Updating keeps OnIncludeChanged from propagating for this instance while the state
            // is written back; value changes are held back for all parameters.
            this.Updating = true;
            CDRefinementParameter.DoNotPropagateValueChanges = true;
            // The boxed include may be null; the as-cast keeps the indeterminate state instead of
            // throwing.
            this.Include = dictForParameter["include"] as bool?;
            // Unboxing needs the exact stored type, so each entry must hold a double, bool or the
            // matching enum, as SaveState stores them. A missing key throws.
            this.Value = (double)dictForParameter["value"];
            // This must come after the Value assignment above, because the Value setter always
            // writes the previous value into LastValue; restoring lastValue last is what makes it
            // match the saved state.
            this.LastValue =(double)dictForParameter["lastValue"];
            // This writes the error to native memory and into linked parameters as any other Error
            // change would.
            this.Error = (double)dictForParameter["error"];
            this.Damping = (double)dictForParameter["damping"];
            this.UndampedShift = (double)dictForParameter["undampedShift"];
            this.UseLimit = (bool)dictForParameter["useLimit"];
            this.HitLimit = (bool)dictForParameter["hitLimit"];
            this.MinValue = (double)dictForParameter["minValue"];
            this.MaxValue = (double)dictForParameter["maxValue"];
            this.Mode = (CDParameterMode)dictForParameter["mode"];
            this.Flags = (CDRefinementParameterFlags)dictForParameter["flags"];
            // The lists come back as the same objects SaveState held, not copies, so changes made
            // to those lists since saving are still present.
            this.Children = dictForParameter["children"] as List<CDRefinementParameter>;
            this.Parent = dictForParameter["parent"] as CDRefinementParameter;
            this.Master = dictForParameter["master"] as CDRefinementParameter;
            this.LinkedObjects = dictForParameter["linkedObjects"] as List<CDRefinementParameter>;
            CDRefinementParameter.DoNotPropagateValueChanges = false;
            this.Updating = false;
        }

        /// <summary>
        /// Returns a dictionary to be used to Save for undoing refinements. This function needs to be
        /// public so that it can be called from the module code and via the command tree from the R3.
        /// </summary>
        /// <param name="theParameters">All parameteres.</param>
        /// <returns>A dictionary of the state of parameters.</returns>
        public static Dictionary<string, Dictionary<string, object>> SaveStatesForParameters(List<CDRefinementParameter> theParameters)
        {
            if (theParameters == null || theParameters.Count < 1)
            {
                return null;
            }

            Dictionary<string, Dictionary<string, object>> dict = new Dictionary<string, Dictionary<string, object>>();
            // Every node is saved, leaves and branches alike, walking the tree depth first from
            // the stack.
            Stack<CDRefinementParameter> parameterStack = new Stack<CDRefinementParameter>(theParameters);

            while (parameterStack.Any())
            {
                CDRefinementParameter parameter = parameterStack.Pop();
                Dictionary<string, object> parameterDict = parameter.SaveState();
                // PrettyPath is the key, so every parameter in the tree needs a non-null one, and
                // parameters sharing a path keep only the state of the last one popped.
                dict[parameter.PrettyPath] = parameterDict;
                if (parameter.Children != null)
                {
                    foreach (CDRefinementParameter child in parameter.Children)
                    {
                        parameterStack.Push(child);
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Restores the state of each parameter from a saved dictionary.
        /// </summary>
        /// <param name="theParameters">All parameters.</param>
        /// <param name="dictForParameters">A dictionary holding the state of each parameter.</param>
        public static void RestoreParameters(List<CDRefinementParameter> theParameters, Dictionary<string, Dictionary<string, object>> dictForParameters)
        {
            if (theParameters == null || dictForParameters == null)
            {
                return;
            }

            Stack<CDRefinementParameter> parameterStack = new Stack<CDRefinementParameter>(theParameters);

            while (parameterStack.Any())
            {
                CDRefinementParameter parameter = parameterStack.Pop();

                Dictionary<string, object> parameterDict = null;
                // Parameters with no saved entry keep their current state.
                if (dictForParameters.TryGetValue(parameter.PrettyPath, out parameterDict)
                    && parameterDict != null)
                {
                    parameter.RestoreState(parameterDict);
                }

                // Children are read after RestoreState, so the walk follows the restored child
                // lists.
                if (parameter.Children != null)
                {
                    foreach (CDRefinementParameter child in parameter.Children)
                    {
                        parameterStack.Push(child);
                    }
                }
            }
        }
        #endregion
    }
}
