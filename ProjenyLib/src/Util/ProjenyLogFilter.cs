/*
 * Gives each log line a LogTypes level from regex settings, possibly rewriting its text, and hands
 * both back through the Logger filter event args. Checks run in a fixed order: error, then the
 * warning ignore list, then warning, good, info and debug, and the first hit wins. A line that
 * matches nothing becomes Noise. For each level, the replacement maps are tried before the plain
 * patterns, and a map that matches can change the message.
 */
#nullable enable

using ProjenyLib.ProjenyConfig;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using YamlDotNet.Serialization;

namespace ProjenyLib.Util
{
    public class ProjenyLogFilter : ILogFilter
    {
        readonly ILogSettings _logSettings;

        public ProjenyLogFilter(ILogSettings logSettings)
        {
            _logSettings = logSettings;
        }

        public void Log_OnFilterLine(object? sender, Logger.FilterLineEventArgs args)
        {
            var message = args.Message;
            var logType = ClassifyMessage(ref message);
            args.TrySetLogType(logType);
            args.TrySetMessage(message);
        }

        public LogTypes ClassifyMessage(ref string message)
        {
            // Without settings, every line is Info and its text is unchanged.
            if (_logSettings == null)
            {
                return LogTypes.Info;
            }

            // Errors are checked before the ignore list, so ignore patterns cannot hide an error
            // line.
            if (TryMatchPattern(ref message, _logSettings.ErrorPatternMaps, _logSettings.ErrorPatterns))
            {
                return LogTypes.Error;
            }

            // A line that matches an ignore pattern becomes Noise even if it would also match a
            // warning pattern.
            if (CanIgnore(message, _logSettings.WarningPatternsIgnore))
            {
                return LogTypes.Noise;
            }

            if (TryMatchPattern(ref message, _logSettings.WarningPatternMaps, _logSettings.WarningPatterns))
            {
                return LogTypes.Warn;
            }

            if (TryMatchPattern(ref message, _logSettings.GoodPatternMaps, _logSettings.GoodPatterns))
            {
                return LogTypes.Good;
            }

            if (TryMatchPattern(ref message, _logSettings.InfoPatternMaps, _logSettings.InfoPatterns))
            {
                return LogTypes.Info;
            }

            if (TryMatchPattern(ref message, _logSettings.DebugPatternMaps, _logSettings.DebugPatterns))
            {
                return LogTypes.Debug;
            }

            return LogTypes.Noise;
        }

        private bool CanIgnore(string message, IEnumerable<Regex> ignorePatterns)
        {
            // An empty ignore list matches nothing.
            return ignorePatterns.Any(x => x.IsMatch(message));
        }

        private bool TryMatchPattern(ref string message, IEnumerable<TextPatternMap> patternMaps, IEnumerable<Regex> patterns)
        {
            // A matching map rewrites the message through ref and wins without checking the plain
            // patterns.
            if (TextPatternUtil.TryReplace(patternMaps, ref message))
            {
                return true;
            }

            if (TextPatternUtil.IsMatch(patterns, message))
            {
                return true;
            }

            return false;
        }
    }
}
