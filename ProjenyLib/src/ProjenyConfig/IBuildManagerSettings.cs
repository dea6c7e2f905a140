/*
 * Build manager settings: the S3 bucket, tests, branches to sign, and the platforms and projects
 * to build. It also holds folder-name patterns and build sequences, plus lookups by build id or by
 * alias.
 */
using System.Collections.Generic;

namespace ProjenyLib.ProjenyConfig
{
	public interface IBuildManagerSettings
	{
		string S3Bucket { get; }
		bool RunTests { get; }
		IEnumerable<string> BranchesToSign { get; }
		IEnumerable<Platforms> PlatformsToBuild { get; }
		IEnumerable<string> ProjectsToBuild { get; }

		IEnumerable<TextPatternMap> ProductFolderNamePatterns { get; }
		IEnumerable<IEnumerable<string>> BuildSequences { get; }

		IProjectBuildSettings FindProjectBuildSettings(string buildId);
		IProjectBuildSettings GetProjectBuildSettings(string buildId);
		IEnumerable<IProjectBuildSettings> GetAllProjectBuildSettings();

		IEnumerable<IBuildCommandLineArg> GetBuildArgsFromAlias(string aliasName);
	}
}
