/*
 * Numeric and string conversions. They cover rounding up to a multiple, inch-based distance
 * formatting through AutoCAD's Converter, degree-to-radian conversion and file-name cleanup.
 */
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SydeTiaExtension
{
    public static class GTypeExtensions
    {
        /// <summary>
        /// Rounds to the nearest multiple and then steps up one interval if that fell below the
        /// value, so the result is the smallest multiple not less than the value. For example, 7.2
        /// with interval 5 rounds to 5, which is below, giving 10, while 10 stays 10.
        /// </summary>
        public static int RoundToNext(this double value, int interval)
        {
            var val = Math.Round(value / interval) * interval;

            if (val < value) val += interval;

            return (int)val;
        }

        public static int RoundToNext(this int value, int interval)
        {
            var val = Math.Round((double)value / interval) * interval;

            if (val < value) val += interval;

            return (int)val;
        }

        /// <summary>
        /// Architectural format shows feet and inches; places sets the precision.
        /// </summary>
        public static string ToFeetInchesStr(this double inches, int places)
        {
            return Converter.DistanceToString(inches, DistanceUnitFormat.Architectural, places);
        }
        public static string ToFractionStr(this double inches, int places)
        {
            return Converter.DistanceToString(inches, DistanceUnitFormat.Fractional, places);
        }


        public static double ToDecimalFeet(this double inches)
        {
            return inches / 12;
        }

        public static double ToRadians(this double angle)
        {
            return (Math.PI / 180) * angle;
        }

        /// <summary>
        /// For example, 18 with places 2 gives "1.50", with the decimal separator of the current
        /// culture.
        /// </summary>
        public static string ToDecimalFeetStr(this double inches, int places)
        {
            return (inches / 12).ToString("F" + places);
        }
        /// <summary>
        /// Each character that the platform reports as invalid in a file name is replaced one for
        /// one, so the length is unchanged. A null fileName throws at ToCharArray.
        /// </summary>
        public static string SanitizeFileName(this string fileName, char replacementChar = '_')
        {
            HashSet<char> invalidChars = new HashSet<char>(Path.GetInvalidFileNameChars());
            char[] chars = fileName.ToCharArray();

            for (int i = 0, n = chars.Length; i < n; i++)
            {
                if (invalidChars.Contains(chars[i]))
                {
                    chars[i] = replacementChar;
                }
            }

            return new string(chars);
        }
    }
}
