using ProjenyLib.Util;
using System.Collections.Generic;

namespace ProjenyLib.ProjenyConfig
{
    /// <summary>
    /// Unlike the other settings classes, this type has no MergePropertiesAttribute, so passing it
    /// to MergeProperties throws.
    /// </summary>
    public class LogSettings_Yaml : ILogSettings
    {
        public bool? ClearExternalLogs { get; set; }

        public List<string> DebugPatterns { get; set; }

        public List<string> InfoPatterns { get; set; }

        public List<string> GoodPatterns { get; set; }

        public List<string> WarningPatterns { get; set; }

        public List<string> WarningPatternsIgnore { get; set; }

        public List<string> ErrorPatterns { get; set; }

        public Dictionary<string, string> DebugPatternMaps { get; set; }

        public Dictionary<string, string> InfoPatternMaps { get; set; }

        public Dictionary<string, string> GoodPatternMaps { get; set; }

        public Dictionary<string, string> WarningPatternMaps { get; set; }

        public Dictionary<string, string> ErrorPatternMaps { get; set; }

        // INTERFACE ----------------------------------

        private List<System.Text.RegularExpressions.Regex> _debugPatterns;
        private List<System.Text.RegularExpressions.Regex> _infoPatterns;
        private List<System.Text.RegularExpressions.Regex> _goodPatterns;
        private List<System.Text.RegularExpressions.Regex> _warningPatterns;
        private List<System.Text.RegularExpressions.Regex> _warningPatternsIgnore;
        private List<System.Text.RegularExpressions.Regex> _errorPatterns;

        private List<TextPatternMap> _debugPatternMaps;
        private List<TextPatternMap> _infoPatternMaps;
        private List<TextPatternMap> _goodPatternMaps;
        private List<TextPatternMap> _warningPatternMaps;
        private List<TextPatternMap> _errorPatternMaps;

        bool ILogSettings.ClearExternalLogs
        {
            get { return ClearExternalLogs ?? false; }
        }

        IEnumerable<System.Text.RegularExpressions.Regex> ILogSettings.DebugPatterns
        {
            get
            {
                // Each regex list is compiled once on first read and reused after that. Edits made
                // to the source lists later are ignored.
                return _debugPatterns = _debugPatterns ?? MakePatterns(DebugPatterns);
            }
        }

        IEnumerable<System.Text.RegularExpressions.Regex> ILogSettings.InfoPatterns
        {
            get
            {
                return _infoPatterns = _infoPatterns ?? MakePatterns(InfoPatterns);
            }
        }

        IEnumerable<System.Text.RegularExpressions.Regex> ILogSettings.GoodPatterns
        {
            get
            {
                return _goodPatterns = _goodPatterns ?? MakePatterns(GoodPatterns);
            }
        }

        IEnumerable<System.Text.RegularExpressions.Regex> ILogSettings.WarningPatterns
        {
            get
            {
                return _warningPatterns = _warningPatterns ?? MakePatterns(WarningPatterns);
            }
        }

        IEnumerable<System.Text.RegularExpressions.Regex> ILogSettings.WarningPatternsIgnore
        {
            get
            {
                return _warningPatternsIgnore = _warningPatternsIgnore ?? MakePatterns(WarningPatternsIgnore);
            }
        }

        IEnumerable<System.Text.RegularExpressions.Regex> ILogSettings.ErrorPatterns
        {
            get
            {
                return _errorPatterns = _errorPatterns ?? MakePatterns(ErrorPatterns);
            }
        }

        /// <summary>
        /// Pattern maps follow the same cache-on-first-read rule as the regex lists.
        /// </summary>
        IEnumerable<TextPatternMap> ILogSettings.DebugPatternMaps
        {
            get
            {
                return _debugPatternMaps = _debugPatternMaps ?? MakePatternMaps(DebugPatternMaps);
            }
        }

        IEnumerable<TextPatternMap> ILogSettings.InfoPatternMaps
        {
            get
            {
                return _infoPatternMaps = _infoPatternMaps ?? MakePatternMaps(InfoPatternMaps);
            }
        }

        IEnumerable<TextPatternMap> ILogSettings.GoodPatternMaps
        {
            get
            {
                return _goodPatternMaps = _goodPatternMaps ?? MakePatternMaps(GoodPatternMaps);
            }
        }

        IEnumerable<TextPatternMap> ILogSettings.WarningPatternMaps
        {
            get
            {
                return _warningPatternMaps = _warningPatternMaps ?? MakePatternMaps(WarningPatternMaps);
            }
        }

        IEnumerable<TextPatternMap> ILogSettings.ErrorPatternMaps
        {
            get
            {
                return _errorPatternMaps = _errorPatternMaps ?? MakePatternMaps(ErrorPatternMaps);
            }
        }

        /// <summary>
        /// Turn a List of Strings into a List of Regular Expressions.
        /// </summary>
        private List<System.Text.RegularExpressions.Regex> MakePatterns(List<string> patterns)
        {
            return TextPatternUtil.MakePatterns(patterns);
        }

        private List<TextPatternMap> MakePatternMaps(Dictionary<string, string> patternMaps)
        {
            return TextPatternUtil.MakePatternMaps(patternMaps);
        }
    }
}
