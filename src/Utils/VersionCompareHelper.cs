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
            char[] spliter = { '.' };
            string[] actions = (a ?? string.Empty).TrimStart('v', 'V').Split(spliter);
            string[] others = (b ?? string.Empty).TrimStart('v', 'V').Split(spliter);
            int length = 0;
            for (length = 0; length < actions.Length && length < others.Length; length++)
            {
                int maxLength = Math.Max(actions[length].Length, others[length].Length);
                var version1 = actions[length].PadLeft(maxLength, '0');
                var version2 = others[length].PadLeft(maxLength, '0');
                var result = string.Compare(version1, version2, StringComparison.OrdinalIgnoreCase);
                if (result != 0)
                {
                    return result;
                }
            }
            return actions.Length - others.Length;
        }
    }
}
