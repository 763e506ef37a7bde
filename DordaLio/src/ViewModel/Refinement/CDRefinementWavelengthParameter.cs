/*
 * Models the radiation wavelength of a C-land RefinementProfile as one master parameter with three
 * children, bound to the profile's primary wavelength, secondary wavelength and intensity ratio
 * fields. In monochromatic mode the master is a leaf whose value drives the primary child through
 * a track-master-value link with factor 1. In dual mode that link is dropped, the master stops
 * being a leaf and the children are edited directly. Each mode switch writes isDualWavelength back
 * into the profile, and dual mode is entered only for X-ray profiles.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DordaLio.Model;

namespace DordaLio.ViewModel.Refinement
{
    public class CDRefinementWavelengthParameter : CDRefinementParameter
    {
        public CDRefinementWavelengthParameter(string theName, IntPtr thePointer) : base(theName, thePointer)
        {
        }

        /// <summary>
        /// Lets code that walks a parameter tree pick out wavelength entries, including the master
        /// and its children, without type checks.
        /// </summary>
        public override bool IsWavelengthParameter
        {
            get
            {
                return true;
            }
        }
    }

    public class CDRefinementMasterWavelengthParameter : CDRefinementWavelengthParameter
    {
        private bool useDualWavelength = false;
        public bool UseDualWavelength
        {
            get
            {
                return useDualWavelength;
            }
            set
            {
                if (useDualWavelength != value)
                {
                    useDualWavelength = value;
                    // IsLeaf is derived from this flag, so its change is announced along with
                    // UseDualWavelength itself.
                    NotifyInheritedPropertyChanged<CDRefinementMasterWavelengthParameter>(x => x.IsLeaf);
                    NotifyInheritedPropertyChanged<CDRefinementMasterWavelengthParameter>(x => x.UseDualWavelength);
                }
            }
        }
        private CDRefinementWavelengthParameter primaryWavelength;
        private CDRefinementWavelengthParameter secondaryWavelength;
        private CDRefinementWavelengthParameter intensityRatio;
        private IntPtr profilePtr;

        /// <summary>
        /// Builds an empty master with no profile and no children; the default of false means the
        /// setter raises no notifications here.
        /// </summary>
        public CDRefinementMasterWavelengthParameter() : base(string.Empty, IntPtr.Zero)
        {
            UseDualWavelength = false;
            primaryWavelength = null;
            secondaryWavelength = null;
            intensityRatio = null;
            profilePtr = IntPtr.Zero;
        }

        public CDRefinementMasterWavelengthParameter(string theName, IntPtr theProfile) : base(theName, IntPtr.Zero)
        {
            profilePtr = theProfile;
            // The master itself is given IntPtr.Zero, and only these three children are bound to
            // C-land fields of the profile.
            primaryWavelength = new CDRefinementWavelengthParameter("Primary", RefinementWrapper.GetPointer<RefinementProfile>(profilePtr, "lambdaAngstroms"));
            secondaryWavelength = new CDRefinementWavelengthParameter("Secondary", RefinementWrapper.GetPointer<RefinementProfile>(profilePtr, "lambda2Angstroms"));
            intensityRatio = new CDRefinementWavelengthParameter("Ratio", RefinementWrapper.GetPointer<RefinementProfile>(profilePtr, "radiationIntensityRatio"));
            Children = new List<CDRefinementParameter>() { primaryWavelength, secondaryWavelength, intensityRatio };
            SetLimits(0.01, 100);
            primaryWavelength.SetLimits(0.01, 100);
            secondaryWavelength.SetLimits(0.01, 100);
            intensityRatio.SetLimits(0.01, 100);
            // The chained assignment gives the master and both wavelength children the
            // forbid-include flag, while the ratio gets the allow-exclude flag.
            primaryWavelength.Flags = secondaryWavelength.Flags = this.Flags = CDRefinementParameterFlags.kRefinementParameterForbidIncludeFlag;
            intensityRatio.Flags = CDRefinementParameterFlags.kRefinementParameterAllowExcludeFlag;

            // construct the dual-wavelength mode to match the profile
            if (Marshal.PtrToStructure<RefinementProfile>(profilePtr).isDualWavelength)
            {
                // The stored isDualWavelength decides the starting mode, and the chosen conversion
                // writes that same mode back to the profile.
                ConvertToDualWavelength();
            }
            else
            {
                ConvertToMonochromaticWavelength();
            }
        }

        public bool AllowDualWavelength()
        {
            RefinementProfile profile = Marshal.PtrToStructure<RefinementProfile>(profilePtr);
            return profile.radiationType == RadiationType.XRays;
        }

        public void ConvertToDualWavelength()
        {
            // Non-X-ray profiles stay monochromatic; the call returns without touching flags,
            // links or the profile.
            if (!AllowDualWavelength())
            {
                return;
            }

            // Clears allow-include on the master, the reverse of what
            // ConvertToMonochromaticWavelength sets.
            Flags &= ~CDRefinementParameterFlags.kRefinementParameterAllowIncludeFlag;
            if (LinkedObjects != null)
            {
                // Releases each dependent, normally the primary wavelength, so it no longer
                // follows the master and can be refined on its own.
                foreach (CDRefinementParameter dependent in LinkedObjects)
                {
                    dependent.Master = null;
                    dependent.Mode = CDParameterMode.kParameterModeFree;
                }
            }
            LinkedObjects = null;
            UseDualWavelength = true;
            WavelengthModeChanged();
        }

        public void ConvertToMonochromaticWavelength()
        {
            Flags |= CDRefinementParameterFlags.kRefinementParameterAllowIncludeFlag;
            // Takes the primary's current value before linking, so the master starts at the
            // wavelength already in the profile.
            Value = primaryWavelength.Value;
            // With factor 1 the primary follows the master's value one to one, for example a
            // master of 1.5406 keeps the primary at 1.5406.
            primaryWavelength.Mode = CDParameterMode.kParameterModeTrackMasterValue;
            primaryWavelength.LinkFactor = 1.0;
            primaryWavelength.Master = this;
            LinkedObjects = new List<CDRefinementParameter>() { primaryWavelength };
            UseDualWavelength = false;
            WavelengthModeChanged();
        }

        private void WavelengthModeChanged()
        {
            // The default-constructed master has no profile, so nothing is written.
            if (profilePtr != IntPtr.Zero)
            {
                RefinementProfile profile = Marshal.PtrToStructure<RefinementProfile>(profilePtr);
                profile.isDualWavelength = UseDualWavelength;
                // The struct is read, changed and written back whole, so its other fields keep the
                // values just read from C memory.
                Marshal.StructureToPtr(profile, profilePtr, false);
            }
        }

        public override bool IsLeaf
        {
            get
            {
                // These parameters are not leaves because they do not represent a single parameter; they
                // have children.
                if (UseDualWavelength == false)
                {
                    return true;
                }
                return false;
            }
        }

        public override bool ShouldShowEditPopover
        {
            get
            {
                // The edit popover is offered only when dual wavelength is possible, that is for
                // X-ray profiles.
                if (AllowDualWavelength())
                {
                    return true;
                }
                return false;
            }
        }

        public override void UpdatePointedToValue()
        {
            // wavelengths are special; they do not correspond with only one C-land memory location.
            foreach (var child in Children)
            {
                // The master's own pointer is IntPtr.Zero, so each child writes its own field
                // instead.
                child.UpdatePointedToValue();
            }
        }

        public override void SetInitialValueUsingPointedToValue()
        {
            foreach (var child in Children)
            {
                child.SetInitialValueUsingPointedToValue();
            }

            // set my value from the primary pointer
            if (UseDualWavelength == false && primaryWavelength != null)
            {
                // Children are refreshed first so that, in monochromatic mode, the master copies
                // the primary wavelength just read from the profile.
                Value = primaryWavelength.Value;
            }
        }
    }
}
