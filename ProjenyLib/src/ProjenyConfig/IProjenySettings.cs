/*
 * Root of the configuration: the default project name, the grouped settings sections, path
 * variables, static content to copy and player APIs. It also offers lookups that translate between
 * aliases, project names, build ids and package names, and that supply flash args and version tag
 * prefixes.
 */
using System.Collections.Generic;

namespace ProjenyLib.ProjenyConfig
{
	public interface IProjenySettings
	{
		string DefaultProjectName { get; }
		IAllPackagesSettings AllPackagesSettings { get; }
		IBuildManagerSettings BuildSettings { get; }
		ILogSettings LogSettings { get; }
		ICompilationSettings Compilation { get; }
		ISolutionGenerationSettings SolutionGeneration { get; }
		IGitSettings Git { get; }
		ITestSettings TestSettings { get; }
		IRuntimeSettings RuntimeSettings { get; }
		IAndroidBuildTools AndroidBuildTools { get; }

		Dictionary<string, string> PathVars { get; }
		IReadOnlyList<IStaticContentInfo> StaticContentToCopy { get; }
		IEnumerable<IPlayerApiSettings> PlayerApis { get; }

		/// <summary>
		/// The FromAlias lookups take either a name or an alias; the FindAlias methods map in the
		/// opposite direction.
		/// </summary>
		string GetProjectNameFromAlias(string nameOrAlias);
		string FindAliasFromProjectName(string projectName);
		string GetBuildIdFromAlias(string nameOrAlias);
		string FindAliasFromBuildId(string buildId);
		IEnumerable<string> GetPackageNamesFromAlias(string nameOrAlias);
		IEnumerable<string> GetFlashProjectArgs(string nameOrAlias);
		IEnumerable<string> EnumerateVersionTagPrefixes();
		string GetVersionTagPrefix(string productBuildId);
	}
}
