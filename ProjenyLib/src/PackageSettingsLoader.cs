/*
 * Finds a package directory by name across a list of package folders and loads its YAML config
 * into a PackageSettings_Yaml. Each public entry point has a required form, which throws when the
 * package is missing, and a Try form. Both forms share one private implementation and differ only
 * in the expected flag. Loading always resolves the root first, so every settings object records
 * the directory and config path it came from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ProjenyLib.Util;

namespace ProjenyLib;

static class PackageSettingsLoader {

    public static IPackageSettings LoadPackageSettings(IProjenyContext context, string packageName, IEnumerable<string>? packageFolders = null) {
        // The null-forgiving operator holds because with expected true the root lookup either
        // finds a directory or throws, so the null return is never reached.
        return _LoadPackageSettings(context, packageName, packageFolders, expected: true)!;
    }

    public static IPackageSettings? TryLoadPackageSettings(IProjenyContext context, string packageName, IEnumerable<string>? packageFolders = null) {
        return _LoadPackageSettings(context, packageName, packageFolders, expected: false);
    }

    public static string ResolvePackageRoot(IProjenyContext context, string packageName, IEnumerable<string>? packageFolders = null) {
        return _ResolvePackageRoot(context, packageName, packageFolders, expected: true);
    }

    /// <summary>
    /// Returns string.Empty, not null, when no folder holds the package.
    /// </summary>
    public static string TryResolvePackageRoot(IProjenyContext context, string packageName, IEnumerable<string>? packageFolders = null) {
        return _ResolvePackageRoot(context, packageName, packageFolders, expected: false);
    }

    static IPackageSettings? _LoadPackageSettings(IProjenyContext context, string packageName, IEnumerable<string>? packageFolders, bool expected) {
        var packageRootFolder = _ResolvePackageRoot(context, packageName, packageFolders, expected);
        // Only the Try path gets an empty root back; the required path has already thrown.
        if (string.IsNullOrEmpty(packageRootFolder) && !expected)
            return null;

        var packageConfigFilePath = Path.Combine(packageRootFolder, ProjenyConstants.PackageConfigFileName);
        // The loaded file is merged into a fresh instance rather than returned as is, so the
        // result is always built through YamlMergeUtil.MergeConfig.
        var tempSettings = YamlMergeUtil.LoadConfig<PackageSettings_Yaml>(packageConfigFilePath);
        var packageSettings = new PackageSettings_Yaml();

        YamlMergeUtil.MergeConfig(packageSettings, tempSettings);

        // These three properties are YamlIgnore, so they are set from the lookup here and never
        // from the file.
        packageSettings.PackageName = packageName;
        packageSettings.PackageConfigFilePath = packageConfigFilePath;
        packageSettings.PackageRootPath = packageRootFolder;

        bool forcePlugins = packageSettings.ForcePluginsDirectory != null && packageSettings.ForcePluginsDirectory.Value == true;
        bool forceAssets = packageSettings.ForceAssetsDirectory != null && packageSettings.ForceAssetsDirectory.Value == true;
        // The condition is false only when both flags are true; null counts as not forced, so
        // setting one flag or neither passes.
        Assert.That((!forcePlugins && !forceAssets) || forcePlugins != forceAssets,
                    "Cannot use both ForcePluginsDirectory and ForceAssetsDirectory at the same time.");

        return packageSettings;
    }

    static string _ResolvePackageRoot(IProjenyContext context, string packageName, IEnumerable<string>? packageFolders, bool expected) {
        // An explicit list of folders replaces the context defaults rather than adding to them.
        packageFolders ??= context.GetDefaultPackageFolders();

        if (packageFolders == null)
            throw new ArgumentNullException(nameof(packageFolders));

        // Folders are tried in order and the first existing directory wins, so an earlier folder
        // hides a package of the same name in a later one. Variables are expanded after joining
        // the folder and package name, so placeholders in either part are resolved before the
        // existence check.
        foreach(var packageFolder in packageFolders) {
            var packageRootFolder = Path.Combine(packageFolder, packageName);
            packageRootFolder = context.Vars.Expand(packageRootFolder);
            if (Directory.Exists(packageRootFolder))
                return packageRootFolder;
        }

        if (expected)
            throw new ProjenyException($"Could not find package '{packageName}' in any of the package directories!");

        return string.Empty;
    }
}
