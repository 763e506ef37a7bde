/*
 * Declares a serializable linear series subtype that adds no members beyond an empty constructor.
 */
using System;

namespace CMGraphView.Model
{
    [Serializable()]
    class CMMixtureSerie : CMLinearSerie
    {
        public CMMixtureSerie() { }
    }
}
