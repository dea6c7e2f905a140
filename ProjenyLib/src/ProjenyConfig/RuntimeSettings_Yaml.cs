namespace ProjenyLib.ProjenyConfig
{
    // RuntimeSettings are values that must be determined at runtime
    // Users should not be able to enter these values.
    [Util.YamlMergeUtil.MergeProperties]
    public class RuntimeSettings_Yaml : IRuntimeSettings
    {
        // Not used when reading config.
        public bool DryRunBuilds { get; set; }
        /// <summary>
        /// These values are set by the tool while running, not read from the config file.
        /// </summary>
        public bool SkipBuildPlayerApis { get; set; }
        public bool SkipBuildPlayerApiDocs { get; set; }
        public bool SkipSignTool { get; set; }
        public bool IgnoreErrorsFromUpdatePlayerApis { get; set; }
        public string OverrideVersion { get; set; }
    }
}
