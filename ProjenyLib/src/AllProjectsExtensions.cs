/*
 * Lists projects and packages, checks whether they exist, and corrects the case of their names,
 * working from files and folders under the path variables held in the context's Vars. Project
 * names come from the .yaml files in [UnityProjectsDir], and GetAllProjectNames requires that
 * variable to be defined. Two static caches are filled on the first call and kept for the life of
 * the process: package names from the context's AllPackagesSettings, and package root folders from
 * the global project yaml. Later calls reuse those lists even if they are made with a different
 * context. The dependency searches load the settings of every package or project they visit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ProjenyLib.Util;

namespace ProjenyLib
{
    /// Methods and helpers that operate across all projects
    public static class AllProjectsExtensions
    {
        /// <summary>
        /// Filled once by GetDefaultPackageFolders from the global project yaml and shared by every
        /// context after that.
        /// </summary>
        static List<string> _cachedDefaultPackageFolders;
        /// <summary>
        /// Filled once by GetAllPackageNames; it stays null until the first call.
        /// </summary>
        static List<string> _cachedPackageNames;

        /// Check if a given project exists or not
        public static bool DoesProjectExist(this IProjenyContext pc, string projectName, Platforms platform)
        {
            // The per-project yaml next to the other project configs, the same path that
            // GetProjectConfigPath_Local builds.
            string configPath = "[UnityProjectsDir]/" + projectName + ".yaml";

            if (pc.Sys.FileExists(configPath))
                return true;

            // Falls back to the project config inside the platform's own project root, which is
            // joined with "/" here rather than Path.Combine.
            configPath = ProjenyVars.GetProjectPlatformRoot(projectName, platform) + "/" + ProjenyConstants.ProjectConfigFileName;

            if (pc.Sys.FileExists(configPath))
                return true;

            return false;
        }

        /// Get all of the local projects
        public static IEnumerable<string> GetAllProjectNames(this IProjenyContext pc)
        {
            string projectsFolder = "[UnityProjectsDir]";

            // Fails early with a setup hint, because without this variable the folder string below
            // could not be expanded to a real location.
            if (!pc.Vars.ContainsKey("UnityProjectsDir"))
                throw new ProjenyException(
                    "Could not find '" + projectsFolder + "' in PathVars.  Have you set up your " + ProjenyConstants.ProjectConfigFileName + " file?");

            HashSet<string> results = new HashSet<string>();

            if (pc.Sys.DirectoryExists(projectsFolder))
            {
                foreach (string path in pc.Sys.EnumerateFiles(projectsFolder))
                {
                    // The extension compare is case-sensitive: "Game.yaml" gives "Game", while
                    // "Game.YAML" is not matched.
                    if (Path.GetExtension(path) == ".yaml")
                    {
                        string name = Path.GetFileNameWithoutExtension(path);

                        // "Game-custom.yaml" is a user override of "Game.yaml" rather than a
                        // separate project, so it is skipped.
                        if (name.EndsWith("-custom"))
                        {
                            continue;
                        }

                        results.Add(name);
                    }
                }
            }

            // The HashSet removes duplicate names, and the sort gives callers such as
            // FixProjectName a stable order.
            List<string> sortedResults = results.ToList();

            sortedResults.Sort();

            return sortedResults;
        }

        /// Get all Platforms that Projeny is aware of, regardless of random path settings
        public static IEnumerable<Platforms> GetAllPlatforms(this IProjenyContext pc)
        {
            return PlatformsUtil.GetAllPlatforms();
        }

        /// Get all of the local packages
        public static IEnumerable<string> GetAllPackageNames(this IProjenyContext pc)
        {
            if (_cachedPackageNames != null)
                return _cachedPackageNames;

            List<string> packageNames = new List<string>();

            // Reads the folder list from the context's AllPackagesSettings, which is a different
            // source from GetDefaultPackageFolders, and expands each entry through Vars.
            IEnumerable<string> expandedPackageFolders = pc.Config.AllPackagesSettings.PackagesFolders.Select(x => pc.Vars.Expand(x));

            foreach (string packageDir in expandedPackageFolders)
            {
                // Uses the real file system rather than pc.Sys and takes only the immediate
                // subfolders, so each child folder name is one package name.
                foreach (string folderName in Directory.EnumerateDirectories(packageDir))
                {
                    packageNames.Add(Path.GetFileName(folderName));
                }
            }

            _cachedPackageNames = packageNames;
            return _cachedPackageNames;
        }

        public static IEnumerable<string> FindPackageNames(this IProjenyContext pc, string searchPattern)
        {
            // A null or empty pattern yields nothing at all.
            if (string.IsNullOrEmpty(searchPattern))
                yield break;

            // A plain name is returned as given, without checking that such a package exists.
            if (!StringUtil.ContainsWildcards(searchPattern))
            {
                yield return searchPattern;
            }
            else
            {
                // Wildcard patterns are matched without regard to case against every known package
                // name, for example "ui*" matches "UIKit".
                Regex regex = StringUtil.WildcardsToRegex(searchPattern, RegexOptions.IgnoreCase);

                foreach (string packageName in GetAllPackageNames(pc))
                {
                    if (regex.IsMatch(packageName))
                        yield return packageName;
                }
            }
        }

        /// Check if a given package exists or not
        public static bool DoesPackageExist(this IProjenyContext context, string packageName)
        {
            string unused;
            return DoesPackageExist(context, packageName, out unused);
        }

        /// Check if a given package exists or not
        public static bool DoesPackageExist(this IProjenyContext context, string packageName, out string packageDir)
        {
            // Folders are tried in the order they are configured, so when two roots hold the same
            // package the first one wins.
            foreach (string rootDir in GetDefaultPackageFolders(context))
            {
                string testPackageDir = context.Vars.ExpandPath(rootDir + "/" + packageName);

                if (context.Sys.DirectoryExists(testPackageDir))
                {
                    packageDir = testPackageDir;
                    return true;
                }
            }

            packageDir = null;
            return false;
        }

        /// Return the full directory path of the given package
        public static string GetPackageDir(this IProjenyContext context, string packageName)
        {
            // Inside a package context the answer is always that package's own root, and
            // packageName is ignored.
            if (context is IPackageContext)
                return context.Vars.Expand("[PackageRoot]");

            string packageDir;
            if (DoesPackageExist(context, packageName, out packageDir))
                return packageDir;

            throw new ProjenyException("Unable to find directory for package '" + packageName + "'");
        }

        /// Enumerate all of our known Package folders (from the project Global settings)
        public static IEnumerable<string> GetDefaultPackageFolders(this IProjenyContext pc)
        {
            if (_cachedDefaultPackageFolders == null)
            {
                // Note: We intentionally load the project overrides without using the normal context flows
                // We don't want to execute the logic required to create a context since this function is going to be called
                // very early in the startup, during construction of the context itself
                string testOverridePath = pc.Vars.Expand(ProjenyConstants.GetProjectConfigPath_Global());
                // Loads the global project yaml directly, because this method can run while the
                // context itself is still being built.
                ProjectSettings_Yaml globalSettings = YamlSerializer.DeserializeFile<ProjectSettings_Yaml>(testOverridePath, false);

                // When the file gives no settings or no PackageFolders, the cache becomes an empty
                // list, so the file is not read again.
                _cachedDefaultPackageFolders = globalSettings?.PackageFolders ?? new List<string>();
            }

            foreach (string folder in _cachedDefaultPackageFolders)
            {
                // This filter runs on each call rather than being cached, so folders that use
                // [ProjectRoot] are only returned by contexts that define that variable.
                if (folder.Contains("[ProjectRoot]") && !pc.Vars.ContainsKey("ProjectRoot"))
                    continue;

                yield return folder;
            }
        }

        public static IEnumerable<string> FindDependencyPackages(this IProjenyContext pc, string dependencyPackageName)
        {
            foreach (string packageName in GetAllPackageNames(pc))
            {
                // A package never counts as depending on itself.
                if (packageName == dependencyPackageName)
                    continue;

                // Loads the settings of each package in turn, so the cost grows with the total
                // number of packages.
                IPackageSettings packageSettings = PackageSettingsLoader.LoadPackageSettings(pc, packageName);

                if (packageSettings.ExplicitDependencies.Contains(dependencyPackageName))
                    yield return packageName;
            }
        }

        public static IEnumerable<string> FindDependencyProjects(this IProjenyContext pc, string dependencyPackageName, string ignoreProjectName)
        {
            foreach (string projectName in GetAllProjectNames(pc))
            {
                if (projectName == ignoreProjectName)
                    continue;

                // Every project is loaded for the Windows platform, whatever platform the caller
                // is working with.
                IProjectSettings settings = ProjectSettingsLoader.LoadProjectConfig(pc, projectName, Platforms.Windows);

                // Packages here is the combined list from ProjectSettings_Yaml, which also
                // includes the AssetsFolder and PluginsFolder entries.
                if (settings.Packages.Contains(dependencyPackageName))
                    yield return projectName;
            }
        }

        public static string FixProjectName(this IProjenyContext pc, string projectName)
        {
            // Hands the sorted local project names to NameUtil.FixCase as the candidate names.
            return NameUtil.FixCase(projectName, pc.GetAllProjectNames());
        }

        public static string FixPackageName(this IProjenyContext pc, string packageName)
        {
            return NameUtil.FixCase(packageName, pc.GetAllPackageNames());
        }

        public static IEnumerable<string> FixPackageNames(this IProjenyContext pc, IEnumerable<string> packageNames)
        {
            // The known names are fetched once and shared by the lazy Select, so each name is
            // processed only when the result is enumerated.
            IEnumerable<string> knownNames = pc.GetAllPackageNames();
            return packageNames.Select(x => NameUtil.FixCase(x, knownNames));
        }
    }
}
