using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ModestTree.Util
{
    /// <summary>
    /// Language names here are culture codes, as the portal and the file manifests give them
    /// (e.g. "en" or "fr-CA").
    /// </summary>
    public static class LanguageHelper
    {
        /// <summary>
        /// One culture per name, in the order given; a name that is no culture is skipped.
        /// </summary>
        public static List<CultureInfo> GetLanguageInfoFromNames(IEnumerable<string> languageNames)
        {
            var result = new List<CultureInfo>();

            foreach (var name in languageNames ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                try
                {
                    result.Add(CultureInfo.GetCultureInfo(name));
                }
                catch (CultureNotFoundException)
                {
                }
            }

            return result;
        }

        /// <summary>
        /// The preferred language when the list holds it, else the list's first language; null for
        /// a null or empty list.
        /// </summary>
        public static string TryGetPreferredLanguageOrFallback(List<string> languageNames, string preferredLanguage)
        {
            if (languageNames == null || languageNames.Count == 0)
            {
                return null;
            }

            return languageNames.Contains(preferredLanguage) ? preferredLanguage : languageNames[0];
        }
    }
}
