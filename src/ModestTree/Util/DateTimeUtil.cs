using System;

namespace ModestTree.Util
{
    public static class DateTimeUtil
    {
        /// <summary>
        /// How long ago a UTC time was, in its largest whole unit, e.g. "3 days ago".
        /// </summary>
        public static string FormatPastDateAsRelative(DateTime utcTime)
        {
            var delta = DateTime.UtcNow - utcTime;

            if (delta.TotalMinutes < 1)
            {
                return "just now";
            }
            if (delta.TotalHours < 1)
            {
                return Plural((int)delta.TotalMinutes, "minute");
            }
            if (delta.TotalDays < 1)
            {
                return Plural((int)delta.TotalHours, "hour");
            }
            return Plural((int)delta.TotalDays, "day");
        }

        static string Plural(int count, string unit)
        {
            return count + " " + unit + (count == 1 ? "" : "s") + " ago";
        }
    }
}
