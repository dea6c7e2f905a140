/*
 * Extension shortcuts that read a platform's directory name or Unity build target from
 * PlatformsUtil, which throws for unlisted platforms.
 */
namespace ProjenyLib
{
    public static class PlatformsExtensions
    {
        public static string GetPlatformDirName(this Platforms platform)
        {
            return PlatformsUtil.GetPlatformInfo(platform).PlatformDirName;
        }

        public static string GetUnityBuildTarget(this Platforms platform)
        {
            return PlatformsUtil.GetPlatformInfo(platform).UnityBuildTarget;
        }
    }
}
