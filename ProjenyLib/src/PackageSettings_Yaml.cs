/*
 * Binds a package's YAML config file and exposes it through IPackageSettings. The public
 * properties carry the raw values as written, so missing keys are null. The explicit interface
 * members turn nulls into empty strings, empty sequences or false, so readers of the interface
 * never need to check for null. Folder type, platforms and NuGet packages are parsed from their
 * strings on first access and cached in private fields.
 */
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization; //YamlMember, YamlIgnore
using ProjenyLib.Util;

namespace ProjenyLib;

/// <summary>
/// Marks the type for property-by-property merging by YamlMergeUtil, which the loader uses to copy
/// a loaded file into a fresh instance.
/// </summary>
[YamlMergeUtil.MergeProperties]
public class PackageSettings_Yaml : IPackageSettings {
    /// <summary>
    /// Ignored by the YAML serializer; the loader fills these after reading the file.
    /// </summary>
    [YamlIgnore] public string PackageName { get; set; }
    [YamlIgnore] public string PackageConfigFilePath { get; set; }
    [YamlIgnore] public string PackageRootPath { get; set; }
    public string PackageLinkDir { get; set; }
    public string ProjectPackageRoot { get; set; }
    public string ProjectPackageLinkDir { get; set; }

    public string FolderType { get; set; }
    public List<string> Platforms { get; set; }
    /// <summary>
    /// Nullable so that a missing key can be told apart from an explicit false; the interface view
    /// treats both as false.
    /// </summary>
    public bool? ForcePluginsDirectory { get; set; }
    public bool? ForceAssetsDirectory { get; set; }
    public List<string> CustomAsmdefs { get; set; }
    public bool? ForceIsCodeAssembly { get; set; }

    /// <summary>
    /// The file key is "Dependencies", not the property name; likewise "GroupWith" and "Extras"
    /// below.
    /// </summary>
    [YamlMember(Alias = "Dependencies")]
    public List<string> ExplicitDependencies { get; set; }
    public List<string> UnityPackages { get; set; }
    public List<string> AssemblyReferences { get; set; }
    public List<string> SystemDependencies { get; set; }

    public string CsProjectTemplatePath { get; set; }
    public string CsProjectTemplateOutputPath { get; set; }
    public bool? CsExcludeUnityEditorFolders { get; set; }

    [YamlMember(Alias = "GroupWith")]
    public List<string> GroupedDependencies { get; set; }
    [YamlMember(Alias = "Extras")]
    public List<string> ExtraDependencies { get; set; }
    /// <summary>
    /// Kept as raw strings here; they are parsed into INuGetPackage objects only when read through
    /// the interface.
    /// </summary>
    public List<string> NuGetPackages { get; set; }
    public List<CopyPaths> PreBuildCopyFiles { get; set; }

    public string AssemblyOutputType { get; set; }
    public string AssemblyName { get; set; }
    public string AssemblyProjectXml { get; set; }
    public string AssemblyTargetFramework { get; set; }
    public string AssemblyRootNamespace { get; set; }
    public string PlayerApi { get; set; }

    // implementation of IPackageSettings
    string IPackageSettings.PackageName { get { return PackageName ?? string.Empty; } }
    string IPackageSettings.PackageConfigFilePath { get { return PackageConfigFilePath ?? string.Empty; } }
    string IPackageSettings.PackageRootPath { get { return PackageRootPath ?? string.Empty; } }
    string IPackageSettings.PackageLinkDir { get { return PackageLinkDir ?? string.Empty; } }
    string IPackageSettings.ProjectPackageRoot { get { return ProjectPackageRoot ?? string.Empty; } }
    string IPackageSettings.ProjectPackageLinkDir { get { return ProjectPackageLinkDir ?? string.Empty; } }

    /// <summary>
    /// Parsed once and cached in _folderType, so changing the FolderType string after the first
    /// read has no effect on this value.
    /// </summary>
    FolderTypes IPackageSettings.FolderType { get { _folderType = _folderType ?? ResolveFolderType(); return _folderType.Value; } }
    /// <summary>
    /// Cached the same way as FolderType: the first read parses Platforms and later reads return
    /// the stored list.
    /// </summary>
    IEnumerable<Platforms> IPackageSettings.Platforms { get { var result = _platforms ?? ResolvePlatforms(); _platforms = result; return result; } }
    bool IPackageSettings.ForcePluginsDirectory { get { return ForcePluginsDirectory.HasValue && ForcePluginsDirectory.Value; } }
    bool IPackageSettings.ForceAssetsDirectory { get { return ForceAssetsDirectory.HasValue && ForceAssetsDirectory.Value; } }
    IEnumerable<string> IPackageSettings.CustomAsmdefs { get { var result = this.CustomAsmdefs; return result != null ? result : Enumerable.Empty<string>(); } }
    bool IPackageSettings.ForceIsCodeAssembly { get { return ForceIsCodeAssembly.HasValue && ForceIsCodeAssembly.Value; } }

