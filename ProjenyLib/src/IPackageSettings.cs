/*
 * Read-only view of one package's settings. It covers the package's name and paths, its folder
 * type and forced-directory flags, and several dependency lists. It also holds the C# project
 * template and assembly options, the target platforms and the files to copy before building. Every
 * member is a getter, so code using it cannot change settings through it.
 */
using ProjenyLib.Util;
using System.Collections.Generic;

namespace ProjenyLib
{
	public interface IPackageSettings
	{
		string PackageName { get; }
		string PackageConfigFilePath { get; }
		string PackageRootPath { get; }
		string PackageLinkDir { get; }
		string ProjectPackageRoot { get; }
		string ProjectPackageLinkDir { get; }
		FolderTypes FolderType { get; }
		bool ForceAssetsDirectory { get; }
		bool ForcePluginsDirectory { get; }
		IEnumerable<string> CustomAsmdefs { get; }
		bool ForceIsCodeAssembly { get; }
		IEnumerable<string> ExplicitDependencies { get; }
		IEnumerable<string> UnityPackages { get; }
		IEnumerable<string> AssemblyReferences { get; }
		IEnumerable<string> SystemDependencies { get; }
		string CsProjectTemplatePath { get; }
		string CsProjectTemplateOutputPath { get; }
		/// <summary>
		/// Nullable, unlike the bool of the same name in IProjectSettings, so a package can leave
		/// this unset.
		/// </summary>
		bool? CsExcludeUnityEditorFolders { get; }
		IEnumerable<string> GroupedDependencies { get; }
		IEnumerable<string> ExtraDependencies { get; }
		IEnumerable<INuGetPackage> NuGetPackages { get; }
		string AssemblyOutputType { get; }
		string AssemblyName { get; }
		string AssemblyProjectXml { get; }
		string AssemblyTargetFramework { get; }
		string AssemblyRootNamespace { get; }
		string PlayerApi { get; }
		IEnumerable<Platforms> Platforms { get; }
		IEnumerable<CopyPaths> PreBuildCopyFiles { get; }
	}
}
