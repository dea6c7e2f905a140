using System;
using System.Linq;
using System.Collections.Generic;
using ProjenyLib.Util;
using YamlDotNet.Serialization;
using ProjenyLib.FlashProjects;

namespace ProjenyLib
{
    /// <summary>
    /// Merged property by property, so the non-null values from the higher-precedence source win.
    /// </summary>
    [YamlMergeUtil.MergeProperties]
    public class FlashProjectSettings
    {
        public bool CreateUnitySolution
        {
            get; set;
        }

        // To create other tools like resharper and visual studio
        // You will need to run Projeny within Unity for this 
        // Also it needs to be run under windows because it uses visual studio's
        // executable
        public bool CreateCustomSolution
        {
            get; set;
        }

        // Can be one of
        // - a directory of another project
        // - the .bat file for another project
        // - a project name in the 'unityProjectTemplates' folder
        public string CopyProject
        {
            get; set;
        }

        public string CopyUnityProjectSettings
        {
            get; set;
        }

        public string CopyUnityPackages
        {
            get;
            set;
        }

        public List<string> ExcludePackages
        {
            get; set;
        }

        public List<string> DependsOnPackages
        {
            get; set;
        }

        // These extra args get resolved and combined with args passed as command line
        public List<string> ExtraArgs
        {
            get; set;
        }

        public ProjectSettings_Yaml ProjectSettings
        {
            get; set;
        }

        public ProjenyConfig.ProjectBuildSettings_Yaml BuildSettings
        {
            get; set;
        }

        public void CreateFlashProject(IProjenyContext context, string projectName, Platforms platform)
        {
            FlashProject.InitializeFlashProject(context, projectName, platform, this);
        }

        /// <summary>
        /// Suggests a name only when exactly one valid package is listed. ProjectSettings.Packages
        /// is checked before DependsOnPackages, and an empty string means no suggestion.
        /// </summary>
        public string GetProjectNameSuggestion()
        {
            if (ProjectSettings?.Packages?.Any() == true)
            {
                return GetSingleOrDefault(ProjectSettings.Packages);
            }
            if (DependsOnPackages?.Any() == true)
            {
                return GetSingleOrDefault(DependsOnPackages);
            }
            return String.Empty;

            // Internal
            string GetSingleOrDefault(List<string> list)
            {
                if (list.Count == 1 && NameUtil.IsValid(list[0]))
                {
                    return list[0];
                }
                return String.Empty;
            }
        }

        public static IEnumerable<CommandLineArgs.ArgHandler> PopulateArgHandlers(Func<FlashProjectSettings> getFunc)
        {
            return FlashProjectArgs.PopulateArgHandlers(getFunc);
        }

        public static FlashProjectSettings ResolveSettings(IProjenyContext context, FlashProjectSettings fromCommandLine)
        {
            // A null input stays null, so callers can tell that no flash settings were given.
            if (fromCommandLine == null)
            {
                return null;
            }

            FlashProjectSettings extraArgsParsed = null;

            if (fromCommandLine.ExtraArgs != null)
            {
                var resolvedExtraArgsArray = new List<string>();

                foreach (var extraArgRule in fromCommandLine.ExtraArgs)
                {
                    // Each extra-arg rule names a config entry that expands to raw argument
                    // strings, which are then parsed together as one command line.
                    var extraArgStringArray = context.Config.GetFlashProjectArgs(extraArgRule);
                    resolvedExtraArgsArray.AddRange(extraArgStringArray);
                }

                if (resolvedExtraArgsArray.Any())
                {
                    var parsedArgs = new FlashProjectArgs(resolvedExtraArgsArray.ToArray());
                    extraArgsParsed = parsedArgs.FlashSettings;
                }
            }

            // precedence:
            // 1. args (command line),
            // 2. extra args (declared in config files)
            var mergeList = new[]
            {
                fromCommandLine,
                extraArgsParsed,
            };

            if (mergeList.All(x => x == null))
            {
                return null;
            }

            // The array order sets precedence: command-line values override extra args from
            // config.
            return YamlMergeUtil.MergeConfigs(mergeList);
        }

