/*
 * Turns marked-up strings into text for the current culture in three passes. First, $|id,args|
 * tokens are looked up in the current culture's entries and optionally formatted. Next, %|id|
 * tokens are looked up in the global entries. Finally, @|name| tokens are replaced with built-in
 * or caller-set variables, and literal \n sequences become newlines. The culture is chosen at
 * construction and can be switched later, which raises ChangedCulture. Lookups fall back to the
 * token's own id or name when nothing usable matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ModestTree;
using Zenject;

namespace ModestTree.Util
{
    [System.Diagnostics.DebuggerStepThrough]
    public class StandardLocalizer : ILocalizer
    {
        /// <summary>
        /// Starts with an empty delegate, so it can be raised without a null check.
        /// </summary>
        public event Action ChangedCulture = delegate {};

        readonly Settings _settings;
        readonly LocalizationTable _table;
        /// <summary>
        /// Holds caller-set values for @|name| tokens; these are consulted only after the built-in
        /// CULTURE and DATE names.
        /// </summary>
        readonly Dictionary<string, string> _variableTable = new Dictionary<string, string>();

        LocalizationTable.CultureInfo _currentCultureInfo;

        [Inject]
        public StandardLocalizer(
            [InjectOptional]
            string defaultCultureName,
            Settings settings,
            LocalizationTable table)
        {
            // If no name is injected, it falls back to en-CA, which must then appear in the
            // table's header row.
            defaultCultureName = defaultCultureName ?? "en-CA";

            _settings = settings;
            _table = table;

            // Culture names are matched exactly and case-sensitively against the names from the
            // table's header row.
            _currentCultureInfo =
                _table.Cultures.Where(x => x.Name == defaultCultureName).OnlyOrDefault();

            Assert.IsNotNull(_currentCultureInfo,
                "Could not find localization culture with name '{0}'", defaultCultureName);

            // Ensure all tables are valid
            foreach (var targetCulture in _table.Cultures.Select(x => x.Name))
            {
                // Every header culture name must be one that .NET knows, compared ignoring case,
                // so an unknown name fails at construction instead of later in LookupVariable.
                Assert.That(DoesCultureExist(targetCulture),
                    "Invalid culture given with name '{0}'", targetCulture);
            }
        }

        public void ChangeCulture(string cultureName)
        {
            // Asking for the culture that is already current does nothing and raises no event.
            if (cultureName != currentCulture())
            {
                _currentCultureInfo = _table.Cultures.Where(x => x.Name == cultureName).OnlyOrDefault();

                Assert.IsNotNull(_currentCultureInfo,
                    "Could not find localization culture with name '{0}'", cultureName);

                // Subscribers run after the switch, so any Localize call they make already uses
                // the new culture.
                ChangedCulture();
            }
        }

        static bool DoesCultureExist(string cultureName)
        {
            // Scans the full list of .NET cultures on every call.
            return System.Globalization.CultureInfo.GetCultures(
                System.Globalization.CultureTypes.AllCultures).Any(
                    culture => String.Equals(culture.Name, cultureName,
                        StringComparison.CurrentCultureIgnoreCase));
        }

        public void SetVariable(string name, string value)
        {
            _variableTable[name] = value;
        }

        public void UnsetVariable(string name)
        {
            _variableTable.Remove(name);
        }

        public string LookupVariable(string variableName)
        {
            // A new .NET culture is built from the current name on each call; the constructor
            // check is what makes that name valid.
            var cultureInfo = new System.Globalization.CultureInfo(_currentCultureInfo.Name);

            if (variableName == "CULTURE")
            {
                return cultureInfo.NativeName;
            }
            else if (variableName == "DATE")
            {
                // Formats the current local time with the culture's date/time format info, so the
                // result differs between cultures.
                return DateTime.Now.ToString(cultureInfo.DateTimeFormat);
            }
            else if (_variableTable.ContainsKey(variableName))
            {
                return _variableTable[variableName];
            }

            // Don't normally do this but since this happens in so many places
            // it makes sense here
            return variableName;
        }

        public string Localize(string inputString)
        {
            // Null or empty input is returned unchanged, with no logging.
            if (inputString == null || inputString == "")
            {
                return inputString;
            }

            bool anythingFound = false;

            // Find anything in $| | and replace it with appropriate localization code
            const string expression = @"\$\|([^|]+)\|";
            // The group captures everything between $| and the next pipe, so ids and arguments
            // cannot contain '|'. For example, $|Greeting,Bob| with the entry "Hello {0}" becomes
            // "Hello Bob".
            var regex = new Regex(expression);

            foreach (Match m in regex.Matches(inputString))
            {
                var parts = m.Groups[1].Value.Split(',');

                var entryId = parts[0];
                string localizedString;

                if (parts.Count() > 1)
                {
                    // Arguments are passed as strings exactly as written, with no trimming, so
                    // $|Id, Bob| passes " Bob".
                    var formatArgs = parts.Skip(1).ToArray();
                    localizedString = String.Format(
                        LookupEntry(entryId, _currentCultureInfo.Entries), formatArgs);
                }
                else
                {
                    localizedString = LookupEntry(entryId, _currentCultureInfo.Entries);
                }

                // String.Replace swaps every copy of the token at once. Repeated identical tokens
                // are therefore all handled by the first match, and later matches find nothing
                // left to replace.
                inputString = inputString.Replace(m.Value, localizedString);
                anythingFound = true;
            }

            // Logs only when the input has no $ token at all; strings that use only % or @ tokens
            // are still reported.
            if (!anythingFound && _settings.LogUnlocalizedStrings)
            {
                Log.Info("LocalizationInstance.ApplyLocalization - could not find any text to localize (source: \"{0}\")", inputString);
            }

            // Runs on the already-substituted text, so a culture value can itself contain %|..| or
            // @|..| tokens and have them resolved.
            inputString = ApplyGlobalEntries(inputString);

            return inputString;
        }

        string ApplyGlobalEntries(string inputString)
        {
            // This is much more efficient than doing regex for each possible variable
            // Even if there are a lot of variables
            const string expression = @"\%\|([^|]+)\|";
            var regex = new Regex(expression);

            foreach (Match match in regex.Matches(inputString))
            {
                var entryId = match.Groups[1].Value;
                // Global entries are shared by all cultures, and they do not take format
                // arguments.
                var localizedString = LookupEntry(entryId, _table.GlobalEntries);
                inputString = inputString.Replace(match.Value, localizedString);
            }

            inputString = ApplyVariables(inputString);

            return inputString;
        }

        string LookupEntry(string entryId)
        {
            return LookupEntry(entryId, _currentCultureInfo.Entries);
        }

        string LookupGlobalEntry(string entryId)
        {
            return LookupEntry(entryId, _table.GlobalEntries);
        }

        /// <summary>
        /// Returns the value of the first entry whose id matches, ignoring case. If that value is
        /// empty, or nothing matches, the id itself is returned, so a missing "Title" yields
        /// "Title". Matching stops at the first matching id, so later duplicates are never
        /// consulted.
        /// </summary>
        string LookupEntry(string entryId, List<LocalizationTable.Entry> entries)
        {
            foreach (var entry in entries)
            {
                if (entry.Id.CaseInsensitiveEquals(entryId))
                {
                    if (entry.Value != "")
                    {
                        return entry.Value;
                    }

                    break;
                }
            }
            return entryId;
        }

        string ApplyVariables(string inputString)
        {
            const string expression = @"\@\|([^|]+)\|";
            var regex = new Regex(expression);

            foreach (Match match in regex.Matches(inputString))
            {
                var varName = match.Groups[1].Value;
                // Unknown names come back unchanged, so @|Score| with nothing set leaves "Score"
                // in the text.
                var varValue = LookupVariable(varName);
                inputString = inputString.Replace(match.Value, varValue);
            }

            // Need to use Regex.Replace here because inputString.Replace would literally add \\n instead of \n
            inputString = Regex.Replace(inputString, @"\\n", Environment.NewLine);
            return inputString;
        }

        public string currentCulture()
        {
            // Throws if the current culture is null.
            return _currentCultureInfo.Name;
        }

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Controls the Info log emitted when Localize finds no $ token.
            /// </summary>
            public bool LogUnlocalizedStrings = true;
        }
    }
}
