/*
 * Holds parsed localization data: a list of id/value entries for each culture, plus a
 * culture-independent list that is used for global entries.
 */
using System.Collections.Generic;

namespace ModestTree.Util
{
    public class LocalizationTable
    {
        public List<CultureInfo> Cultures;
        public List<Entry> GlobalEntries;

        public class CultureInfo
        {
            public string Name;
            public List<Entry> Entries = new List<Entry>();
        }

        public class Entry
        {
            public string Id;
            public string Value;
        }
    }
}
