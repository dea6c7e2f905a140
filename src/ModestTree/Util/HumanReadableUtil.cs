using System;

namespace ModestTree.Util
{
    public static class HumanReadableUtil
    {
        static readonly string[] _byteUnits = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// A byte count for the download displays, in the largest unit (1024 to the next) that
        /// keeps the number at 1 or more, rounded to the given decimals: 1536 and 2 give
        /// "1.5 KB".
        /// </summary>
        public static string GetBytes(long bytes, int decimals)
        {
            double value = bytes;
            var unit = 0;

            while (Math.Abs(value) >= 1024 && unit < _byteUnits.Length - 1)
            {
                value /= 1024;
                unit++;
            }

            return Math.Round(value, decimals) + " " + _byteUnits[unit];
        }
    }
}
