/*
 * Holds one shared Pid for the legacy camera, built from its name.
 */
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public static class LegacyExplorerData
    {
        /// <summary>
        /// The name is a compile-time constant, so declaring it below is fine.
        /// </summary>
        public static readonly Pid LegacyCameraPid = new Pid(-1, LegacyCameraName);
        public const string LegacyCameraName = "MainCamera";
    }
}
