/*
 * Holds the state of one package within a project: paths, folder type, the flags that choose the
 * Assets or Plugins side, and the dependency, reference, NuGet and copy lists. The list properties
 * are get-only but return mutable lists, which callers fill in place. The project parent directory
 * is the only derived value; it is worked out on each read from FolderType through
 * FolderTypesUtil.
 */
using System.Collections.Generic; //List<>

using ProjenyLib.Util;

namespace ProjenyLib;

public struct CopyPaths{
    public string FromPath { get; set; }
    public string ToPath { get; set; }
}

public class PackageSchema{
    public string PackageName { get; set; }
    public string PackageConfigFilePath { get; set; }
    public string PackageRootPath { get; set; }
    public string PackageLinkDir { get; set; }
    /// <summary>
    /// Recomputed on every read rather than stored, so it follows later changes to FolderType and
    /// IsPluginsDir, and it throws if FolderType has no table entry.
    /// </summary>
    public string ProjectPackageParentDir { get {return ResolveProjectPackageParentDir();} }
    public string ProjectPackageRoot { get; set; }
    public string ProjectPackageLinkDir { get; set; }
    public List<string> AssemblyReferences { get { return _assemblyReferences; } }
    public List<string> UnityPackages { get { return _unityPackages; } }
    public List<string> DirectDependencies { get { return _explicitDependencies; } }
    public List<string> ExplicitDependencies { get { return _explicitDependenciesRecursive; } }
    public List<string> SystemDependencies { get { return _systemDependencies; } }
    public bool CreateCustomVsProject { get; set; }
    public List<string> AllDependenciesRecursive { get { return _allDependenciesRecursive; } }

    public FolderTypes FolderType { get; set; }
    /// <summary>
    /// Always the opposite of IsPluginsDir; it cannot be set on its own.
    /// </summary>
    public bool IsAssetsDir { get {return !IsPluginsDir;} }
    public bool IsPluginsDir { get; set; }
    public bool IsCodeAssembly { get; set; }
    public bool ForceAssetsFolder { get; set; }
    public bool ForcePluginsDir { get; set; }
    public List<string> CustomAsmdefs { get { return _customAsmdefPaths; } }
    public bool ForceIsCodeAssembly { get; set; }

    public List<string> GroupedDependencies { get { return _groupedDependencies; } }
    public List<string> ExtraDependencies { get { return _extraDependencies; } }
    public List<INuGetPackage> NuGetPackages { get { return _nugetPackages; } }
    public List<CopyPaths> PreBuildCopyFiles { get { return _preBuildCopyFiles; } }

    public string AssemblyOutputType { get; set; }
    public string AssemblyName { get; set; }
    public string AssemblyProjectXml { get; set; }
    public string AssemblyTargetFramework { get; set; }
    public string AssemblyRootNamespace { get; set; }
    public string PlayerApi { get; set; }

    public string CsProjectTemplatePath { get; set; }
    public string CsProjectTemplateOutputPath { get; set; }
    public bool CsExcludeUnityEditorFolders { get; set; }

    /// <summary>
    /// Adds the package name to the default type name, for example ProjenyLib.PackageSchema: 'Core'
    /// for a package named Core.
    /// </summary>
    public override string ToString() {
        return base.ToString() + ": '" + PackageName + "'";
    }

    /// <summary>
    /// The folder type's own parent directory wins, and the Plugins or Assets placeholder is used
    /// only when that is null or empty. For example, Gizmos gives "[GizmosDir]" whatever
    /// IsPluginsDir is. Normal gives "[PluginsDir]" when IsPluginsDir is true and
    /// "[ProjectAssetsDir]" otherwise.
    /// </summary>
    string ResolveProjectPackageParentDir() {
        var folderTypeInfo = FolderTypesUtil.GetFolderTypeInfo(FolderType);
        var projectParentDir = folderTypeInfo.ProjectPackageParentDir;
        if (!string.IsNullOrEmpty(projectParentDir))
            return projectParentDir;
        if (IsPluginsDir)
            return "[PluginsDir]";
        return "[ProjectAssetsDir]";
    }

    //==========================================================================

    List<string> _assemblyReferences = new List<string>();
    List<string> _unityPackages = new List<string>();
    List<string> _explicitDependencies = new List<string>();
    List<string> _explicitDependenciesRecursive = new List<string>();
    List<string> _systemDependencies = new List<string>();
    List<string> _allDependenciesRecursive = new List<string>();

    List<string> _groupedDependencies = new List<string>();
    List<string> _customAsmdefPaths = new List<string>();
    List<string> _extraDependencies = new List<string>();
    List<INuGetPackage> _nugetPackages = new List<INuGetPackage>();
    List<CopyPaths> _preBuildCopyFiles = new List<CopyPaths>();
}
