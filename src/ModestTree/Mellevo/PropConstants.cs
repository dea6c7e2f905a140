/*
 * Defines this area's numeric log subsystem id and registers the name Properties for it with Log
 * when Unity loads.
 */
using ModestTree;
using ModestTree.Util;
using UnityEngine;
using UniRx;

namespace ModestTree.Mellevo
{
    public static class PropConstants
    {
        public const int SysId = 298375566;

        [RuntimeInitializeOnLoadMethod]
        static void SetLogSubsystemName()
        {
            Log.SetSubSystemName(SysId, "Properties");
        }
    }
}
