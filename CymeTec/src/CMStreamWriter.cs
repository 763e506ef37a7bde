namespace CymeTec
{
    using System;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// A text writer for exported data: numbers are formatted with the invariant culture, so a
    /// file reads the same whatever the user's regional settings.
    /// </summary>
    public class CMStreamWriter : StreamWriter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CMStreamWriter" /> class.
        /// </summary>
        public CMStreamWriter(Stream stream)
            : base(stream)
        {
        }

        public override IFormatProvider FormatProvider
        {
            get { return CultureInfo.InvariantCulture; }
        }
    }
}
