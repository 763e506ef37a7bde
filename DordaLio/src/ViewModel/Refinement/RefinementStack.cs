/*
 * Keeps a history of refinement cycles that can be stepped backward and forward, like undo and
 * redo. Each CDRefinementSavedCycle holds a snapshot of parameter states plus fit statistics and
 * the profile range from the end of a cycle. RefinementStack keeps these cycles with the newest on
 * top, while StackDepth is a cursor counted from the oldest cycle at index 0. Moving the cursor
 * back and then saving a new cycle first discards every cycle newer than the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using log4net;

namespace DordaLio.ViewModel.Refinement
{
    //! saved details of a refinment cycle
    public class CDRefinementSavedCycle
    {
        public double GOF;
        public double Rexp;
        public double Rwp;
        public double minX;
        public double maxX;
        public RefinementProfileType profileType;
        public Stack<double> chi2;
        public IntPtr correlationMatrix;
        /// <summary>
        /// A new list holding the same parameter objects, so RestoreParameters applies the saved
        /// state to those exact instances.
        /// </summary>
        private List<CDRefinementParameter> savedParameters;
        /// <summary>
        /// Parameter states from CDRefinementParameter.SaveStatesForParameters, keyed by string,
        /// taken at the moment the cycle is saved.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> savedState;

        public CDRefinementSavedCycle(List<CDRefinementParameter> theParameters)
        {
            SaveParameters(theParameters);
        }

        // called at the end of each refinement cycle.
        public CDRefinementSavedCycle(List<CDRefinementParameter> theParameters, IntPtr theCorrelationMatrix, IntPtr theProfile, Stack<double> theChi2Stack, double theGOF, double theRwp, double theRexp) :
            this(theParameters)
        {
            SaveParameters(theParameters);
            correlationMatrix = RefinementWrapper.copyMatrix(theCorrelationMatrix);
            // The chi2 values go into a new stack, so later pushes to the caller's stack do not
            // change this cycle.
            chi2 = new Stack<double>(theChi2Stack.ToList());
            RefinementProfile profile = Marshal.PtrToStructure<RefinementProfile>(theProfile);
            profileType = profile.profileType;
            minX = profile.minX;
            maxX = profile.maxX;
            GOF = theGOF;
            Rwp = theRwp;
            Rexp = theRexp;
        }

        private void SaveParameters(List<CDRefinementParameter> theParameters)
        {
            savedState = CDRefinementParameter.SaveStatesForParameters(theParameters);
            savedParameters = theParameters.ToList();
        }

        public void RestoreParameters()
        {
            CDRefinementParameter.RestoreParameters(savedParameters, savedState);
        }
    }

    public class RefinementStack : Stack<CDRefinementSavedCycle>
    {
        /// <summary>
        /// Cursor into the cycles, counted from the oldest; it stays 0 while the stack is empty.
        /// </summary>
        private int StackDepth { get; set; }

        public RefinementStack()
        {
            StackDepth = 0;
        }

        public bool IsEmpty()
        {
            return Count == 0;
        }

        public void SaveCycle(CDRefinementSavedCycle newCycle)
        {
            // we always place this new state at the end.
            RemoveNewerCycles();
            Push(newCycle);
            // The cursor moves to the new top; for example, after the third save it is 2.
            StackDepth = EndIndex;
        }

        // removes saved cycles until the one pointed to by StackDepth is at the end of the array.
        private void RemoveNewerCycles()
        {
            // Pop removes the newest cycle, so popping until EndIndex equals StackDepth drops only
            // cycles newer than the cursor. With 4 cycles and the cursor at 1, two are removed.
            while (StackDepth < EndIndex)
            {
                Pop();
            }
        }

        public CDRefinementSavedCycle CurrentCycle
        {
            get
            {
                // On an empty stack EndIndex is -1, so the cursor of 0 is out of range and null is
                // returned.
                if (StackDepth < 0 || StackDepth > EndIndex)
                {
                    return null;
                }

                // ToArray on a Stack lists the newest first, so reversing it lets the cursor index
                // from the oldest.
                return ToArray().Reverse().ToArray()[StackDepth];
            }
        }

        public CDRefinementSavedCycle LastCycle
        {
            get
            {
                if (CanGoBackwards())
                {
                    var cycles = ToArray().Reverse().ToArray();
                    // Reading this property moves the cursor back one before indexing, so two
                    // reads step back two cycles.
                    return cycles[--StackDepth];
                }
                return null;
            }
        }

        public CDRefinementSavedCycle NextCycle
        {
            get
            {
                if (CanGoForwards())
                {
                    var cycles = ToArray().Reverse().ToArray();
                    // Reading this property moves the cursor forward one; it is only allowed while
                    // a newer cycle exists.
                    return cycles[++StackDepth];
                }
                return null;
            }
        }

        public bool CanGoForwards()
        {
            return StackDepth < EndIndex;
        }

        public bool CanGoBackwards()
        {
            return StackDepth > 0;
        }

        private int EndIndex
        {
            get
            {
                return Count - 1;
            }
        }
    }
}