        public ProjectSettings_Yaml ResolveProjectSettings(IProjenyContext context, string projectName, Platforms platform)
        {
            if (!HasProjectSettings())
            {
                return null;
            }

            // Loaded before the merge, so explicit ProjectSettings override the copied project's
            // settings.
            var copySettings = FlashProject.LoadCopyProjectSettings(context, CopyProject);

            var result = new ProjectSettings_Yaml();
            // precedence:
            // 1. ProjectSettings (command line),
            // 2. copyProjectSettings
            YamlMergeUtil.MergeConfig(result, copySettings);
            YamlMergeUtil.MergeConfig(result, ProjectSettings);
            result.ProjectName = projectName;
            // Package lists from either source are dropped and replaced by one flattened,
            // de-duplicated AssetsFolder list, so PluginsFolder entries end up under Assets.
            result.Packages
                    = result.PluginsFolder
                    = result.AssetsFolder
                    = null;

            result.AssetsFolder = EnumerateAssetsFolderPackages(context).Distinct().ToList();

            // Only turns the option on; a value already true from the merged settings is never
            // turned off here.
            if (CreateCustomSolution)
            {
                result.CreateCustomVsSolution = true;
            }
            return result;
        }

        public ProjenyConfig.ProjectBuildSettings_Yaml ResolveProjectBuildSettings(IProjenyContext context, string projectName, Platforms platform)
        {
            if (!HasBuildSettings())
            {
                return null;
            }

            var result = new ProjenyConfig.ProjectBuildSettings_Yaml();
            YamlMergeUtil.MergeConfig(result, BuildSettings);
            // The build id is always the project name, whatever BuildSettings says.
            result.BuildId = projectName;
            result.ProjectName = projectName;

            return result;
        }

        /// <summary>
        /// Lazy iterator yielding packages in this order: dependency packages, then the copied
        /// project's, then ProjectSettings'. Exclusions are expanded once, when enumeration starts.
        /// Duplicates may appear, and callers de-duplicate them.
        /// </summary>
        public IEnumerable<string> EnumerateAssetsFolderPackages(IProjenyContext context)
        {
            var excludePackages = new List<string>();

            // There is currently no way to exclude packages that are in a dependency project
            // But you can delete the package folders from the project manually
            if (ExcludePackages?.Any() == true)
            {
                // Each exclude entry can expand to several names through FindPackageNames.
                var expandedPackages = ExcludePackages.SelectMany(x => context.FindPackageNames(x));
                excludePackages.AddRange(expandedPackages);
            }

            IEnumerable<string> ParsePackageNames(IEnumerable<string> packages)
            {
                if (packages == null)
                {
                    return Enumerable.Empty<string>();
                }

                return packages
                    .SelectMany(x => context.FindPackageNames(x))
                    .Where(x => !excludePackages.Contains(x));
            }

            IEnumerable<string> Enumerate(ProjectSettings_Yaml settings)
            {
                foreach (var package in ParsePackageNames(settings.Packages))
                {
                    yield return package;
                }

                foreach (var package in ParsePackageNames(settings.AssetsFolder))
                {
                    yield return package;
                }

                // This warning is logged during enumeration, so it repeats every time the sequence
                // is enumerated.
                if (settings.PluginsFolder?.Any() == true)
                {
                    context.Log.Warn("Packages in PluginsFolder list will be moved to AssetsFolder");
                }

                foreach (var package in ParsePackageNames(settings.PluginsFolder))
                {
                    yield return package;
                }
            };

            // First evaluate dependencies
            // Once we depend on these packages, we don't need to do it ourselves
            // NOTE: we're not respecting PluginsFolder here at all, because we don't
            // know which packages are in that folder in the first place
            if (DependsOnPackages?.Any() == true)
            {
                // Exclusions apply to the named dependencies before they expand, not to the
                // packages they pull in.
                var packages = ParsePackageNames(DependsOnPackages)
                    .SelectMany(x => context.FindDependencyPackages(x));

                foreach (var package in packages)
                {
                    yield return package;
                }
            }

            // A second load of the copied project settings; it happens whenever this sequence is
            // enumerated.
            var copySettings = FlashProject.LoadCopyProjectSettings(context, CopyProject);

            if (copySettings != null)
            {
                foreach (var package in Enumerate(copySettings))
                {
                    yield return package;
                }
            }

            if (ProjectSettings != null)
            {
                foreach (var package in Enumerate(ProjectSettings))
                {
                    yield return package;
                }
            }
        }

        /// <summary>
        /// Any package-related option counts, even an empty ProjectSettings object. Returning false
        /// makes ResolveProjectSettings return null.
        /// </summary>
        public bool HasProjectSettings()
        {
            // If any of these are true, then some arguments were given and we should use the given
            // package lists instead of basing it off the existing project
            if (ExcludePackages?.Any() == true)
            {
                return true;
            }

            if (DependsOnPackages?.Any() == true)
            {
                return true;
            }

            if (!String.IsNullOrEmpty(CopyProject))
            {
                return true;
            }

            if (ProjectSettings != null)
            {
                return true;
            }
            return false;
        }

        public bool HasBuildSettings()
        {
            if (BuildSettings != null)
            {
                return true;
            }
            return false;
        }
    }
}
