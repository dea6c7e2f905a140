/*
 * Answers both time zone queries from the managed TimeZoneInfo.Local.
 */
using System;
using UnityEngine;

namespace ModestTree.NativeUtils
{
    public class MockSystemInfoProvider : ISystemInfoProvider
    {
        public string GetLocalTimeZone()
        {
            return TimeZoneInfo.Local.Id;
        }

        public bool IsLocalTimeUsingDaylightSavingTime()
        {
            // Checked against the current moment, so the result flips at DST transitions.
            return TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now);
        }
    }
}
