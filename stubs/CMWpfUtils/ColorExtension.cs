// Stand-in for CMWpfUtils (the maker's WPF utility library, not in the tree): blending of two
// WPF colours.
using System;
using System.Windows.Media;

namespace CMWpfUtils
{
    public static class ColorExtension
    {
        /// <summary>
        /// Blends each channel (A, R, G, B) linearly: a at fraction 0, b at fraction 1.
        /// </summary>
        public static Color MixColors(this Color a, Color b, double fraction)
        {
            return Color.FromArgb(
                MixChannel(a.A, b.A, fraction),
                MixChannel(a.R, b.R, fraction),
                MixChannel(a.G, b.G, fraction),
                MixChannel(a.B, b.B, fraction));
        }

        private static byte MixChannel(byte a, byte b, double fraction)
        {
            var value = Math.Round(a * (1.0 - fraction) + b * fraction);
            return (byte)Math.Max(0.0, Math.Min(255.0, value));
        }
    }
}
