using ProjenyLib.Util;

namespace ProjenyLib.ProjenyConfig
{
    [YamlMergeUtil.MergeProperties]
    public class BuildCommandLineArg_Yaml : IBuildCommandLineArg
    {
        public string CommandLine { get; set; }

        public BuildArgConditions_Yaml Conditions { get; set; }

        // INTERFACE ---------------------------------

        string IBuildCommandLineArg.CommandLine
        {
            get
            {
                // Writes an empty string back into the property so later reads see a non-null
                // value.
                return CommandLine = CommandLine ?? string.Empty;
            }
        }

        IBuildArgConditions IBuildCommandLineArg.Conditions
        {
            get
            {
                return Conditions;
            }
        }
    }
}
