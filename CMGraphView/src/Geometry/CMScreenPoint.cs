using System;

namespace CMGraphView
{
    /// <summary>
    /// A point on the screen, in device-independent units, y growing downwards.
    /// </summary>
    public struct CMScreenPoint
    {
        internal double x;
        internal double y;

        public CMScreenPoint(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public double X => x;

        public double Y => y;

        public static ScreenVector operator -(CMScreenPoint a, CMScreenPoint b)
        {
            return new ScreenVector(a.x - b.x, a.y - b.y);
        }

        public static CMScreenPoint operator +(CMScreenPoint p, ScreenVector v)
        {
            return new CMScreenPoint(p.x + v.X, p.y + v.Y);
        }

        public static CMScreenPoint operator -(CMScreenPoint p, ScreenVector v)
        {
            return new CMScreenPoint(p.x - v.X, p.y - v.Y);
        }

        /// <summary>
        /// Distance to another point.
        /// </summary>
        public double DistanceTo(CMScreenPoint other)
        {
            return Math.Sqrt(((other.x - x) * (other.x - x)) + ((other.y - y) * (other.y - y)));
        }
    }

    /// <summary>
    /// The difference of two screen points.
    /// </summary>
    public struct ScreenVector
    {
        public ScreenVector(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }

    /// <summary>
    /// A size on the screen.
    /// </summary>
    public struct CMSize
    {
        public CMSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }

        public double Height { get; }
    }

    /// <summary>
    /// A rectangle on the screen, from its top-left and bottom-right corners.
    /// </summary>
    public struct CMRect
    {
        public CMRect(CMScreenPoint topLeft, CMScreenPoint bottomRight)
            : this(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y)
        {
        }

        /// <summary>
        /// A negative width or height moves the left or top edge, so the rectangle never has a
        /// negative size.
        /// </summary>
        public CMRect(double left, double top, double width, double height)
        {
            Left = width < 0 ? left + width : left;
            Top = height < 0 ? top + height : top;
            Width = Math.Abs(width);
            Height = Math.Abs(height);
        }

        public double Left { get; }

        public double Top { get; }

        public double Width { get; }

        public double Height { get; }

        public double Right => Left + Width;

        public double Bottom => Top + Height;

        public bool Contains(CMScreenPoint p)
        {
            return p.X >= Left && p.X <= Right && p.Y >= Top && p.Y <= Bottom;
        }

        public bool IntersectsWith(CMRect other)
        {
            return other.Left <= Right && other.Right >= Left && other.Top <= Bottom && other.Bottom >= Top;
        }
    }
}
