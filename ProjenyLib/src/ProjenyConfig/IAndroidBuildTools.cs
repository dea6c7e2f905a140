/*
 * Settings for the Android SDK, NDK, JDK and Gradle, each pairing a nullable use-embedded flag
 * with a root or path.
 */
namespace ProjenyLib.ProjenyConfig
{
	public interface IAndroidBuildTools
	{
		bool? SdkUseEmbedded { get; }
		string AndroidSdkRoot { get; }
		bool? NdkUseEmbedded { get; }
		string AndroidNdkRoot { get; }
		bool? JdkUseEmbedded { get; }
		string JdkPath { get; }
		bool? GradleUseEmbedded { get; }
		string GradlePath { get; }
	}
}
