/*
 * Reports the local time zone's identifier and whether daylight saving time applies right now,
 * both read from TimeZoneInfo.Local.
 */
using System;

using UnityEngine;

namespace ModestTree.NativeUtils
{
    public class WindowsSystemInfoProvider : ISystemInfoProvider
    {
        public string GetLocalTimeZone()
        {
            return TimeZoneInfo.Local.Id;
        }

        public bool IsLocalTimeUsingDaylightSavingTime()
        {
            return TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now);
        }
    }
}
