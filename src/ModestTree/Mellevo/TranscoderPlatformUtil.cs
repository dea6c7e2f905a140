/*
 * Converts TargetPlatform values to and from their names.
 */
using System;
using ModestTree;

namespace ModestTree.Mellevo
{
    public static class TranscoderPlatformUtil
    {
        public static string GetPlatformString(TargetPlatform platform)
		{
			return Enum.GetName (typeof(TargetPlatform), platform);
		}

		public static TargetPlatform GetPlatformEnum(string platform)
		{
			try
			{
				// Case-insensitive; any parse failure, such as null or an unknown name, returns
				// WindowStandalone.
				return (TargetPlatform)Enum.Parse(typeof(TargetPlatform), platform, true);
			}
			catch
			{
				return TargetPlatform.WindowStandalone;
			}
		}
	}
}
