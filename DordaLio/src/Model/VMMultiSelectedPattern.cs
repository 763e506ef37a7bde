/*
 * Declares a view-model built from a list of patterns, with a nested series type; neither stores
 * any state.
 */
using System.Collections.Generic;
using System.Windows;

namespace DordaLio.Model
{
    public class VMMultiSelectedPattern
    {
        public class VMMultiSelectedInternalSerie
        {
        }

        public VMMultiSelectedPattern(IList<CDPattern> patterns)
        {
            
        }
    }
}
