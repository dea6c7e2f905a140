/*
 * A NuGet package reference given by name and version string.
 */
namespace ProjenyLib.Util
{
	public interface INuGetPackage
	{
		string Name { get; }
		string Version { get; }
	}
}
