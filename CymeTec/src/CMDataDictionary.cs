namespace CymeTec
{
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// The records of a tagged binary block: each record is a 4-character tag, an Int32 length
    /// and that many bytes, kept by tag.
    /// </summary>
    public class CMDataDictionary : Dictionary<string, byte[]>
    {
        /// <summary>
        /// Reads the records of a block. A repeated tag throws.
        /// </summary>
        public static CMDataDictionary FromData(byte[] data)
        {
            var dictionary = new CMDataDictionary();
            var reader = ByteArrayToBinaryReader(data);
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string tag = new string(reader.ReadChars(4));
                int length = reader.ReadInt32();
                dictionary.Add(tag, reader.ReadBytes(length));
            }

            return dictionary;
        }

        /// <summary>
        /// Splits a block made of Int32-length-prefixed sub-blocks, and reads the records of each.
        /// </summary>
        public static IEnumerable<CMDataDictionary> SplitData(byte[] data)
        {
            var dictionaries = new List<CMDataDictionary>();
            var reader = ByteArrayToBinaryReader(data);
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                int length = reader.ReadInt32();
                dictionaries.Add(FromData(reader.ReadBytes(length)));
            }

            return dictionaries;
        }

        /// <summary>
        /// A reader over the bytes, positioned at their start.
        /// </summary>
        public static BinaryReader ByteArrayToBinaryReader(byte[] data)
        {
            return new BinaryReader(new MemoryStream(data));
        }
    }
}
