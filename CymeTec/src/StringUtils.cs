using System.Text;

namespace CymeTec
{
    /// <summary>
    /// string utils and formatting tips for strings
    /// </summary>
    public static class StringUtils
    {
        #region public methods

        /// <summary>
        /// Changes the character in a string.
        /// </summary>
        /// <param name="text">The string to modify.</param>
        /// <param name="index">The index of the character to change</param>
        /// <param name="newChar">The new char to change to</param>
        /// <returns> The string to return. </returns>
        public static string ChangeCharacter(string text, int index, char newChar)
        {
            // index must be within 0 to Length - 1, or the StringBuilder indexer throws.
            StringBuilder builder = new StringBuilder(text);
            builder[index] = newChar;
            return builder.ToString();
        }

        /// <summary>
        /// Transforms a string into a UTF8 string.
        /// </summary>
        /// <param name="s">the string to format.</param> 
        /// <param name="trim">indicates whether or not white space will be trimmed  </param>
        /// <param name="addQuotes">indicates whether the result is put in double quotes, as a CSV field</param>
        /// <returns>a UTF8 string equivalent of the input string</returns>
        public static string ToUTF8(this string s, bool trim = true, bool addQuotes = false)
        {            
            // Re-reads the system ANSI bytes as UTF-8, which repairs text that was decoded with
            // the wrong code page: under code page 1252, "Ã©" becomes "é". Trimming happens before
            // the conversion. Quotes inside a quoted result are doubled.
            byte[] bytes = System.Text.Encoding.Default.GetBytes(trim ? s.Trim() : s);
            string utf8 = System.Text.Encoding.UTF8.GetString(bytes);
            return addQuotes ? "\"" + utf8.Replace("\"", "\"\"") + "\"" : utf8;
        }

        /// <summary>
        /// Converts a UTF8 string into a default encoded string
        /// </summary>
        /// <param name="s">The string to convert</param> 
        /// <returns>A formatted string.</returns>
        public static string FromUTF8(this string s)
        {
            // The reverse of ToUTF8, except that it always trims.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s.Trim());
            return System.Text.Encoding.Default.GetString(bytes);
        }

        /// <summary>
        /// Converts a ushort to a two character string
        /// </summary>
        /// <param name="num">the ushort value</param>
        /// <returns>the string of the two chars</returns>
        public static string ShortToTwoChars(ushort num)
        {
            // High byte first: 0x4142 gives "AB".
            return
            string.Empty +
            ((char)(num >> 8)).ToString() +
            ((char)(num & 0xFF)).ToString();
        }

        /// <summary>
        /// Converts a four character tag to a number, the first character in the high byte:
        /// "ABCD" gives 0x41424344.
        /// </summary>
        /// <param name="chars">the tag</param>
        /// <returns>the number of the tag</returns>
        public static long FourCharsToLong(string chars)
        {
            long value = 0;
            for (int i = 0; i < 4; i++)
            {
                value = (value << 8) | (byte)chars[i];
            }

            return value;
        }

        /// <summary>
        /// Truncates a string if its lengh is greater than a max
        /// </summary>
        /// <param name="value">value to truncate</param>
        /// <param name="maxLength">maximum length of string</param>
        /// <returns>the truncated string</returns>
        public static string Truncate(this string value, int maxLength)
        {  
            // Null and empty strings pass through unchanged. A negative maxLength makes Substring
            // throw.
            if(string.IsNullOrEmpty(value))
            {  
                return value;  
            }  
  
            if(value.Length > maxLength)
            {  
                return value.Substring(0, maxLength);  
            }  

            return value;  
        }
        #endregion
    }
}
