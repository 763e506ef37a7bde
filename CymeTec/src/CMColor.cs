namespace CymeTec
{
    using System;
    using System.Windows.Media;

    /// <summary>
    /// Device independent RGBA colour used by the render contexts. Components go from 0 to 1.
    /// </summary>
    public struct CMColor
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CMColor" /> struct.
        /// </summary>
        public CMColor(double r, double g, double b, double a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public double R { get; }

        public double G { get; }

        public double B { get; }

        public double A { get; }

        /// <summary>
        /// Gets whether this is CMColors.Undefined, the colour that means "draw nothing".
        /// </summary>
        public bool IsUndefined
        {
            get { return double.IsNaN(A); }
        }

        /// <summary>
        /// Linear interpolation: t = 0 gives from, t = 1 gives to.
        /// </summary>
        public static CMColor Interpolate(CMColor from, CMColor to, double t)
        {
            return new CMColor(
                from.R + ((to.R - from.R) * t),
                from.G + ((to.G - from.G) * t),
                from.B + ((to.B - from.B) * t),
                from.A + ((to.A - from.A) * t));
        }

        /// <summary>
        /// Converts to a WPF colour, clipping each component into 0 to 1.
        /// </summary>
        public Color ToColor()
        {
            return Color.FromArgb(ToByte(A), ToByte(R), ToByte(G), ToByte(B));
        }

        private static byte ToByte(double component)
        {
            return (byte)Math.Round(MathExtension.Clip(component, 0, 1) * 255);
        }
    }

    /// <summary>
    /// Named colours.
    /// </summary>
    public static class CMColors
    {
        public static readonly CMColor Black = new CMColor(0, 0, 0, 1);

        public static readonly CMColor White = new CMColor(1, 1, 1, 1);

        public static readonly CMColor Blue = new CMColor(0, 0, 1, 1);

        public static readonly CMColor Transparent = new CMColor(1, 1, 1, 0);

        /// <summary>
        /// No colour: a fill or stroke of this colour is not drawn.
        /// </summary>
        public static readonly CMColor Undefined = new CMColor(double.NaN, double.NaN, double.NaN, double.NaN);
    }

    /// <summary>
    /// Conversion from WPF colours.
    /// </summary>
    public static class CMColorExtension
    {
        public static CMColor ToCMColor(this Color color)
        {
            return new CMColor(color.R / 255.0, color.G / 255.0, color.B / 255.0, color.A / 255.0);
        }
    }
}
