/*
 * Builds a project's effective settings by loading up to five yaml layers and merging them in a
 * fixed order: global, global user, project, project user, then the project's platform-root file.
 * The merged object is checked to make sure its name matches the requested project and that no
 * plugin entry is also listed as a script or package entry.
 */
using System.Collections.Generic;
using ProjenyLib.Util;

namespace ProjenyLib
{
    /// ProjectSettingsLoader find project yaml files and deserializes the settings in them
    internal static class ProjectSettingsLoader
    {
        /// Loads and merges the project config files:
        ///  1. The global project yaml and its custom user override
        ///  2. The project's own yaml and its custom user override
        ///  3. The project yaml in the project's platform root
        public static IProjectSettings LoadProjectConfig(IProjenyContext context, string projectName, Platforms platform)
        {
            using (context.Log.Heading("Loading yaml files for " + projectName))
            {
                // The iterator is lazy, so each file is read only when MergeConfigs enumerates it,
                // within the logging heading.
                IEnumerable<ProjectSettings_Yaml> configs = EnumerateProjectConfigs(context, projectName, platform);
                ProjectSettings_Yaml merged = YamlMergeUtil.MergeConfigs(configs);
                IProjectSettings assets = (IProjectSettings)merged;

                // A config may leave ProjectName empty, but it may not name a different project;
                // the requested name is then stamped on.
                Assert.That(merged.ProjectName == null || merged.ProjectName == string.Empty || merged.ProjectName == projectName);
                merged.ProjectName = projectName;

                foreach (string asset in assets.PluginsFolder)
                {
                    // These checks use the raw merged lists, because the interface Packages view
                    // already contains the plugins and so would always match.
                    bool isInAssets = merged.AssetsFolder?.Contains(asset) ?? false;
                    bool isInPackages = merged.Packages?.Contains(asset) ?? false;
                    Assert.That(!(isInAssets || isInPackages), "Found package '" + asset + "' in both scripts and plugins.  Must be in only one or the other");
                }

                return assets;
            }
        }

        static IEnumerable<ProjectSettings_Yaml> EnumerateProjectConfigs(IProjenyContext context, string projectName, Platforms platform)
        {
            // The order of these yields is the order the layers are passed to the merge.
            yield return LoadProjectConfig(context, ProjenyConstants.GetProjectConfigPath_Global());
            yield return LoadProjectConfig(context, ProjenyConstants.GetProjectConfigPath_GlobalUser());
            yield return LoadProjectConfig(context, ProjenyConstants.GetProjectConfigPath_Local(projectName));
            yield return LoadProjectConfig(context, ProjenyConstants.GetProjectConfigPath_LocalUser(projectName));
            yield return LoadProjectConfig(context, ProjenyConstants.GetProjectConfigPath_Flash(projectName, platform));
        }

        static ProjectSettings_Yaml LoadProjectConfig(IProjenyContext context, string yamlPath)
        {
            // Paths are templates such as "[UnityProjectsDir]/Game.yaml" and must be expanded
            // before loading.
            yamlPath = context.Vars.Expand(yamlPath);

            return YamlMergeUtil.LoadConfig<ProjectSettings_Yaml>(yamlPath);
        }
    }
}
