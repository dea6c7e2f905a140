/*
 * Registers the log subsystem name "Properties" for the id SysId when Unity runtime initialization
 * runs.
 */
using ModestTree;

namespace ModestTree.Mellevo
{
    public static class PropConstants
    {
        public const int SysId = 298375566;

        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute]
        static void SetLogSubsystemName()
        {
            Log.SetSubSystemName(SysId, "Properties");
        }
    }
}
