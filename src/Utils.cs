using System;
using System.Collections.Generic;

namespace AOODownloader.UpdateUtils
{
    public static class Utils
    {
        private static readonly string[] _UNITS = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// Bytes in 1024 steps: 512 gives "512 B", 1536 gives "1.50 KB".
        /// </summary>
        public static string ByteLengthDesc(double bytes)
        {
            int unit = 0;
            while (1024 <= bytes && unit < _UNITS.Length - 1)
            {
                bytes /= 1024;
                ++unit;
            }
            return 0 == unit ? $"{bytes:F0} {_UNITS[unit]}" : $"{bytes:F2} {_UNITS[unit]}";
        }

        /// <summary>
        /// The keys in ordinal order, the order in which the archive's parts are merged.
        /// </summary>
        public static List<string> SortedKeyList(Dictionary<string, string> dict)
        {
            var keys = new List<string>(dict.Keys);
            keys.Sort(StringComparer.Ordinal);
            return keys;
        }

        public static string FormattedPath(string path)
        {
            return path.Replace('\\', '/');
        }
    }
}
