using ProjenyLib.Util;
using System.Collections.Generic;
using System.Linq;

namespace ProjenyLib.ProjenyConfig
{
    [YamlMergeUtil.MergeProperties]
    public class CompilationSettings_Yaml : ICompilationSettings
    {
        public string BuildEngine { get; set; }

        public List<string> WarnAsError { get; set; }

        public List<string> NoWarn { get; set; }

        // INTERFACE -------------------

        private BuildEngines? _buildEngine;

        BuildEngines? ICompilationSettings.BuildEngine
        {
            get
            {
                // Caching a null leaves the field null, so an empty engine is re-evaluated on
                // every read, which is cheap.
                return _buildEngine = _buildEngine ?? MakeBuildEngine();
            }
        }

        IEnumerable<string> ICompilationSettings.WarnAsError
        {
            get { return WarnAsError ?? Enumerable.Empty<string>(); }
        }

        IEnumerable<string> ICompilationSettings.NoWarn
        {
            get { return NoWarn ?? Enumerable.Empty<string>(); }
        }

        private BuildEngines? MakeBuildEngine()
        {
            if (string.IsNullOrEmpty(BuildEngine))
                return null;

            // Case is ignored when parsing. An unknown engine name is passed to EnumUtil, which
            // decides whether it throws.
            return EnumUtil.Parse<BuildEngines>(BuildEngine, true);
        }
    }
}
