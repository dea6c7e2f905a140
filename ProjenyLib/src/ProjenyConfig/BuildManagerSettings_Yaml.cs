using ProjenyLib.FlashProjects;
using ProjenyLib.Util;
using System.Collections.Generic;
using System.Linq;

namespace ProjenyLib.ProjenyConfig
{
    [YamlMergeUtil.MergeProperties]
    public class BuildManagerSettings_Yaml : IBuildManagerSettings
    {
        public string S3Bucket { get; set; }

        public bool? RunTests { get; set; }

        public List<string> BranchesToSign { get; set; }

        public List<string> PlatformsToBuild { get; set; }

        public List<string> ProjectsToBuild { get; set; }

        public Dictionary<string, string> ProductFolderNamePatterns { get; set; }

        public Dictionary<string, ProjectBuildSettings_Yaml> Projects { get; set; }

        public Dictionary<string, List<BuildCommandLineArg_Yaml>> BuildArgAliases { get; set; }

        public List<List<string>> BuildSequences { get; set; }

        // INTERFACE ---------------------------------

        private List<Platforms> _platformsToBuild;
        private List<TextPatternMap> _productFolderNamePatterns;
        private IEnumerable<IEnumerable<string>> _buildSequences;

        string IBuildManagerSettings.S3Bucket
        {
            get { return S3Bucket ?? string.Empty; }
        }

        bool IBuildManagerSettings.RunTests
        {
            get { return RunTests ?? false; }
        }

        IEnumerable<string> IBuildManagerSettings.BranchesToSign
        {
            get
            {
                // The null-coalescing assignment stores the empty list so callers and later merges
                // share the same instance.
                return BranchesToSign = BranchesToSign ?? new List<string>();
            }
        }

        IEnumerable<Platforms> IBuildManagerSettings.PlatformsToBuild
        {
            get
            {
                // Parsed once and cached. Later changes to PlatformsToBuild are not reflected. A
                // null list means all platforms.
                return _platformsToBuild = _platformsToBuild ?? MakePlatformsToBuild();
            }
        }

        IEnumerable<string> IBuildManagerSettings.ProjectsToBuild
        {
            get
            {
                return ProjectsToBuild = ProjectsToBuild ?? new List<string>();
            }
        }

        IEnumerable<TextPatternMap> IBuildManagerSettings.ProductFolderNamePatterns
        {
            get
            {
                // Cached on first read. It must be read only after merging is complete.
                return _productFolderNamePatterns = _productFolderNamePatterns ?? TextPatternUtil.MakePatternMaps(ProductFolderNamePatterns);
            }
        }

        IEnumerable<IEnumerable<string>> IBuildManagerSettings.BuildSequences
        {
            get
            {
                return _buildSequences = _buildSequences ?? MakeBuildSequences();
            }
        }

        IProjectBuildSettings IBuildManagerSettings.FindProjectBuildSettings(string buildId)
        {
            return FindProjectBuildSettings(buildId);
        }

        IProjectBuildSettings IBuildManagerSettings.GetProjectBuildSettings(string buildId)
        {
            return GetProjectBuildSettings(buildId);
        }

        IEnumerable<IProjectBuildSettings> IBuildManagerSettings.GetAllProjectBuildSettings()
        {
            return GetAllProjectBuildSettings();
        }

        IEnumerable<IBuildCommandLineArg> IBuildManagerSettings.GetBuildArgsFromAlias(string aliasName)
        {
            return GetBuildArgsFromAlias(aliasName);
        }

        // IMPLEMETNATION ------------------------------

        private IProjectBuildSettings FindProjectBuildSettings(string buildId)
        {
            // When FlashProject has settings for the id, it takes precedence over Projects, and
            // the lookup is made with null.
            if (FlashProject.HasProjectBuildSettings(buildId))
                return FlashProject.GetProjectBuildSettings(null);

            if (Projects != null && Projects.ContainsKey(buildId))
                return Projects[buildId];

            return null;
        }

        private IProjectBuildSettings GetProjectBuildSettings(string buildId)
        {
            var result = FindProjectBuildSettings(buildId);
            if (result != null)
                return result;

            throw new ProjenyException("'BuildSettings' not found for BuildId '" + buildId + "'.");
        }

        private IEnumerable<IProjectBuildSettings> GetAllProjectBuildSettings()
        {
            // The FlashProject entry, if any, comes first, then the YAML projects in dictionary
            // order.
            if (FlashProject.HasProjectBuildSettings(null))
                yield return FlashProject.GetProjectBuildSettings(null);

            if (Projects != null)
            {
                foreach (var proj in Projects.Values)
                    yield return proj;
            }
        }

        private IEnumerable<IBuildCommandLineArg> GetBuildArgsFromAlias(string aliasName)
        {
            // An unknown or null-dictionary alias gives an empty sequence, not an error.
            if (BuildArgAliases != null && BuildArgAliases.ContainsKey(aliasName))
                return BuildArgAliases[aliasName];

            return Enumerable.Empty<IBuildCommandLineArg>();
        }

        private List<Platforms> MakePlatformsToBuild()
        {
            if (PlatformsToBuild != null)
                return PlatformsUtil.ParseEnums(PlatformsToBuild).ToList();

            return PlatformsUtil.GetAllPlatforms().ToList();
        }

        private IEnumerable<IEnumerable<string>> MakeBuildSequences()
        {
            if (BuildSequences != null)
                return BuildSequences.Cast<IEnumerable<string>>();

            return Enumerable.Empty<IEnumerable<string>>();
        }
    }
}
