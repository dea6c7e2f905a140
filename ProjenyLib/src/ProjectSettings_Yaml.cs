/*
 * Stores one project's yaml settings and presents them through IProjectSettings with defaults
 * applied. The public properties hold the raw, nullable values that deserialization and
 * YamlMergeUtil work with. The explicit interface members fill in empty values, combine lists, and
 * cache some results in private fields. Because of that caching, changing the raw lists after the
 * first interface read does not change Packages, AssetsFolder, PluginsFolder or CsBuildEngine.
 */
using System.Collections.Generic;
using System.Linq;
using ProjenyLib.Util;
using YamlDotNet.Serialization;

namespace ProjenyLib
{
    [YamlMergeUtil.MergeProperties]
    public class ProjectSettings_Yaml : IProjectSettings
    {
        /// <summary>
        /// Lazily computed caches behind the interface's combined lists.
        /// </summary>
        List<string> _packages;
        List<string> _assetsFolder;
        List<string> _pluginsFolder;
        /// <summary>
        /// Caches the parsed engine, but a null result is not remembered, so an empty CsBuildEngine
        /// is checked again on every read.
        /// </summary>
        BuildEngines? _csBuildEngine;

        [YamlIgnore]
        public string ProjectName { get; set; }
        public List<string> Packages { get; set; }
        public List<string> AssetsFolder { get; set; }
        public List<string> PluginsFolder { get; set; }
        public List<string> PackageFolders { get; set; }
        public List<string> SolutionProjects { get; set; }
        public Dictionary<string, string> SolutionFolders { get; set; }
        public bool? CreateCustomVsSolution { get; set; }
        public string CsSolutionTemplatePath { get; set; }
        public string CsProjectTemplatePath { get; set; }
        public string CsProjectTemplateOutputPath { get; set; }
        public string CsBuildEngine { get; set; }
        public bool? CsExcludeUnityEditorFolders { get; set; }
        public List<BuildEvent> PostBuildEvents { get; set; }
        public Dictionary<string, string> PathVars { get; set; }

        #region IProjectSettings

        string IProjectSettings.ProjectName => ReturnOrThrowIfEmpty(ProjectName, nameof(ProjectName));

        /// <summary>
        /// The union of all three lists: Packages [A], AssetsFolder [B], PluginsFolder [A, C] gives
        /// [A, B, C].
        /// </summary>
        IEnumerable<string> IProjectSettings.Packages => _packages ?? (_packages = MakeDistinct(Packages, AssetsFolder, PluginsFolder));

        IEnumerable<string> IProjectSettings.AssetsFolder => _assetsFolder ?? (_assetsFolder = MakeDistinct(Packages, AssetsFolder));

        IEnumerable<string> IProjectSettings.PluginsFolder => _pluginsFolder ?? (_pluginsFolder = MakeDistinct(PluginsFolder));

        /// <summary>
        /// Writes the default back into the public property, so a later merge or serialization sees
        /// "/.*" rather than null.
        /// </summary>
        IEnumerable<string> IProjectSettings.SolutionProjects => SolutionProjects ?? (SolutionProjects = MakeList(ProjenyConstants.Defaults.SolutionProjects));

        Dictionary<string, string> IProjectSettings.SolutionFolders => SolutionFolders ?? (SolutionFolders = new Dictionary<string, string>());

        IEnumerable<string> IProjectSettings.PackageFolders => PackageFolders ?? Enumerable.Empty<string>();

        bool IProjectSettings.CreateCustomVsSolution => InferCreateCustomVsSolution();

        string IProjectSettings.CsSolutionTemplatePath => CsSolutionTemplatePath ?? string.Empty;

        string IProjectSettings.CsProjectTemplatePath => CsProjectTemplatePath ?? string.Empty;

        string IProjectSettings.CsProjectTemplateOutputPath => CsProjectTemplateOutputPath ?? string.Empty;

        BuildEngines? IProjectSettings.CsBuildEngine => _csBuildEngine ?? (_csBuildEngine = MakeBuildEngine());

        bool IProjectSettings.CsExcludeUnityEditorFolders => CsExcludeUnityEditorFolders ?? false;

        IEnumerable<BuildEvent> IProjectSettings.PostBuildEvents => PostBuildEvents ?? Enumerable.Empty<BuildEvent>();

        Dictionary<string, string> IProjectSettings.PathVars => PathVars ?? (PathVars = new Dictionary<string, string>());

        #endregion

        string ReturnOrThrowIfEmpty(string source, string sourceName)
        {
            // Throws when nothing has set ProjectName, for example when the object was loaded
            // without going through ProjectSettingsLoader.
            if (string.IsNullOrEmpty(source))
                throw new ProjenyException($"{GetType().Name}: '{sourceName}' not set.");

            return source;
        }

        BuildEngines? MakeBuildEngine()
        {
            // Hands a non-empty name to EnumUtil.Parse with the flag true; an empty or null name
            // means no engine is chosen.
            return !string.IsNullOrEmpty(CsBuildEngine)
                ? EnumUtil.Parse<BuildEngines>(CsBuildEngine, true)
                : (BuildEngines?)null;
        }

        static List<string> MakeDistinct(params List<string>[] sources)
        {
            // Skips null lists and empty entries and keeps the first occurrence of each value: [A,
            // B] and [B, ""] give [A, B].
            return sources == null ? new List<string>() : sources
                   .Where(x => x != null)
                   .SelectMany(x => x)
                   .Where(x => !string.IsNullOrEmpty(x))
                   .Distinct()
                   .ToList();
        }

        static List<string> MakeList(params string[] sources)
        {
            return sources.ToList();
        }

        /// Should we create our own custom .csproj files and .sln file?
        /// Defaults to off if no CS template paths were set.
        /// Lets you control it explicitly though.
        bool InferCreateCustomVsSolution()
        {
            // An explicit yaml value always takes priority over the inferred one.
            if (CreateCustomVsSolution != null)
                return (bool)CreateCustomVsSolution;

            // CsProjectTemplateOutputPath plays no part here; only the two template paths do.
            return !string.IsNullOrEmpty(CsProjectTemplatePath) || !string.IsNullOrEmpty(CsSolutionTemplatePath);
        }

        public override string ToString()
        {
            return $"{base.ToString()}: '{ProjectName ?? string.Empty}'";
        }
    }
}
