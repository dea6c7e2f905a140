/*
 * Contract for reading the local time zone ID and daylight-saving state.
 */
using UnityEngine;
using UniRx;

namespace ModestTree.NativeUtils
{
    public interface ISystemInfoProvider
    {
        string GetLocalTimeZone();
        bool IsLocalTimeUsingDaylightSavingTime();
    }
}
