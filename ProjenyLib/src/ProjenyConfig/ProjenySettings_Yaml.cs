/*
 * Holds the settings read from YAML and exposes them through read-only interfaces whose explicit
 * getters never hand out null: a missing scalar becomes an empty string or false, and a missing
 * list or section becomes an empty one. Many of these getters write the default back into the
 * public property, so later reads reuse that instance and the property itself stops being null.
 * ProjectBuildSettings_Yaml parses platform strings into Platforms values on first access and
 * caches them. ProjenySettings_Yaml is the root and resolves project, build and package aliases,
 * version tag prefixes and flash arguments. The extension methods search every project build
 * setting in the context's config and return an empty or null result whenever the answer is not
 * unique.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjenyLib.Util;
using YamlDotNet.Serialization;

namespace ProjenyLib.ProjenyConfig
{
    [YamlMergeUtil.MergeProperties]
    public class SolutionGenerationSettings_Yaml : ISolutionGenerationSettings
    {
        public string RootNamespace { get; set; }

        /// <summary>
        /// Only the interface view replaces a missing namespace with an empty string; the public
        /// property stays null.
        /// </summary>
        string ISolutionGenerationSettings.RootNamespace => RootNamespace ?? string.Empty;
    }

    [YamlMergeUtil.MergeProperties]
    public class GitSettings_Yaml : IGitSettings
    {
        public List<string> CleanIgnorePaths { get; set; }

        /// <summary>
        /// The empty list is stored back, so later reads through either view return this same list.
        /// </summary>
        IEnumerable<string> IGitSettings.CleanIgnorePaths => CleanIgnorePaths = CleanIgnorePaths ?? new List<string>();
    }

    [YamlMergeUtil.MergeProperties]
    public class TestSettings_Yaml : ITestSettings
    {
        public List<string> BuildsToTest { get; set; }

        IEnumerable<string> ITestSettings.BuildsToTest => BuildsToTest = BuildsToTest ?? new List<string>();
    }

    [YamlMergeUtil.MergeProperties]
    public class AllPackagesSettings_Yaml : IAllPackagesSettings
    {
        public List<string> PackagesFolders { get; set; }
        public List<string> Projects { get; set; }

        /// <summary>
        /// Unlike the Git and Test lists, these defaults are not stored, so the public properties
        /// stay null.
        /// </summary>
        IEnumerable<string> IAllPackagesSettings.PackagesFolders => PackagesFolders ?? Enumerable.Empty<string>();
        IEnumerable<string> IAllPackagesSettings.Projects => Projects ?? Enumerable.Empty<string>();
    }

    public class StaticContentInfo_Yaml : IStaticContentInfo
    {
        public bool Folder { get; set; }
        public string Source { get; set; }
        public string Dest { get; set; }
    }

    public class PlayerApiSettings_Yaml : IPlayerApiSettings
    {
        public string SourceDir { get; set; }
        public List<string> OutputDirs { get; set; }
        public bool Skip { get; set; }

        /// <summary>
        /// Missing values come back as empty without being stored, so the public properties can
        /// remain null.
        /// </summary>
        string IPlayerApiSettings.SourceDir => SourceDir ?? string.Empty;
        IEnumerable<string> IPlayerApiSettings.OutputDirs => OutputDirs ?? Enumerable.Empty<string>();
    }

    public class AndroidBuildTools_Yaml : IAndroidBuildTools
    {
        public bool? SdkUseEmbedded { get; set; }
        public string AndroidSdkRoot { get; set; }
        public bool? NdkUseEmbedded { get; set; }
        public string AndroidNdkRoot { get; set; }
        public bool? JdkUseEmbedded { get; set; }
        public string JdkPath { get; set; }
        public bool? GradleUseEmbedded { get; set; }
        public string GradlePath { get; set; }
    }

    public class ProjectBuildSettings_Yaml : IProjectBuildSettings
    {
        public string BuildId { get; set; }
        public string ProductBuildId { get; set; }
        public string ProjectName { get; set; }
        public bool? HasInstaller { get; set; }
        public List<string> IncludeBranches { get; set; }
        public List<string> ExcludeBranches { get; set; }
        public List<string> PlatformsToBuild { get; set; }
        public List<string> PlatformsToPackage { get; set; }
        public Dictionary<string, List<string>> BuildConfigAssetPaths { get; set; }

        public List<BuildCommandLineArg_Yaml> BuildCommandLineArgs { get; set; }

        //one-time initialized
        private List<Platforms> _platformsToBuild;
        /// <summary>
        /// Built from the string lists on first interface access and then kept, so later edits to
        /// PlatformsToBuild, PlatformsToPackage or BuildConfigAssetPaths are not reflected once
        /// these caches are filled.
        /// </summary>
        private List<Platforms> _platformsToPackage;
        private Dictionary<Platforms, List<string>> _buildConfigAssetPaths;


        /// <summary>
        /// Stores the empty string, which also fixes the value that ProductBuildId falls back to.
        /// </summary>
        string IProjectBuildSettings.BuildId => BuildId = BuildId ?? string.Empty;
        /// <summary>
        /// Falls back to the interface BuildId and stores the result; with BuildId "abc" and no
        /// ProductBuildId, both read "abc" from then on, and with neither set both become empty.
        /// </summary>
        string IProjectBuildSettings.ProductBuildId => ProductBuildId = ProductBuildId ?? ((IProjectBuildSettings) this).BuildId;
        string IProjectBuildSettings.ProjectName => ProjectName = ProjectName ?? string.Empty;
        /// <summary>
        /// A missing HasInstaller counts as false.
        /// </summary>
        bool IProjectBuildSettings.HasInstaller => HasInstaller.HasValue && HasInstaller.Value;
        IEnumerable<string> IProjectBuildSettings.IncludeBranches => IncludeBranches = IncludeBranches ?? new List<string>();
        IEnumerable<string> IProjectBuildSettings.ExcludeBranches => ExcludeBranches = ExcludeBranches ?? new List<string>();
        /// <summary>
        /// Parses on the first read only and caches the list.
        /// </summary>
        IEnumerable<Platforms> IProjectBuildSettings.PlatformsToBuild => _platformsToBuild = _platformsToBuild ?? MakePlatformsToBuild();
        IEnumerable<Platforms> IProjectBuildSettings.PlatformsToPackage => _platformsToPackage = _platformsToPackage ?? MakePlatformsToPackage();
        Dictionary<Platforms, List<string>> IProjectBuildSettings.BuildConfigAssetPaths => _buildConfigAssetPaths = _buildConfigAssetPaths ?? MakeBuildConfigAssetPaths();
        IEnumerable<IBuildCommandLineArg> IProjectBuildSettings.BuildCommandLineArgs => BuildCommandLineArgs = BuildCommandLineArgs ?? new List<BuildCommandLineArg_Yaml>();

        private List<Platforms> MakePlatformsToBuild()
        {
            return PlatformsToBuild != null
                ? PlatformsUtil.ParseEnums(PlatformsToBuild).ToList()
                : new List<Platforms>();
        }

        private List<Platforms> MakePlatformsToPackage()
        {
            return PlatformsToPackage != null
                ? PlatformsUtil.ParseEnums(PlatformsToPackage).ToList()
                : new List<Platforms>();
        }

        /// <summary>
        /// Converts each platform-name key to a Platforms value and keeps that key's path list.
        /// </summary>
        private Dictionary<Platforms, List<string>> MakeBuildConfigAssetPaths()
        {
            var result = new Dictionary<Platforms, List<string>>();

            if (BuildConfigAssetPaths != null)
            {
                foreach(var (platformStr, list) in BuildConfigAssetPaths)
                {
                    var platform = PlatformsUtil.ParseEnum(platformStr);
                    // Dictionary.Add throws if two keys parse to the same platform.
                    result.Add(platform, list);
                }
            }

            return result;
        }
    }

    [YamlMergeUtil.MergeProperties]
    public class ProjenySettings_Yaml : IProjenySettings
    {
        public string DefaultProjectName { get; set; }

        [YamlMember(Alias = "AllPackagesConfig")]
        public AllPackagesSettings_Yaml AllPackagesSettings { get; set; }
        public BuildManagerSettings_Yaml BuildSettings { get; set; }

        [YamlMember(Alias = "Log")]
        public LogSettings_Yaml LogSettings { get; set; }

        public CompilationSettings_Yaml Compilation { get; set; }
        public SolutionGenerationSettings_Yaml SolutionGeneration { get; set; }
        public GitSettings_Yaml Git { get; set; }
        public TestSettings_Yaml TestSettings { get; set; }
        public RuntimeSettings_Yaml RuntimeSettings { get; set; }
        public AndroidBuildTools_Yaml AndroidBuildTools { get; set; }

        public Dictionary<string, string> ProjectAliases { get; set; }
        public Dictionary<string, string> BuildAliases { get; set; }
        public Dictionary<string, List<string>> PackageAliases { get; set; }
        public Dictionary<string, string> VersionTagPrefixes { get; set; }

        // Files to copy after generating visual studio solution
        public List<StaticContentInfo_Yaml> StaticContentToCopy { get; set; }

        // Paths
        public Dictionary<string, string> PathVars { get; set; }

        // Command line arguments to pass for each project to ProjenyRunner with %flash
        public Dictionary<string, List<string>> FlashProjectArgs { get; set; }

        public string DefaultApiUrlKey { get; set; }
        public List<PlayerApiSettings_Yaml> PlayerApis { get; set; }

        public Dictionary<string, ProjectSettings_Yaml> UnityProjects { get; set; }

        string IProjenySettings.DefaultProjectName => DefaultProjectName ?? string.Empty;
        /// <summary>
        /// Each missing section is replaced by a new empty section object and stored, so every
        /// later read returns the same object.
        /// </summary>
        IAllPackagesSettings IProjenySettings.AllPackagesSettings => AllPackagesSettings = AllPackagesSettings ?? new AllPackagesSettings_Yaml();
        IBuildManagerSettings IProjenySettings.BuildSettings => BuildSettings = BuildSettings ?? new BuildManagerSettings_Yaml();
        ILogSettings IProjenySettings.LogSettings => LogSettings = LogSettings ?? new LogSettings_Yaml();
        ICompilationSettings IProjenySettings.Compilation => Compilation = Compilation ?? new CompilationSettings_Yaml();
        ISolutionGenerationSettings IProjenySettings.SolutionGeneration => SolutionGeneration = SolutionGeneration ?? new SolutionGenerationSettings_Yaml();
        IGitSettings IProjenySettings.Git => Git = Git ?? new GitSettings_Yaml();
        ITestSettings IProjenySettings.TestSettings => TestSettings = TestSettings ?? new TestSettings_Yaml();
        IRuntimeSettings IProjenySettings.RuntimeSettings => RuntimeSettings = RuntimeSettings ?? new RuntimeSettings_Yaml();
        IAndroidBuildTools IProjenySettings.AndroidBuildTools => AndroidBuildTools = AndroidBuildTools ?? new AndroidBuildTools_Yaml();
        Dictionary<string, string> IProjenySettings.PathVars => PathVars = PathVars ?? new Dictionary<string, string>();
        IReadOnlyList<IStaticContentInfo> IProjenySettings.StaticContentToCopy => StaticContentToCopy = StaticContentToCopy ?? new List<StaticContentInfo_Yaml>();
        IEnumerable<IPlayerApiSettings> IProjenySettings.PlayerApis => PlayerApis = PlayerApis ?? new List<PlayerApiSettings_Yaml>();

        /// <summary>
        /// Returns the project name mapped to the alias, or the input unchanged when it is not an
        /// alias; null or empty input throws.
        /// </summary>
        string IProjenySettings.GetProjectNameFromAlias(string nameOrAlias)
        {
            if (string.IsNullOrEmpty(nameOrAlias))
                throw new ArgumentNullException(nameof(nameOrAlias));

            if (NameUtil.TryGetValue(ProjectAliases, nameOrAlias, out var result))
                return result;
            return nameOrAlias;
        }

        string IProjenySettings.FindAliasFromProjectName(string projectName)
        {
            if (string.IsNullOrEmpty(projectName))
                throw new ArgumentNullException(nameof(projectName));

            // Reverse lookup that returns null when there are no aliases or none maps to the name;
            // if several aliases map to it, the first in enumeration order wins.
            return ProjectAliases?.Where(x => x.Value == projectName).Select(x => x.Key).FirstOrDefault();
        }

        /// <summary>
        /// Same pass-through rule as the project alias lookup, but over BuildAliases.
        /// </summary>
        string IProjenySettings.GetBuildIdFromAlias(string nameOrAlias)
        {
            if (string.IsNullOrEmpty(nameOrAlias))
                throw new ArgumentNullException(nameof(nameOrAlias));

            if (NameUtil.TryGetValue(BuildAliases, nameOrAlias, out var result))
                return result;
            return nameOrAlias;
        }

        string IProjenySettings.FindAliasFromBuildId(string buildId)
        {
            if (string.IsNullOrEmpty(buildId))
                throw new ArgumentNullException(nameof(buildId));

            // Null when nothing maps to this build id.
            return BuildAliases?.Where(x => x.Value == buildId).Select(x => x.Key).FirstOrDefault();
        }

        IEnumerable<string> IProjenySettings.GetPackageNamesFromAlias(string nameOrAlias)
        {
            if (string.IsNullOrEmpty(nameOrAlias))
                throw new ArgumentNullException(nameof(nameOrAlias));

            // A package alias can expand to several package names.
            if (NameUtil.TryGetValue(PackageAliases, nameOrAlias, out var result))
                return result;
            // A name that is not an alias is treated as a single package name.
            return Enumerable.Repeat(nameOrAlias, 1);
        }

        IEnumerable<string> IProjenySettings.EnumerateVersionTagPrefixes()
        {
            if (VersionTagPrefixes != null)
                return VersionTagPrefixes.Values.Distinct();
            return Enumerable.Empty<string>();
        }

        string IProjenySettings.GetVersionTagPrefix(string productBuildId)
        {
            if (NameUtil.TryGetValue(VersionTagPrefixes, productBuildId, out var tagPrefix))
                return tagPrefix;

            // Product builds with no configured prefix use the project-wide default.
            return ProjenyConstants.Defaults.VersionTagPrefix;
        }

        IEnumerable<string> IProjenySettings.GetFlashProjectArgs(string projectName)
        {
            // A missing map or an unknown project leaves the list null, which the next check turns
            // into no arguments.
            NameUtil.TryGetValue(FlashProjectArgs, projectName, out var list);
            if (list == null || list.IsEmpty())
                return Enumerable.Empty<string>();

            // Joins the entries with spaces and splits again on spaces, dropping empty pieces, so
            // one entry such as "-a  -b" yields two arguments, "-a" and "-b".
            string[] args = list.Join(" ").Split(" ".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries).ToArray();
            return args ?? Enumerable.Empty<string>();
        }
    }

    //custom extensions
    public static class ProjenySettingsExtensions
    {
        /// <summary>
        /// Searches every build setting regardless of platform; with no match, or with several, it
        /// returns empty, and the ambiguous case is only traced in the log.
        /// </summary>
        public static string GetProjectNameFromBuildId(this IProjenyContext context, string buildId)
        {
            if (string.IsNullOrEmpty(buildId))
                return string.Empty;

            var allBuildSettings = context.Config.BuildSettings.GetAllProjectBuildSettings();
            var candidates = allBuildSettings.Where(x => x.BuildId == buildId);
            if (candidates.Any() == false)
                return string.Empty;
            if (candidates.Count() == 1)
                return candidates.First().ProjectName;

            var candidatesString = String.Join(", ", candidates.Select(x => x.ProjectName));
            context.Log.Trace($"Could not resolve ProjectName from BuildId '{buildId}'.  Could be: {candidatesString}");
            return string.Empty;
        }

        /// <summary>
        /// A null platform matches builds for any platform; a build id comes back only when exactly
        /// one build matches.
        /// </summary>
        public static string GetBuildIdFromProjectName(this IProjenyContext context, string projectName, Platforms? platform)
        {
            var candidates = context.GetAllProjectBuildSettings(projectName, platform);
            if (candidates.Any() == false)
                return string.Empty;
            if (candidates.Count() == 1)
                return candidates.First().BuildId;

            var candidatesString = String.Join(", ", candidates.Select(x => x.BuildId));
            context.Log.Trace($"Could not resolve unity BuildId for ProjectName '{projectName}'.  Could be: {candidatesString}");
            return string.Empty;
        }

        /// <summary>
        /// Several matches are fine as long as they share one ProductBuildId: two builds both with
        /// "P" give "P", but "P" and "Q" give empty and a trace entry.
        /// </summary>
        public static string GetProductBuildIdFromProjectName(this IProjenyContext context, string projectName, Platforms platform)
        {
            var candidates = context.GetAllProjectBuildSettings(projectName, platform);
            if (candidates.Any() == false)
                return string.Empty;

            var productBuildId = candidates.First().ProductBuildId;
            if (candidates.All(x => x.ProductBuildId == productBuildId))
                return productBuildId;

            var candidatesString = String.Join(", ", candidates.Select(x => x.ProductBuildId));
            context.Log.Trace($"Could not resolve ProductBuildId for ProjectName '{projectName}'.  Could be: {candidatesString}");
            return string.Empty;
        }

        /// <summary>
        /// Merges the platforms of every build for the project; the result is that platform when
        /// exactly one distinct platform appears, and null for zero or several, including when the
        /// project has no builds.
        /// </summary>
        public static Platforms? GetPlatformFromProjectName(this IProjenyContext context, string projectName)
        {
            var candidates = context.GetAllProjectBuildSettings(projectName, null);

            var allPlatformsToBuild = candidates.SelectMany((x => x.PlatformsToBuild)).ToHashSet();
            if (allPlatformsToBuild.Count() == 1)
                return allPlatformsToBuild.Single();

            return null;
        }

        /// <summary>
        /// A lazy iterator, so each Any, Count, First or All call in the callers reruns this filter
        /// over all build settings; an empty project name yields nothing.
        /// </summary>
        private static IEnumerable<IProjectBuildSettings> GetAllProjectBuildSettings(this IProjenyContext context, 
            string projectName, 
            Platforms? platform)
        {
            if (String.IsNullOrEmpty(projectName))
                yield break;
                        
            var allBuildSettings = context.Config.BuildSettings.GetAllProjectBuildSettings();
            foreach (var x in allBuildSettings)
            {
                if (x.ProjectName != projectName)
                    continue;

                // Keeps only builds that list the requested platform among the platforms they
                // build.
                if (platform != null && !x.PlatformsToBuild.Contains((Platforms)platform))
                    continue;

                yield return x;
            }
        }
    }
}
