/*
 * Build settings for one build id: product and project, an installer flag, and branch include and
 * exclude lists. It also holds the platforms to build and package, the config assets for each
 * platform and the command-line args.
 */
using System.Collections.Generic;

namespace ProjenyLib.ProjenyConfig
{
	public interface IProjectBuildSettings
	{
		string BuildId { get; }
		string ProductBuildId { get; }
		string ProjectName { get; }
		bool HasInstaller { get; }
		IEnumerable<string> IncludeBranches { get; }
		IEnumerable<string> ExcludeBranches { get; }
		IEnumerable<Platforms> PlatformsToBuild { get; }
		IEnumerable<Platforms> PlatformsToPackage { get; }
		Dictionary<Platforms, List<string>> BuildConfigAssetPaths { get; }
		IEnumerable<IBuildCommandLineArg> BuildCommandLineArgs { get; }


	}
}
