using ProjenyLib.Util;

namespace ProjenyLib.ProjenyConfig
{
    /// <summary>
    /// The nullable IsFinal lets a missing YAML value stay null rather than false, so merging does
    /// not override earlier layers.
    /// </summary>
    [YamlMergeUtil.MergeProperties]
    public class BuildArgConditions_Yaml : IBuildArgConditions
    {
        public bool? IsFinal { get; set; }

        public string BranchName { get; set; }

        // INTERFACE ---------------------------------

        bool? IBuildArgConditions.IsFinal
        {
            get { return IsFinal; }
        }

        string IBuildArgConditions.BranchName
        {
            get { return BranchName; }
        }
    }
}
