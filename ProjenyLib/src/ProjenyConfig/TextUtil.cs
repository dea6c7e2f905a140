/*
 * Compiles regular expressions from config strings and applies them to text. A TextPatternMap
 * pairs one compiled regex with its replacement string. Applying a sequence of maps rewrites the
 * text with the first map whose regex matches and stops there. The Make helpers build these lists
 * from config values and treat a null input as an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ProjenyLib.ProjenyConfig
{
    public struct TextPatternMap
    {
        public readonly Regex Regex;
        public readonly string Replacement;

        public TextPatternMap(string pattern, string replacement)
        {
            // Regex's constructor throws ArgumentException here if the pattern is invalid.
            this.Regex = new Regex(pattern, RegexOptions.Compiled);
            this.Replacement = replacement;
        }
    }


    static class TextPatternUtil
    {
        public static bool IsMatch(this IEnumerable<Regex> patterns, string text)
        {
            return patterns.Any(x => x.IsMatch(text));
        }

        public static string Replace(this TextPatternMap pattern, string text)
        {
            string result = text;
            pattern.TryReplace(ref result);
            return result;
        }

        public static string Replace(this IEnumerable<TextPatternMap> patterns, string text)
        {
            var result = text;
            patterns.TryReplace(ref result);
            return result;
        }

        /// <summary>
        /// Returns whether the regex matched; only on a match is text replaced by the rewritten
        /// string.
        /// </summary>
        public static bool TryReplace(this TextPatternMap pattern, ref string text)
        {
            Regex r = pattern.Regex;
            string replacement = pattern.Replacement;
            Match m = r.Match(text);
            if (m.Success)
            {
                // Regex.Replace rewrites every match in the text, not only the first one.
                text = r.Replace(text, replacement);
                return true;
            }

            return false;
        }

        public static bool TryReplace(this IEnumerable<TextPatternMap> patterns, ref string text)
        {
            // Order matters: only the first map that matches is applied, and later maps never see
            // the rewritten text.
            foreach (var p in patterns)
            {
                if (TryReplace(p, ref text))
                    return true;
            }

            return false;
        }

        public static List<Regex> MakePatterns(List<string> patterns)
        {
            var result = patterns?.Select(x => new Regex(x, RegexOptions.Compiled)).ToList();
            return result ?? new List<Regex>();
        }

        public static List<TextPatternMap> MakePatternMaps(Dictionary<string, string> patternMaps)
        {
            // The maps are tried in the dictionary's enumeration order, and that order decides
            // which map wins when several match.
            var result = patternMaps?.Select(x => MakePatternMap(x)).ToList();
            return result ?? new List<TextPatternMap>();
        }

        private static TextPatternMap MakePatternMap(KeyValuePair<string, string> source)
        {
            return new TextPatternMap(source.Key, source.Value);
        }
    }
}
