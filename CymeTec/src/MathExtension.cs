namespace CymeTec
{
    using System;
    using System.Globalization;
    
    /// <summary>
    /// Math Extension class.  Provides math functions throughout the application.
    /// </summary>
    public static class MathExtension
    {
        /// <summary>
        /// Almost Zero provides a value for immeasurable zero.
        /// </summary>
        public const double AlmostZero = .00001;

        /// <summary>
        /// RadToDegConvert Converts Radians to Degrees
        /// </summary>
        public const double RadToDeg = 57.2957795131;

        /// <summary>
        /// Returns machine precision.
        /// </summary>
        public static double MachineEpsilon;

        /// <summary>
        /// Degrees To Radians Conversion Method
        /// </summary>
        /// <param name="degrees">inital degrees</param>
        /// <returns>returns radian conversion into degrees</returns>
        public static double DegreesToRadians(this double degrees)
        {
            return (Math.PI * degrees) / 180;
        }

        /// <summary>
        /// Nearest Integer approximation.
        /// </summary>
        /// <param name="x">Input double from which to perform operation</param>
        /// <returns>Rounded Int returned.</returns>
        public static int NearestInteger(this double x)
        {
            // Rounds halves away from zero: 2.5 gives 3, -2.5 gives -3 and 2.4 gives 2. Math.Round
            // by default gives 2 for 2.5.
            return Math.Abs(x - (int)x) < .5 ?
                (int)x : (int)x + (x > 0 ? 1 : 0) - (x < 0 ? 1 : 0);
        }

        /// <summary>
        /// Nearest Long approximation.
        /// </summary>
        /// <param name="x">Input double from which to perform operation</param>
        /// <returns>Rounded Long returned.</returns>
        public static long NearestLong(double x)
        {
            // Same rounding as NearestInteger, over the range of long.
            return Math.Abs(x - (long)x) < .5 ?
                (long)x : (long)x + (x > 0 ? 1 : 0) - (x < 0 ? 1 : 0);
        }

        /// <summary>
        /// Odd Determination.
        /// </summary>
        /// <param name="x">int object to evaluate.</param>
        /// <returns>True if odd, False if even.</returns>
        public static bool IsOdd(int x)
        {
            // For negative odd numbers x % 2 is -1, so testing against 0 rather than 1 keeps -3
            // odd.
            if ((x % 2) == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Is Integer determination.
        /// </summary>
        /// <param name="fNum">object to evaluate.</param>
        /// <returns>True if near int, False if not near int.</returns>
        public static bool IsInteger(double fNum)
        {
            // The tolerance is AlmostZero (1e-5): 2.000004 counts as an integer, 2.00002 does not.
            return (Math.Abs(fNum - MathExtension.NearestInteger(fNum)) < AlmostZero);
        }

        /// <summary>
        /// Clips an input into a range.
        /// </summary>
        /// <param name="x">Double to evaluate.</param>
        /// <param name="xmin">Minimum allowable value.</param>
        /// <param name="xmax">Maximum allowable value.</param>
        /// <returns>x if within range, xmin/xmax if x out of range.</returns>
        public static double Clip(double x, double xmin, double xmax)
        {
            // Expects xmin <= xmax, and the lower bound is tested first. NaN fails both tests and
            // is returned unchanged.
            if (x < xmin)
            {
                return xmin;
            }
            else if (x > xmax)
            {
                return xmax;
            }

            return x;
        }

        /// <summary>
        /// Establishes the Machine epsilon number (a relatively small number).
        /// </summary>
        public static void SetMachineEpsilon()
        {
            // Halves epsilon until adding it to 1 no longer changes 1. With 64-bit doubles this
            // leaves 2^-53, about 1.1e-16.
            double epsilon = 1;
            double factor = 1.1;
            while (factor > 1)
            {
                epsilon *= .5;
                factor = epsilon + 1;
            }

            MachineEpsilon = epsilon;
        }

        /// <summary>
        /// Returns true if the number is somewhere close to zero. (function might not be needed)
        /// </summary>
        /// <param name="x">double to evaluate.</param>
        /// <returns>true if near zero, false if not.</returns>
        public static bool IsZero(double x)
        {
            // MachineEpsilon stays 0 until SetMachineEpsilon runs, and until then this test is
            // never true. Afterwards the threshold is 512 times epsilon, about 5.7e-14.
            if (Math.Abs(x) < MachineEpsilon * 512)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves a value into the residual unit cell based on assumptions of what a sane persons unit cell is. In all
        /// cases, it will push the particle into the circle defined by 0-1.
        /// </summary>
        /// <param name="xValue">The coordinate.</param>  
        /// <returns>Returns coordinate into cell.</returns>
        public static double MoveIntoCell(double xValue)
        {
            double valueToReturn;

            // Maps into the range 0 to 1: 2.3 gives 0.3 and -0.25 gives 0.75. Exactly 1 and -1
            // both land on 1, which is snapped to 0 below.
            if (xValue > 1)
            {
                valueToReturn = xValue - (long)xValue;
            }
            else if (xValue < 0)
            {
                valueToReturn = xValue - (long)xValue + 1;
            }
            else
            {
                valueToReturn = xValue;
            }

            // Values within 1e-5 of either cell edge become 0, so both edges count as the same
            // point.
            if (valueToReturn > .99999 || valueToReturn < AlmostZero)
            {
                valueToReturn = 0;
            }

            return valueToReturn;
        }

        /// <summary>
        /// Smallest of three double
        /// </summary>
        /// <param name="a">double a</param>
        /// <param name="b">double b</param>
        /// <param name="c">double c</param>
        /// <returns>Smallest of the three doubles.</returns>
        public static double SmallestOfThree(double a, double b, double c)
        {
            if (a < b)
            {
                if (a < c)
                {
                    return a;
                }

                // othewise, c is smaller...
            }
            else //b<= a
            {
                if (b < c)
                {
                    return b;
                }

                // otherwise, c is smaller...
            }

            return c;
        }
        
        /// <summary>
        /// Smallest of three integers
        /// </summary>
        /// <param name="a">int a</param>
        /// <param name="b">int b</param>
        /// <param name="c">int c</param>
        /// <returns>Returns the smallest integer.</returns>
        public static int SmallestOfThree(int a, int b, int c)
        {
            if (a < b)
            {
                if (a < c)
                {
                    return a;
                }

                // othewise, c is smaller...
            }

            // b <= a..
            else
            {
                if (b < c)
                {
                    return b;
                }

                // otherwise, c is smaller...
            }

            return c;
        }

        /// <summary>
        /// Chooses the largest of three integers
        /// </summary>
        /// <param name="a">int a</param>
        /// <param name="b">int b</param>
        /// <param name="c">int c</param>
        /// <returns>The largest of the three specified</returns>
        public static double LargestOfThree(int a, int b, int c)
        {
            // The int result is widened to double.
            return a > b ? (a > c ? a : c) : (b > c ? b : c);
        }

        /// <summary>
        /// Chooses the largest of three doubles
        /// </summary>
        /// <param name="a">double a</param>
        /// <param name="b">double b</param>
        /// <param name="c">double c</param>
        /// <returns>Returns the largest of the three doubles</returns>
        public static double LargestOfThree(double a, double b, double c)
        {
            if (a > b)
            {
                if (a > c)
                {
                    return a;
                }

                // otherwise, c is bigger.. 
            }
            else // B >= a
            {
                if (b > c)
                {
                    return b;
                }

                // otherwise, c is bigger.. 
            }

            return c; // c >= max(a,b)
        }

        /// <summary>
        /// Returns a string for a real number in frac form  
        /// return a simple rational approx. of real x
        /// ideas: rational = integer/integer 
        /// where the integer is between 1 and 1000
        /// for x between -9.999 and 9.999        
        /// NOTE: these checks are not yet complete!!  in particular numbers 
        /// near the limits 9.99 and .001 may return invalid results.
        /// EXAMPLE: x=1.33333333 return: "1 1/3"
        /// NOTE: returns should be 9 chars long for valid x!
        /// </summary>
        /// <param name="rnum">double to convert into fractional string</param>
        /// <returns>fraction string </returns>
        public static string RealToFrac(double rnum)
        {
            double diff, scaled;
            short whole = 0;
            short den = 0;
            short intPart = 0;
            char sign;
            // Negative values are formatted from their magnitude with a leading '-', positive ones
            // with a leading space. Zero and NaN fail both tests and return the fixed "  0 ".
            if (rnum < 0.0)
            {
                sign = '-';
                rnum *= -1.0;
            }
            else
            {
                if (rnum > 0.0)
                {
                    sign = ' ';
                }
                else
                {
                    return "  0 ";
                }
            }

            // The integer part is kept aside and only the fractional part is used from here on.
            if (rnum >= 1.0)
            {
                intPart = (short)rnum;
                rnum -= intPart;
            }

            // Tries denominators 2 to 1000 and stops at the first where den * rnum is nearly
            // whole. Example: 0.75 misses at 2 (1.5) and 3 (2.25) and stops at 4 with 3, giving "
            // 3/4". If no denominator fits, den ends at 1001 and whole stays 0.
            for (den = 2; den <= 1000; den++)
            {
                scaled = den * rnum;
                diff = Math.Abs(scaled - (short)scaled);
                if (diff < .0001) // == 0    
                {
                    whole = (short)scaled;
                    break;
                }

                // The cast truncates, so a product just below an integer, such as 2.99999, is
                // rounded up here.
                if (diff > .9999) // == 1     
                {
                    whole = (short)scaled;
                    whole += 1;
                    break;
                }
            }
            
            // must be a number < 10, cuz else the result may require i*3 columns
            if (intPart > 0)
            {
                return whole == 0
                    ? string.Format(CultureInfo.InvariantCulture, "{0}{1}", sign, intPart)
                    : string.Format(CultureInfo.InvariantCulture, "{0}{1} {2}/{3}", sign, intPart, whole, den);
            }

            return string.Format(CultureInfo.InvariantCulture, "{0}{1}/{2}", sign, whole, den);
        }
    } //// end class MathExtension
} //// end namespace CymeTec
