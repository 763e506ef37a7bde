namespace CymeTec
{
    using System;
    using System.Windows.Media;

    /// <summary>
    /// A WPF colour that binary serialization can store, for serializable classes that hold colours.
    /// </summary>
    [Serializable]
    public class SerializableColor
    {
        private readonly byte a;
        private readonly byte r;
        private readonly byte g;
        private readonly byte b;

        /// <summary>
        /// Initializes a new instance of the <see cref="SerializableColor" /> class.
        /// </summary>
        public SerializableColor(Color color)
        {
            a = color.A;
            r = color.R;
            g = color.G;
            b = color.B;
        }

        public Color GetColor()
        {
            return Color.FromArgb(a, r, g, b);
        }
    }
}
