/*
 * Turns strings into numbers: doubles in invariant-culture notation, and integers as signed
 * decimal or as hex after a 0x/0X prefix.
 */
namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Helper methods for parsing string data to values with a locale independant
    /// decimal/currency notation.
    /// </summary>
    public static class MTBParseHelper
    {
        public static double ParseDouble(string s)
        {
            // Accepts e.g. "-1.5e3" (-1500) but no spaces or group separators.
            return double.Parse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
        }

        public static int ParseInt(string s)
        {
            return (int)ParseLong(s);
        }

        public static long ParseLong(string s)
        {
            if (s.StartsWith("0x") || s.StartsWith("0X"))
            {
                // Bare hex digits only, no sign: "0x1F" gives 31.
                return long.Parse(s.Substring(2), NumberStyles.AllowHexSpecifier);
            }

            return long.Parse(s, NumberStyles.AllowLeadingSign);
        }
    }
}
