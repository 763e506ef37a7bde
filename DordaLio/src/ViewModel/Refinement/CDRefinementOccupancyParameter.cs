/*
 * Builds a parameter tree for one C-land RefinementSite. The site-level constructor reads the
 * site's occupant array and makes one child parameter per occupant, each bound to that occupant's
 * occupancy value. It then links the children so their occupancies start out summing to 1. Each
 * child first reads its value from C memory, is clamped and adjusted here, and is written back
 * with UpdatePointedToValue, so the tree and the C structs agree after construction. With more
 * than one occupant, the earlier children stay free and the last one gets a link factor of -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using WinCD;

namespace DordaLio.ViewModel.Refinement
{
    public class CDRefinementOccupancyParameter : CDRefinementParameter
    {
        /// <summary>
        /// For the site-level parameter this is the pointer passed to the constructor; for each
        /// occupant child it is the RefinementSite address read through that pointer.
        /// </summary>
        public IntPtr Site;
        /// <summary>
        /// Address of the RefinementSiteOccupant struct for an occupant child; IntPtr.Zero for the
        /// site-level parameter, which has no single occupant.
        /// </summary>
        public IntPtr Occupant;

        public CDRefinementOccupancyParameter(string name, IntPtr thePointer) : base(name, thePointer)
        {

        }

        /// <summary>
        /// theSite must point at a location that holds a RefinementSite pointer, so it is read once
        /// with ReadIntPtr before marshalling; Children can end up null when the site has no
        /// occupants.
        /// </summary>
        public CDRefinementOccupancyParameter(IntPtr theSite)
        {
            RefinementSite site = Marshal.PtrToStructure<RefinementSite>(Marshal.ReadIntPtr(theSite));
            Name = site.label;
            Site = theSite;
            Occupant = IntPtr.Zero;
            Children = CreateOccupantParametersForSite(theSite);
            // Must run after Children is assigned, because it clamps and links the freshly created
            // occupant children.
            SetupOccupancyParameters();
        }

        //!--------------------
        //! creates and returns an array of occupant-for-site parametrs for the given site.
        //! The pointer parameter must be a pointer to RefinementSite in C-land
        //!---------------------

        public static List<CDRefinementParameter> CreateOccupantParametersForSite(IntPtr sitePtr)
        {
            // Every early exit returns null rather than an empty list, and
            // SetupOccupancyParameters treats a null Children as nothing to link.
            if (sitePtr == IntPtr.Zero)
            {
                return null;
            }

            // Get the C-struct for the RefinementSite
            RefinementSite siteStruct = Marshal.PtrToStructure<RefinementSite>(Marshal.ReadIntPtr(sitePtr));

            IntPtr occupantsPtr = siteStruct.occupants;
            if (occupantsPtr == IntPtr.Zero)
            {
                return null;
            }

            // The occupants field points at a DynamicArrayRec whose objects member is an array of
            // pointers, one per occupant.
            DynamicArrayRec occupants = Marshal.PtrToStructure<DynamicArrayRec>(occupantsPtr);
            int size = IntPtr.Size;

            if (occupants.count < 1)
            {
                return null;
            }
            List<CDRefinementParameter> theChildren = new List<CDRefinementParameter>(occupants.count);
            for (int i = 0; i < occupants.count; i++)
            {
                // Steps through the pointer array one slot at a time; with 8-byte pointers, i = 2
                // reads the slot at objects + 16.
                var newPtr = new IntPtr(((IntPtr)(occupants.objects)).ToInt64() + i * size);
                var siteOccupantStruct = Marshal.PtrToStructure<RefinementSiteOccupant>(Marshal.ReadIntPtr(newPtr));
                string name = siteOccupantStruct.symbol;
                // valuePtr is the pointer RefinementWrapper.GetPointer gives for the occupant's
                // occupancy field, so the child's Value reads and writes that field.
                IntPtr valuePtr = RefinementWrapper.GetPointer<RefinementSiteOccupant>(Marshal.ReadIntPtr(newPtr), "occupancy");
                CDRefinementOccupancyParameter param = new CDRefinementOccupancyParameter(name, valuePtr);
                param.Site = Marshal.ReadIntPtr(sitePtr);
                param.Occupant = Marshal.ReadIntPtr(newPtr);
                // Loads the current C-land occupancy into the child so SetupOccupancyParameters
                // can clamp it before writing it back.
                param.SetInitialValueUsingPointedToValue();
                theChildren.Add(param);
            }
            return theChildren;
        }

        // Set up the parameter linkages within the selected site. This is extremely basic: it assumes that if there are N occupations in the list,
        // then the first N-1 are kParameterModeFree, and the last one's mode is set to kParameterModeTrackMasterShift.
        private void SetupOccupancyParameters()
        {
            if (Children == null || Children.Count < 1)
            {
                return;
            }

            int numChildren = Children.Count;
            // A lone occupant is only clamped into 0..1 and left free; for example, 1.3 becomes
            // 1.0 and is written back.
            if (numChildren == 1)
            {
                CDRefinementOccupancyParameter child = Children.First() as CDRefinementOccupancyParameter;
                if (child.Value < 0.0)
                {
                    child.Value = 0.0;
                }
                else if (child.Value > 1.0)
                {
                    child.Value = 1.0;
                }
                child.Mode = CDParameterMode.kParameterModeFree;
                child.SetLimits(0, 1);
                child.UpdatePointedToValue();
            }
            else if (numChildren == 2)
            {
                CDRefinementOccupancyParameter child1 = Children.First() as CDRefinementOccupancyParameter;
                CDRefinementOccupancyParameter child2 = Children.Last() as CDRefinementOccupancyParameter;
                if (child1.Value < 0.0)
                {
                    child1.Value = 0.0;
                }
                else if (child1.Value > 1.0)
                {
                    child1.Value = 1.0;
                }
                child1.SetLimits(0.0, 1.0);
                // The second occupant takes the remainder, so a first value of 0.7 gives 0.3, and
                // the pair starts summing to exactly 1.
                child2.Value = 1.0 - child1.Value;
                child1.UpdatePointedToValue();
                child2.UpdatePointedToValue();

                child1.Mode = CDParameterMode.kParameterModeFree;
                child1.LinkedObjects = new List<CDRefinementParameter>() { child2 };
                child2.LinkFactor = -1.0;
                child2.Mode = CDParameterMode.kParameterModeTrackMasterShift;
                child2.Master = child1;
            }
            else if (numChildren > 2)
            {
                CDRefinementOccupancyParameter lastChild = Children.Last() as CDRefinementOccupancyParameter;
                var freeChildren = ArrayByRemovingLast(Children);
                double total = 0.0;
                foreach (CDRefinementOccupancyParameter child in freeChildren)
                {
                    if (child.Value < 0.0)
                    {
                        child.Value = 0.0;
                    }
                    else if (child.Value > 1.0 - total)
                    {
                        child.Value = 1.0 - total;
                    }
                    total += child.Value;

                    child.SetLimits(0.0, 1.0);
                    child.UpdatePointedToValue();
                    child.Mode = CDParameterMode.kParameterModeFree;
                    // Every free child lists the last child as its linked object, so a change to
                    // any of them reaches the one balancing occupancy.
                    child.LinkedObjects = new List<CDRefinementParameter>() { lastChild };
                }
                // Uses the running total from the loop, so the last occupancy is whatever keeps
                // the whole site summing to 1.
                lastChild.Value = 1.0 - total;
                lastChild.LinkFactor = -1.0;
                lastChild.Mode = CDParameterMode.kParameterModeTrackMasterShift;
                lastChild.Master = null;
                lastChild.UpdatePointedToValue();
            }
        }

        /// <summary>
        /// Returns a copy without the final element and leaves the original list untouched; the
        /// only caller passes a list of more than two items, so the index is valid.
        /// </summary>
        private List<CDRefinementParameter> ArrayByRemovingLast(List<CDRefinementParameter> theArray)
        {
            if (theArray == null)
            {
                return null;
            }
            var newArray = theArray.ToList();
            newArray.RemoveAt(theArray.Count - 1);
            return newArray;
        }
    }
}
