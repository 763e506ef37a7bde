/*
 * Models editable curve nodes for a background series, each made of an anchor and a left and right
 * handle. The screen-side classes hold screen positions, selection state and visuals. They are
 * built either around a screen point with handles offset horizontally, or from a stored node's
 * data points. SetNodePoint moves one point and keeps the other two coupled to it. The public
 * data-side classes carry only data points and selection flags.
 */
using System.Windows;
using CymeTec;

namespace CMGraphView.Model
{
    internal class CMScreenBackgroundNode
    {
        public CMScreenBackgroundNodePoint Anchor { get; private set; }
        public CMScreenBackgroundNodePoint LeftHandle { get; private set; }
        public CMScreenBackgroundNodePoint RightHandle { get; private set; }
        public UIElement VisualElement => Anchor.VisualElement;
        /// <summary>
        /// Reading is true if any of the three points is selected, but setting writes only the
        /// anchor's flag, so assigning false leaves a selected handle selected.
        /// </summary>
        public bool Selected { get => Anchor.Selected || LeftHandle.Selected || RightHandle.Selected; set => Anchor.Selected = value; }
        public CMBackgroundSerie Parent { get; private set; }
        public CMScreenBackgroundNode(CMScreenPoint point, double radious, CMBackgroundSerie parent)
        {
            Anchor = new CMScreenBackgroundNodePoint(point.x, point.y, this);
            // Handles sit radious to each side at the same y; for example, point (10,5) with
            // radious 3 gives handles at (7,5) and (13,5).
            LeftHandle = new CMScreenBackgroundNodePoint(point.x - radious, point.y, this);
            RightHandle = new CMScreenBackgroundNodePoint(point.x + radious, point.y, this);
            Selected = false;
            Parent = parent;
        }
        public CMScreenBackgroundNode(CMBackgroundNode node, CMBackgroundSerie parent)
        {
            // Only DataPoint is copied here; this constructor sets no screen Point on any of the
            // three points.
            Anchor = new CMScreenBackgroundNodePoint(node.Anchor.DataPoint, this);
            LeftHandle = new CMScreenBackgroundNodePoint(node.LeftHandle.DataPoint, this);
            RightHandle = new CMScreenBackgroundNodePoint(node.RightHandle.DataPoint, this);
            Selected = false;
            Parent = parent;
        }
        public void SetNodePoint(CMScreenBackgroundNodePoint nodePoint, CMScreenPoint point)
        {
            // The offset is taken before Point is overwritten, because it measures how far the
            // point moved.
            ScreenVector diff = point - nodePoint.Point;
            nodePoint.Point = point;
            // Dragging the anchor moves both handles by the same offset. Dragging a handle moves
            // the other by the opposite offset, so moving the left by (-2,1) moves the right by
            // (2,-1). Any point that is neither the anchor nor the left handle is treated as the
            // right handle.
            if (nodePoint == Anchor)
            {
                LeftHandle.Point += diff;
                RightHandle.Point += diff;
            }
            else if (nodePoint == LeftHandle)
                RightHandle.Point -= diff;
            else
                LeftHandle.Point -= diff;
        }
    }
    internal class CMScreenBackgroundNodePoint
    {
        public DataPoint DataPoint { get; set; }
        public CMScreenPoint Point { get; set; }
        public bool Selected { get; set; }
        public UIElement VisualElement { get; set; }
        public CMScreenBackgroundNode Parent { get; private set; }
        public CMScreenBackgroundNodePoint(double x, double y, CMScreenBackgroundNode parent)
        {
            Point = new CMScreenPoint(x, y);
            Selected = false;
            Parent = parent;
        }
        public CMScreenBackgroundNodePoint(DataPoint dataPoint, CMScreenBackgroundNode parent)
        {
            DataPoint = dataPoint;
            Selected = false;
            Parent = parent;
        }
    }

    public class CMBackgroundNode
    {
        public CMBackgroundNodePoint Anchor { get; set; }
        public CMBackgroundNodePoint LeftHandle { get; set; }
        public CMBackgroundNodePoint RightHandle { get; set; }
        #region Constructors
        public CMBackgroundNode() { }
        #endregion

    }
    public class CMBackgroundNodePoint
    {
        public DataPoint DataPoint { get; set; }
        public bool Selected { get; set; }
        #region Constructors
        public CMBackgroundNodePoint() { }
        #endregion
    }
}
