using System.Windows.Input;

namespace CMGraphView.Model
{
    /// <summary>
    /// A part of the scroller's thumb that the mouse can take: the rectangle it covers on screen
    /// and the mouse cursor shown over it.
    /// </summary>
    internal class CMCursor
    {
        public CMCursor(CMRect area, Cursor cursor)
        {
            Area = area;
            Cursor = cursor;
        }

        public CMRect Area { get; private set; }
        public Cursor Cursor { get; private set; }

        public bool Contains(CMScreenPoint p)
        {
            return Area.Contains(p);
        }
    }
}
