namespace CymeTec
{
    using System;

    /// <summary>
    /// Converts strings or integers to enum
    /// </summary>
    /// <typeparam name="T">class can only be an Enum</typeparam>
    public static class EnumConverter<T> where T : struct
    {
        /// <summary>
        /// converts a int to an enum, if it isn't there, returns the default value
        /// </summary>
        /// <param name="intToConvert">int value to convert to enum</param>
        /// <returns>enum of integer or default enum</returns>
        public static T FromIntToEnum(int intToConvert)
        {
            // IsDefined throws ArgumentException when T is not an enum or its underlying type is
            // not int. Both cases return default(T) instead of throwing.
            try
            {
                if (Enum.IsDefined(typeof(T), intToConvert))
                {
                    return (T)Enum.ToObject(typeof(T), intToConvert);
                }
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidCastException)
            {
            }

            return default(T);
        }

        /// <summary>
        /// converts a string to an enum, if it isn't there, returns the default value
        /// </summary>
        /// <param name="charToConvert">char value to convert to enum</param>
        /// <returns>enum of string or default enum</returns>
        public static T ToEnum(char charToConvert)
        {
            try
            {
                // The char becomes its UTF-16 code, so 'A' maps to the member whose value is 65,
                // not to a member named A.
                int answer = Convert.ToInt32(charToConvert);
                if (Enum.IsDefined(typeof(T), answer))
                {
                    return (T)Enum.ToObject(typeof(T), answer);
                }
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidCastException)
            {
            }

            return default(T);
        }
    }
}