    IEnumerable<string> IPackageSettings.ExplicitDependencies { get { var result = this.ExplicitDependencies; return result != null ? result : Enumerable.Empty<string>(); } }
    IEnumerable<string> IPackageSettings.UnityPackages { get { var result = this.UnityPackages; return result != null ? result : Enumerable.Empty<string>(); } }
    IEnumerable<string> IPackageSettings.AssemblyReferences { get { var result = this.AssemblyReferences; return result != null ? result : Enumerable.Empty<string>(); } }
    IEnumerable<string> IPackageSettings.SystemDependencies { get { var result = this.SystemDependencies; return result != null ? result : Enumerable.Empty<string>(); } }

    string IPackageSettings.CsProjectTemplatePath { get { return CsProjectTemplatePath ?? string.Empty; } }
    string IPackageSettings.CsProjectTemplateOutputPath { get { return CsProjectTemplateOutputPath ?? string.Empty; } }
    /// <summary>
    /// Unlike the other flags, this one passes null through, so the consumer can tell an unset
    /// value from false.
    /// </summary>
    bool? IPackageSettings.CsExcludeUnityEditorFolders { get { return CsExcludeUnityEditorFolders; } }

    IEnumerable<string> IPackageSettings.GroupedDependencies { get { var result = this.GroupedDependencies; return result != null ? result : Enumerable.Empty<string>(); } }
    IEnumerable<string> IPackageSettings.ExtraDependencies { get { var result = this.ExtraDependencies; return result != null ? result : Enumerable.Empty<string>(); } }
    /// <summary>
    /// Parsed once and cached in _nugetPackages, so later edits to the NuGetPackages strings are
    /// not seen here.
    /// </summary>
    IEnumerable<INuGetPackage> IPackageSettings.NuGetPackages { get { var result = _nugetPackages ?? this.ResolveNugetPackages(); _nugetPackages = result; return result; } }
    IEnumerable<CopyPaths> IPackageSettings.PreBuildCopyFiles { get { var result = this.PreBuildCopyFiles; return result != null ? result : Enumerable.Empty<CopyPaths>(); } }

    string IPackageSettings.AssemblyOutputType { get { return AssemblyOutputType ?? string.Empty; } }
    string IPackageSettings.AssemblyName { get { return AssemblyName ?? string.Empty; } }
    string IPackageSettings.AssemblyProjectXml { get { return AssemblyProjectXml ?? string.Empty; } }
    string IPackageSettings.AssemblyTargetFramework { get { return AssemblyTargetFramework ?? string.Empty; } }
    string IPackageSettings.AssemblyRootNamespace { get { return AssemblyRootNamespace ?? string.Empty; } }
    string IPackageSettings.PlayerApi { get { return PlayerApi ?? string.Empty; } }

    /// <summary>
    /// A missing or empty key means Normal. Any other text is handed to EnumUtil.Parse with true as
    /// its second argument, so an unknown name fails there rather than here.
    /// </summary>
    FolderTypes ResolveFolderType() {
        var folderType = this.FolderType;
        if (string.IsNullOrEmpty(folderType))
            return FolderTypes.Normal;
        return EnumUtil.Parse<FolderTypes>(folderType, true);
    }
    /// <summary>
    /// A null list gives an empty result; each string is converted by PlatformsUtil.ParseEnum.
    /// </summary>
    List<Platforms> ResolvePlatforms() {
        if (this.Platforms != null)
            return this.Platforms.Select(PlatformsUtil.ParseEnum).ToList();
        return new List<Platforms>();
    }
    /// <summary>
    /// Each string goes through NuGetPackage.Parse, and the results are cast to the interface for
    /// storage.
    /// </summary>
    List<INuGetPackage> ResolveNugetPackages() {
        if (NuGetPackages != null)
            return NuGetPackages.Select(NuGetPackage.Parse).Cast<INuGetPackage>().ToList();
        return new List<INuGetPackage>();
    }
    /// <summary>
    /// These backing caches stay null until the matching interface property is first read.
    /// </summary>
    FolderTypes? _folderType;
    List<Platforms>? _platforms;
    List<INuGetPackage>? _nugetPackages;

    public override string ToString() {
        return base.ToString() + ": '" + (PackageName ?? string.Empty) + "'";
    }
}
