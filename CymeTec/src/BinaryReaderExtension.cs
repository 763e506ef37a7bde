namespace CymeTec
{
    using System;
    using System.IO;
    using System.Windows.Media;

    /// <summary>
    /// Reads numbers in the byte order of the file being imported: little-endian as BinaryReader
    /// does, or with the bytes reversed while FlipBytes is set (big-endian files of the older Mac
    /// formats).
    /// </summary>
    public static class BinaryReaderExtension
    {
        /// <summary>
        /// Gets or sets whether multi-byte values are byte-swapped. It is shared by every reader.
        /// </summary>
        public static bool FlipBytes { get; set; }

        public static short ReadEndiannessInt16(this BinaryReader reader)
        {
            return BitConverter.ToInt16(ReadOrdered(reader, 2), 0);
        }

        public static ushort ReadEndiannessUInt16(this BinaryReader reader)
        {
            return BitConverter.ToUInt16(ReadOrdered(reader, 2), 0);
        }

        public static int ReadEndiannessInt32(this BinaryReader reader)
        {
            return BitConverter.ToInt32(ReadOrdered(reader, 4), 0);
        }

        public static uint ReadEndiannessUInt32(this BinaryReader reader)
        {
            return BitConverter.ToUInt32(ReadOrdered(reader, 4), 0);
        }

        public static float ReadEndiannessSingle(this BinaryReader reader)
        {
            return BitConverter.ToSingle(ReadOrdered(reader, 4), 0);
        }

        /// <summary>
        /// Reads a legacy colour record: red, green and blue as 16-bit values from 0 to 65535.
        /// </summary>
        public static Color ReadColor(this BinaryReader reader)
        {
            byte red = (byte)(reader.ReadEndiannessUInt16() >> 8);
            byte green = (byte)(reader.ReadEndiannessUInt16() >> 8);
            byte blue = (byte)(reader.ReadEndiannessUInt16() >> 8);
            return Color.FromRgb(red, green, blue);
        }

        /// <summary>
        /// Reads three doubles as a vector.
        /// </summary>
        public static CMVector ReadDoubleVector(this BinaryReader reader)
        {
            double x = BitConverter.ToDouble(ReadOrdered(reader, 8), 0);
            double y = BitConverter.ToDouble(ReadOrdered(reader, 8), 0);
            double z = BitConverter.ToDouble(ReadOrdered(reader, 8), 0);
            return new CMVector(x, y, z);
        }

        private static byte[] ReadOrdered(BinaryReader reader, int count)
        {
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length < count)
            {
                throw new EndOfStreamException();
            }

            if (FlipBytes)
            {
                Array.Reverse(bytes);
            }

            return bytes;
        }
    }
}
