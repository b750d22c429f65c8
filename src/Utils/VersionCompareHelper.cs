/*
 * Compares two dotted version strings part by part, ignoring a leading 'v' or 'V' and padding
 * parts with zeros so numeric parts of different lengths order correctly.
 */
using System;
using System.Linq;

namespace AutoUpdate.Utils
{
    class VersionCompareHelper
    {
        /// <summary>
        /// 比较a和b
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns>若a小于b，返回小于0；若a等于b，返回0；若a大于b，返回大于0</returns>
        public static int Compare(string a, string b)
        {
            char[] separator = { '.' };
            // A null version is treated as an empty string, which splits into a single empty part.
            string[] aParts = (a ?? string.Empty).TrimStart('v', 'V').Split(separator);
            string[] bParts = (b ?? string.Empty).TrimStart('v', 'V').Split(separator);
            for (int index = 0; index < aParts.Length && index < bParts.Length; index++)
            {
                // Padding makes the string comparison act numerically: "9" against "10" becomes
                // "09" against "10", which is negative, so 9 sorts before 10.
                int maxLength = Math.Max(aParts[index].Length, bParts[index].Length);
                var version1 = aParts[index].PadLeft(maxLength, '0');
                var version2 = bParts[index].PadLeft(maxLength, '0');
                var result = string.Compare(version1, version2, StringComparison.OrdinalIgnoreCase);
                if (result != 0)
                {
                    return result;
                }
            }
            // When all shared parts are equal, the version with more parts is greater: "1.2"
            // against "1.2.0" gives 2 - 3 = -1.
            return aParts.Length - bParts.Length;
        }
    }
}
