/*
 * Describes one axis: a label, units, and two settable pairs of limits, Min and Max alongside
 * AbsoluteMin and AbsoluteMax.
 */
namespace CMGraphView.Model {
    public interface CMIAxisFormat {
        string Label {
            get;
            set;
        }

        double AbsoluteMin {
            get;
            set;
        }

        double AbsoluteMax {
            get;
            set;
        }

        double Min {
            get;
            set;
        }

        double Max {
            get;
            set;
        }

        string Units {
            get;
            set;
        }
    }
}
