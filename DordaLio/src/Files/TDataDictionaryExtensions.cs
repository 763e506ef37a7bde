/*
 * Decodes typed values from a dictionary of raw byte records, each method reading its key's byte
 * array with BitConverter in the machine's byte order at fixed offsets. Most readers return a
 * default when the key is absent: false, zero, transparent, an empty array or a zero-filled
 * struct. ReadString, ReadChar and ReadRect index the dictionary directly, so a missing key throws
 * KeyNotFoundException. The methods share no state and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using CymeTec;
using System.Windows.Media;
namespace DordaLio.Files
{
	public static class TDataDictionaryExtensions
	{
		public static bool ReadBoolean(this Dictionary<string, byte[]> dictionary, string key)
		{
			// ToBoolean looks only at the first byte, so any nonzero first byte reads as true.
			if (dictionary.ContainsKey(key)) return BitConverter.ToBoolean(dictionary[key], 0);
			return false;
		}

		public static int ReadInt(this Dictionary<string, byte[]> dictionary, string key)
		{
			if (dictionary.ContainsKey(key)) return BitConverter.ToInt32(dictionary[key], 0);
			return 0;
		}

		public static uint ReadUInt(this Dictionary<string, byte[]> dictionary, string key)
		{
			if (dictionary.ContainsKey(key)) return BitConverter.ToUInt32(dictionary[key], 0);
			return 0;
		}

		public static float ReadFloat(this Dictionary<string, byte[]> dictionary, string key)
		{
			if (dictionary.ContainsKey(key)) return BitConverter.ToSingle(dictionary[key], 0);
			return 0.0f;
		}

		public static string ReadString(this Dictionary<string, byte[]> dictionary, string key)
		{
			// The whole array is decoded as UTF-8, with no length prefix.
			return Encoding.UTF8.GetString(dictionary[key]);
		}

		public static char ReadChar(this Dictionary<string, byte[]> dictionary, string key)
		{
			// Only the first byte is used, so a byte above 127 becomes the code point with that
			// number rather than being decoded as UTF-8.
			return (char)dictionary[key][0];
		}

		public static Rect ReadRect(this Dictionary<string, byte[]> dictionary, string key)
		{
			// Needs at least 32 bytes: x, y, width and height as doubles at offsets 0, 8, 16 and
			// 24.
			var valueBytes = dictionary[key];
			var x = BitConverter.ToDouble(valueBytes, 0);
			var y = BitConverter.ToDouble(valueBytes, 8);
			var w = BitConverter.ToDouble(valueBytes, 16);
			var h = BitConverter.ToDouble(valueBytes, 24);
			return new Rect(x, y, w, h);
		}

		public static string[] ReadStrings(this Dictionary<string, byte[]> dictionary, string key)
		{
			if (dictionary.ContainsKey(key))
			{
				var valueBytes = dictionary[key];
				// Layout is a uint count, then for each string a uint byte length followed by that
				// many UTF-8 bytes.
				var stringsCount = BitConverter.ToUInt32(valueBytes, 0);
				// Each string needs at least its 4-byte length prefix, so a 12-byte record can
				// hold at most (12 - 4) / 4 = 2 strings.
				if (stringsCount > (valueBytes.Length - 4) / 4)
					throw new ArgumentException("String count exceeds the size of the record.", "key");
				var strings = new string[stringsCount];
				int index = 4;
				for (int i = 0; i < stringsCount; i++)
				{
					var stringLength = BitConverter.ToUInt32(valueBytes, index);
					index += 4;
					// Checks against the bytes left after the prefix; in a 20-byte record, with
					// index 8 after the first prefix, that string may be at most 12 bytes.
					if (stringLength > valueBytes.Length - index)
						throw new ArgumentException("String length exceeds the size of the record.", "key");
					var stringValue = Encoding.UTF8.GetString(valueBytes.Skip(index).Take((int)stringLength).ToArray());
					strings[i] = stringValue;
					index += (int)stringLength;
				}
				return strings;
			}
			return new string[0];
		}

		public static System.Windows.Media.Color ReadColor(this Dictionary<string, byte[]> dictionary, string key)
		{
			if (dictionary.ContainsKey(key))
			{
				var valueBytes = dictionary[key];
				var r = BitConverter.ToSingle(valueBytes, 0);
				var g = BitConverter.ToSingle(valueBytes, 4);
				var b = BitConverter.ToSingle(valueBytes, 8);
				var a = BitConverter.ToSingle(valueBytes, 12);
				// Stored order is r, g, b, a, but FromScRgb takes alpha first.
				return System.Windows.Media.Color.FromScRgb(a, r, g, b);
			}
			return Colors.Transparent;
		}

		/// <summary>
		/// The same four floats as ReadColor, read as the device components (0 to 1) of the
		/// older documents rather than as scRGB.
		/// </summary>
		public static System.Windows.Media.Color ReadLegacyColor(this Dictionary<string, byte[]> dictionary, string key)
		{
			var c = dictionary.ReadColor(key);
			// Each component is scaled to 0-255 and rounded half to even, so 0.5 gives 127.5 and
			// rounds to 128.
			return System.Windows.Media.Color.FromArgb((byte)Math.Round(255 * c.ScA), (byte)Math.Round(255 * c.ScR), (byte)Math.Round(255 * c.ScG), (byte)Math.Round(255 * c.ScB));
		}

		public static double ReadDouble(this Dictionary<string, byte[]> dictionary, string key)
		{
			return dictionary.ContainsKey(key) ? BitConverter.ToDouble(dictionary[key], 0) : 0;
		}

		/// <summary>Nine doubles, row by row; a zero matrix when the key is missing.</summary>
		public static CMMatrix ReadMatrix(this Dictionary<string, byte[]> dictionary, string key)
		{
			var matrix = new CMMatrix();
			if (dictionary.ContainsKey(key))
			{
				var valueBytes = dictionary[key];
				for (int i = 0; i < 9; i++)
				{
					// i / 3 is the row and i % 3 the column; i = 5 reads row 1, column 2 from byte
					// offset 40.
					matrix[i / 3, i % 3] = BitConverter.ToDouble(valueBytes, 8 * i);
				}
			}
			return matrix;
		}

		public static System.Windows.Point ReadPoint(this Dictionary<string, byte[]> dictionary, string key)
		{
			double x = 0, y = 0;
			if (dictionary.ContainsKey(key))
			{
				var valueBytes = dictionary[key];
				x = BitConverter.ToDouble(valueBytes, 0);
				y = BitConverter.ToDouble(valueBytes, 8);
			}
			return new System.Windows.Point(x, y);
		}

		public static System.Windows.Size ReadSize(this Dictionary<string, byte[]> dictionary, string key)
		{
			double x = 0, y = 0;
			if (dictionary.ContainsKey(key))
			{
				var valueBytes = dictionary[key];
				x = BitConverter.ToDouble(valueBytes, 0);
				y = BitConverter.ToDouble(valueBytes, 8);
			}
			return new System.Windows.Size(x, y);
		}

		public static CMVector ReadVector(this Dictionary<string, byte[]> dictionary, string key)
		{
			double x = 0, y = 0, z = 0;
			if (dictionary.ContainsKey(key))
			{
				var valueBytes = dictionary[key];
				x = BitConverter.ToDouble(valueBytes, 0);
				y = BitConverter.ToDouble(valueBytes, 8);
				z = BitConverter.ToDouble(valueBytes, 16);
			}
			// Needs 24 bytes: x, y and z as doubles at offsets 0, 8 and 16.
			return new CMVector(x, y, z);
		}

	}
}
