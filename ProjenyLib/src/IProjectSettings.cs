/*
 * Read-only project settings: the project name, package lists and folders, and custom solution
 * generation with its C# templates and build engine. It also holds post-build events and path
 * variables.
 */
using System.Collections.Generic;

namespace ProjenyLib
{
	public interface IProjectSettings
	{
		string ProjectName { get; }
		IEnumerable<string> Packages { get; }
#pragma warning disable 0618
		[System.Obsolete]
#pragma warning restore 0618
		IEnumerable<string> AssetsFolder { get; }
		IEnumerable<string> PluginsFolder { get; }
		IEnumerable<string> SolutionProjects { get; }
		Dictionary<string, string> SolutionFolders { get; }
		IEnumerable<string> PackageFolders { get; }
		bool CreateCustomVsSolution { get; }
		string CsSolutionTemplatePath { get; }
		string CsProjectTemplatePath { get; }
		string CsProjectTemplateOutputPath { get; }
		BuildEngines? CsBuildEngine { get; }
		bool CsExcludeUnityEditorFolders { get; }
		IEnumerable<BuildEvent> PostBuildEvents { get; }
		Dictionary<string, string> PathVars { get; }
	}
}
