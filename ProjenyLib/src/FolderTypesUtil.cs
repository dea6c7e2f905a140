/*
 * Maps each FolderTypes value to a FolderTypeInfo that gives the placeholder directories a package
 * of that type is placed under, and the platform it is limited to. The table is built once into a
 * static list, and GetFolderTypeInfo searches it through a small search-key struct. Many entries
 * leave ProjectPackageParentDir unset, so callers such as PackageSchema need a fallback. Some
 * entries chain placeholders: ProjectPackageRoot refers to "[ProjectPackageParentDir]", and
 * ProjectPackageLinkDir refers to "[ProjectPackageRoot]".
 */
using System; //ArgumentException
using System.Collections.Generic;
using System.Linq; //.Where etc

namespace ProjenyLib;

public static class FolderTypesUtil {
    /// <summary>
    /// Never returns null: a value with no table entry ends in an ArgumentException rather than a
    /// default entry.
    /// </summary>
    public static FolderTypeInfo GetFolderTypeInfo(FolderTypes enumValue) {
        var searchKey = new FolderTypeSearchKey { EnumValue = enumValue };
        var found = FindFolderTypeInfo(searchKey);
        if (found != null)
            return found;

        throw new ArgumentException($"FolderTypeInfo for '{enumValue}' not found.");
    }

    /// <summary>
    /// Normal, Editor and CopyFromSource set only EnumValue, so their parent directory is left for
    /// the caller to choose; the other entries set ProjectPackageParentDir.
    /// </summary>
    private static List<FolderTypeInfo> PopulateFolderTypeInfos()
        => [
            new() { EnumValue = FolderTypes.Normal },
            new() { EnumValue = FolderTypes.Editor },
            new() {
                EnumValue = FolderTypes.WebGl,
                AllowedPlatform = Platforms.WebGL,
                ProjectPackageParentDir= "[PluginsWebGlLibraryDir]",
            },
            new() {
                EnumValue = FolderTypes.AndroidPlugin,
                AllowedPlatform = Platforms.Android,
                ProjectPackageParentDir = "[PluginsDir]",
                ProjectPackageRoot = "[ProjectPackageParentDir]/Android",
                ProjectPackageLinkDir = "[ProjectPackageRoot]",
            },
            new() {
                EnumValue = FolderTypes.AndroidProject,
                AllowedPlatform = Platforms.Android,
                ProjectPackageParentDir = "[PluginsAndroidDir]",
            },
            new() {
                EnumValue = FolderTypes.AndroidLibraries,
                AllowedPlatform = Platforms.Android,
                ProjectPackageParentDir = "[PluginsAndroidLibraryDir]",
            },
            new() {
                EnumValue = FolderTypes.Ios,
                AllowedPlatform = Platforms.Ios,
                ProjectPackageParentDir = "[PluginsIosLibraryDir]",
            },
            new() {
                EnumValue = FolderTypes.StreamingAssets,
                ProjectPackageParentDir = "[StreamingAssetsDir]",
            },
            new() {
                EnumValue = FolderTypes.EditorDefaultResources,
                ProjectPackageParentDir = "[EditorDefaultResourcesDir]",
            },
            new() {
                EnumValue = FolderTypes.Gizmos,
                ProjectPackageParentDir = "[GizmosDir]",
            },
            new() {
                EnumValue = FolderTypes.ProjectSettings,
                ProjectPackageParentDir = "[ProjectPlatformRoot]",
                ProjectPackageRoot = "[ProjectPlatformRoot]/ProjectSettings",
                ProjectPackageLinkDir = "[ProjectPackageRoot]",
            },
            new() {
                EnumValue = FolderTypes.UnityPackages,
                ProjectPackageParentDir = "[ProjectPlatformRoot]",
                ProjectPackageRoot = "[ProjectPlatformRoot]/Packages",
                ProjectPackageLinkDir = "[ProjectPackageRoot]",
            },
            new() {
                EnumValue = FolderTypes.Plugins,
                ProjectPackageParentDir = "[PluginsDir]",
            },
            new() {
                EnumValue = FolderTypes.CopyFromSource,
            }
        ];

    /// <summary>
    /// Wraps the value as nullable, so a key with no value finds nothing instead of matching an
    /// entry.
    /// </summary>
    struct FolderTypeSearchKey {
        public FolderTypes? EnumValue;
    }

    /// <summary>
    /// Searches linearly and takes the first entry with an equal EnumValue, so a duplicate value
    /// later in the table would never be returned.
    /// </summary>
    private static FolderTypeInfo? FindFolderTypeInfo(FolderTypeSearchKey searchKey) {
        if (searchKey.EnumValue.HasValue)
            return _folderTypeInfos.Where(x => x.EnumValue == searchKey.EnumValue.Value).FirstOrDefault();

        return null;
    }

    /// <summary>
    /// Filled once when the class is initialised and then only read, so every lookup sees the same
    /// list.
    /// </summary>
    private static readonly List<FolderTypeInfo> _folderTypeInfos = PopulateFolderTypeInfos();
}
