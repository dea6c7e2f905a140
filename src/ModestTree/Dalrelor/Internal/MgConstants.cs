/*
 * Holds a subsystem id and registers its log name when Unity's runtime loads.
 */
using UnityEngine;

namespace ModestTree.Dalrelor.Internal
{
    public static class MgConstants
    {
        public const int SysId = 202229862;

        [RuntimeInitializeOnLoadMethod]
        static void SetLogSubsystemName()
        {
            Log.SetSubSystemName(SysId, "Mgui");
        }
    }
}
