/*
 * Keeps translated values per culture (culture name to key to value) plus one key set that lists
 * every key in use, and answers lookups against the active culture or a named one. Edits such as
 * add, update, rename and duplicate write into these tables and then publish the affected key on
 * one of the Rx subjects, so listeners refresh after the change is made. SetData loads persisted
 * state and GetData writes it back out, passing the active culture as the previous selection so
 * the next load restores it. CSV exchange goes through CsvLocalizationFileFormat, with ParseCsv
 * validating the shape and Import merging values for known keys. Most lookups create an empty
 * table for a culture that is missing instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ModestTree;
using UniRx;
using UnityEngine;
using System.Linq;
using ModestTree.Util;
using Object = UnityEngine.Object;

namespace ModestTree
{
    public class LocalizationManager
    {
        public static readonly string DefaultNoCultureName = "default";
        /// <summary>
        /// Union of keys across all cultures; a key can be listed here while some cultures have no
        /// entry for it.
        /// </summary>
        private readonly HashSet<string> _keySets = new HashSet<string>();
        private readonly Subject _fallbackChangedStream = new Subject();
        private readonly Subject<string> _addValueStream = new Subject<string>();
        private readonly Subject<string> _updateValueStream = new Subject<string>();
        private readonly Subject<LocalizationUpdateKeyInfo> _renameKeyStream = new Subject<LocalizationUpdateKeyInfo>();
        /// <summary>
        /// Values are stored as object, so a culture can hold non-string values; ExportCsv leaves
        /// out keys whose value is not a string.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> _languageTranslations = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Display name per culture code, kept apart from the translation tables.
        /// </summary>
        private Dictionary<string, string> _languagePreferredNames = new Dictionary<string, string>();
        private static readonly long DefaultKeyCounter = 1;

        // When adding keys, we use incremental indexes
        private long _currentKeyCounter = DefaultKeyCounter;
       
        private string _previousSelectedLanguage;
        private string _fallbackLanguage;
        private string _activeCultureName;
        private string _defaultCultureName;

        public IObservableRx<string> AddValueStream { get { return _addValueStream; } }
        public IObservableRx<string> UpdateValueStream { get { return _updateValueStream; } }
        public IObservableRx<LocalizationUpdateKeyInfo> RenameKeyStream { get { return _renameKeyStream; } }
        public IObservableRx<Unit> FallbackChangedStream { get { return _fallbackChangedStream; } }

        public string PreviousSelectedLanguage { get { return _previousSelectedLanguage; } }
        public ICollection<string> LoadedLanguages { get { return _languageTranslations.Keys; } }
        public IReadOnlyDictionary<string, Dictionary<string, object>> LanguageTranslations { get { return _languageTranslations; } }
        public IReadOnlyCollection<string> KeySets { get { return _keySets; } }

        public string ActiveCultureName
        {
            get { return _activeCultureName; }
            set { _activeCultureName = value; }
        }

        /// <summary>
        /// Only code in this assembly can read it; SetData uses it to seed an empty state, and
        /// DuplicateKey writes into it.
        /// </summary>
        public string DefaultCultureName
        {
            internal get { return _defaultCultureName; }
            set { _defaultCultureName = value; }
        }

        public string FallbackLanguage
        {
            get { return _fallbackLanguage; }
            set { _fallbackLanguage = value; }
        }

        public bool IsEmpty
        {
            // Languages that are loaded but have no keys and no preferred names still count as
            // empty.
            get { return _keySets.Count == 0 && _languagePreferredNames.Count == 0; }
        }

        /// <summary>
        /// Clears keys, tables and preferred names but keeps the active, fallback and default
        /// culture names.
        /// </summary>
        public void Cleanup()
        {
            _keySets.Clear();
            _languageTranslations.Clear();
            _languagePreferredNames.Clear();
            _currentKeyCounter = DefaultKeyCounter;
        }

        /// <summary>
        /// Each inner table is copied, so later edits here do not touch the caller's dictionaries;
        /// preferred names and the key counter are left unchanged.
        /// </summary>
        public void UpdateTranslations(Dictionary<string, Dictionary<string, object>> newTranslations)
        {
            _languageTranslations.Clear();

            foreach (var keyValue in newTranslations)
            {
                _languageTranslations.Add(keyValue.Key, new Dictionary<string, object>(keyValue.Value));
            }

            // The key set is rebuilt as the union of keys from every culture in the new data.
            var keys = newTranslations.Values.SelectMany(x => x.Keys);
            _keySets.Clear();
            _keySets.AddRange(keys);
        }

        /// <summary>
        /// Replaces all state; unlike UpdateTranslations it keeps the caller's translation and
        /// preferred-name dictionaries by reference.
        /// </summary>
        public void SetData(
            string fallbackLanguage, string previousSelectedLanguage,
            Dictionary<string, Dictionary<string, object>> translations, Dictionary<string, string> languagePreferredNames)
        {
            Cleanup();

            // With no data, every culture name points at the default culture, which gets an empty
            // table.
            if (translations == null)
            {
                _activeCultureName = _defaultCultureName;
                _fallbackLanguage = _defaultCultureName;
                _previousSelectedLanguage = _defaultCultureName;
                _languageTranslations = new Dictionary<string, Dictionary<string, object>>()
                {
                    { _defaultCultureName, new Dictionary<string, object>() }
                };
                return;
            }

            _fallbackLanguage = fallbackLanguage;
            _previousSelectedLanguage = previousSelectedLanguage;
            _languageTranslations = translations;

            // Picks the active culture in order: previous selection, then fallback, then the first
            // loaded culture.
            if (!string.IsNullOrEmpty(_previousSelectedLanguage))
            {
                _activeCultureName = _previousSelectedLanguage;
            }
            else if (!string.IsNullOrEmpty(_fallbackLanguage))
            {
                _activeCultureName = _fallbackLanguage;
            }
            else
            {
                // Reaching this branch needs at least one loaded culture, because First() throws
                // on an empty dictionary.
                _activeCultureName = _languageTranslations.First().Key;
            }

            var keys = _languageTranslations.Values.SelectMany(x => x.Keys);
            _keySets.AddRange(keys);

            _languagePreferredNames = languagePreferredNames;
        }

        public void GetData(
            ref string fallbackLanguage, ref string previousSelectedLanguage, Dictionary<string, Dictionary<string, object>> localization, Dictionary<string, string> languagePreferredNames)
        {
            fallbackLanguage = _fallbackLanguage;
            // The active culture is saved as the previous selection, so the next SetData call
            // opens on the same language.
            previousSelectedLanguage = _activeCultureName;

            localization.Clear();

            // Only the outer map is copied; the inner per-culture tables are the same objects this
            // manager keeps editing.
            foreach (var entry in _languageTranslations)
            {
                localization.Add(entry.Key, entry.Value);
            }

            languagePreferredNames.Clear();
            foreach (var entry in _languagePreferredNames)
            {
                languagePreferredNames.Add(entry.Key, entry.Value);
            }
        }

        public string GetPreferredName(string languageCode)
        {
            string preferredName;
            // Returns null when no preferred name is set for the code.
            _languagePreferredNames.TryGetValue(languageCode, out preferredName);
            return preferredName;
        }

        public void SetPreferredName(string languageCode, string preferredName)
        {
            // Setting to empty is as good as removing
            if (string.IsNullOrEmpty(preferredName))
            {
                _languagePreferredNames.Remove(languageCode);
            }
            else
            {
                _languagePreferredNames[languageCode] = preferredName;
            }
        }

        /// <summary>
        /// Result of ParseCsv; ErrorMessage is null when the table passed every check, and Headers
        /// and Rows are unset when the file had no data rows.
        /// </summary>
        public class ImportedLocalizationTable
        {
            public string ErrorMessage;
            public string[] Headers;
            public List<string[]> Rows;
        }
        
        public ImportedLocalizationTable ParseCsv(string contents)
        {
            var csvFormat = new CsvLocalizationFileFormat();
            string[] headers;

            var rows = csvFormat.Import(contents, out headers);

            // Rows here excludes the header record, so a file with only a header line is rejected.
            if (rows.Count < 1)
            {
                return new ImportedLocalizationTable()
                {
                    ErrorMessage = "Cannot import a CSV file with no rows",
                };
            }

            string error = null;

            // The first column must hold a non-empty header; its exact text is not compared with
            // "Key".
            if (headers.Length == 0 || string.IsNullOrEmpty(headers[0]))
            {
                error = "The row length must be greater than one, and the first column of CSV must be 'Key'";
            }

            // Checked last, so when both checks fail this message replaces the header error.
            // Example: headers "Key,en,fr" with a row "k1,hi" gives length 3 versus 2 and fails.
            if (!rows.All(row => row.Length == headers.Length))
            {
                error = "All rows must be the same length as the first header row";
            }

            return new ImportedLocalizationTable()
            {
                Headers = headers,
                Rows = rows,
                ErrorMessage = error,
            };
        }
        

        /// <summary>
        /// Builds a table with a Key column followed by one column per requested culture and
        /// serializes it; only keys that are also in usedKeys are exported.
        /// </summary>
        public string ExportCsv(string[] cultureNames, HashSet<string> usedKeys)
        {
            // Every requested name must be "default" or a name CultureInfo recognises; the message
            // lists the names not loaded in the tables.
            Assert.That(cultureNames.All(IsCultureNameValid),
                "Culture key(s) not present in existing translations: {0}",
                cultureNames.Except(_languageTranslations.Keys));

            var allRows = new List<string[]>();

            var headers = new string[cultureNames.Length + 1];
            headers[0] = "Key";
            Array.Copy(cultureNames, 0, headers, 1, cultureNames.Length);

            // Rows follow the HashSet's enumeration order, which is not sorted.
            foreach (var key in _keySets)
            {
                if (!usedKeys.Contains(key))
                {
                    continue;
                }

                // A cell stays null when that culture has no entry for the key, so missing
                // translations export as empty fields.
                var row = new string[cultureNames.Length + 1];
                int rowIndex = 0;

                row[rowIndex++] = key;

                bool anyStrings = true;

                foreach (var language in cultureNames)
                {
                    Dictionary<string, object> entries;
                    object entry;

                    // Cultures without a table are treated like a missing entry rather than an
                    // error.
                    if (_languageTranslations.TryGetValue(language, out entries) && entries.TryGetValue(key, out entry))
                    {
                        var str = entry as string;

                        if (str != null)
                        {
                            row[rowIndex] = str;
                        }
                        else
                        {
                            anyStrings = false;
                            break;
                        }
                    }

                    // Advanced for every culture, found or not, so each value stays aligned with
                    // its header column.
                    rowIndex++;
                }

                // Skip rows where any language holds a value that is not a string
                if (anyStrings)
                {
                    allRows.Add(row);
                }
            }

            var csvFormat = new CsvLocalizationFileFormat();
            return csvFormat.Export(allRows, headers);
        }

        // Set the values in the existing keys
        // This is used for importing translations from a csv
        public void Import(string languageName, Dictionary<string, string> rows)
        {
            // Create the language map if it doesn't exist
            var languageEntries = GetTranslationSetForCulture(languageName);

            foreach (KeyValuePair<string, string> pair in rows)
            {
                var inputKey = pair.Key;

                // Keys not already in the key set are ignored, so an import cannot create new
                // keys.
                if (_keySets.Contains(inputKey))
                {
                    languageEntries[inputKey] = pair.Value;
                }
            }
        }

        // Check if a translation exists for the given key, for the current language only
        // Returns false if none are found for the currently selected language
        public bool ContainsKeyForCurrentCulture(string key)
        {
            // Querying an unknown active culture creates an empty table for it as a side effect.
            return _keySets.Contains(key) && GetTranslationSetForCurrentCulture().ContainsKey(key);
        }

        public bool ContainsKeyForCulture(string key, string cultureName)
        {
            if (_keySets.Contains(key))
            {
                // GetTranslationSetForCulture never returns null and creates the culture if it is
                // missing, so this only answers whether the key exists there.
                return GetTranslationSetForCulture(cultureName)?.ContainsKey(key) ?? false;
            }

            return false;
        }

        public bool HasLanguage(string languageCode)
        {
            return _languageTranslations.ContainsKey(languageCode);
        }

        public bool HasKey(string key)
        {
            return _keySets.Contains(key);
        }

        /// <summary>
        /// Tries the active culture first, then the culture passed in (not FallbackLanguage);
        /// returns default(T) when neither has the key.
        /// </summary>
        public T TryGetValueWithFallbackCulture<T>(string key, string fallbackCulture)
        {
            if (ContainsKeyForCurrentCulture(key))
            {
                return GetValue<T>(key);
            }

            if (ContainsKeyForCulture(key, fallbackCulture))
            {
                return GetValueForCulture<T>(key, fallbackCulture);
            }

            return default(T);
        }
        
        /// <summary>
        /// The key must be known to the set; if the active culture lacks an entry, the lookup
        /// leaves value null and that null is cast to T.
        /// </summary>
        public T GetValue<T>(string key)
        {
            Assert.That(_keySets.Contains(key), "Could not find key id '{0}'", key);

            object value;
            GetTranslationSetForCurrentCulture().TryGetValue(key, out value);
            return (T)value;
        }

        private T GetValueForCulture<T>(string key, string cultureName)
        {
            Assert.That(_keySets.Contains(key), "Could not find key id '{0}'", key);

            object value;
            GetTranslationSetForCulture(cultureName).TryGetValue(key, out value);
            return (T)value;
        }

        // Rename a localized key
        public void RenameKey(string previousKey, string newKey)
        {
            // Asserted before any change, so a failed check leaves the tables untouched.
            Assert.That(IsKeyValid(newKey), "Cannot use invalid key: '{0}'", newKey);
            Assert.That(_keySets.Contains(previousKey), "Previous key '{0}' doesn't exist", previousKey);
            Assert.That(!_keySets.Contains(newKey), "New key '{0}' already exists when trying to rename '{1}'", newKey, previousKey);

            _keySets.Remove(previousKey);
            _keySets.Add(newKey);

            // Moves the value under the new key in each culture that has one; cultures without it
            // are skipped.
            foreach (var languageMap in _languageTranslations.Values)
            {
                object entry;

                // Not required to have every language have the existing values (particularly fallback)
                if (languageMap.TryGetValue(previousKey, out entry))
                {
                    languageMap.Remove(previousKey);
                    languageMap.Add(newKey, entry);
                }
            }

            // Published after every table is updated, so subscribers already see the renamed key.
            _renameKeyStream.OnNext(new LocalizationUpdateKeyInfo()
            {
                PreviousKey = previousKey,
                NewKey = newKey,
            });
        }

        public class LocalizationUpdateKeyInfo
        {
            public string PreviousKey;
            public string NewKey;
        }

        /// <summary>
        /// Creates a fresh numeric key for the value in the active culture and returns it. Strings
        /// must be non-empty and reference types non-null; value types are not checked.
        /// </summary>
        public string AddValue<T>(T value)
        {
            if (value is string)
            {
                Assert.IsNotEmpty((string)(object)value);
            }
            else if (!typeof(T).IsValueType) // nullable
            {
                Assert.IsNotNull(value);
            }

            var key = GenerateNewKey();
            AddValue(key, value);
            return key;
        }

        /// <summary>
        /// Stores the value under the given key in the active culture only; other cultures get no
        /// entry.
        /// </summary>
        public void AddValue<T>(string key, T value)
        {
            Assert.That(IsKeyValid(key), "Cannot use invalid key: '{0}'", key);
            _keySets.Add(key);

            // Resolved after the key is added to the key set, and creates the active culture's
            // table if it is missing.
            var languageEntries = GetTranslationSetForCurrentCulture();

            Assert.That(!languageEntries.ContainsKey(key));

            if (!_keySets.Contains(key))
            {
                _keySets.Add(key);
            }

            languageEntries.Add(key, value);
            // Published after the value is stored, so listeners can read it back through GetValue.
            _addValueStream.OnNext(key);
        }

        /// <summary>
        /// Copies the key's value into a new generated key for every culture that has it. When the
        /// key is unknown, the new key is added to the default culture with the old key's text as
        /// its value.
        /// </summary>
        public string DuplicateKey<T>(string key)
        {
            var newKey = GenerateNewKey();
            // Added to the key set before the copy, so the new key exists even when no culture has
            // a value to copy.
            _keySets.Add(newKey);

            if (HasKey(key))
            {
                // Add entry for every locale
                foreach (var langEntries in _languageTranslations)
                {
                    object value;

                    // Not required to have every language have the existing values (e.g. fallback)
                    if (langEntries.Value.TryGetValue(key, out value))
                    {
                        langEntries.Value.Add(newKey, value);
                    }
                }
            }
            else
            {
                Log.Warn("Key '{0}' not found when trying to duplicate it, adding duplicate as new key '{1}' with key as value '{2}' for default language", key, newKey, key);
                // Indexes the default culture's table directly rather than through
                // GetTranslationSetForCulture, so that table must already exist.
                _languageTranslations[_defaultCultureName].Add(newKey, key);
            }

            _addValueStream.OnNext(newKey);
            return newKey;
        }

        public void AddLanguage(string languageCode)
        {
            GetTranslationSetForCulture(languageCode);
        }

        /// <summary>
        /// Moves a culture's whole table to a new code; if the old code had no table, an empty one
        /// is created first and then moved.
        /// </summary>
        public void SwitchLanguageCode(string existingLanguageCode, string newLanguageCode)
        {
            var entries = GetTranslationSetForCulture(existingLanguageCode);

            RemoveLanguage(existingLanguageCode);
            // Dictionary.Add throws if the new code is already loaded.
            _languageTranslations.Add(newLanguageCode, entries);

            // Fallback changes are published only when the renamed culture was the fallback;
            // preferred names stay under the old code.
            if (_fallbackLanguage == existingLanguageCode)
            {
                _fallbackLanguage = newLanguageCode;
                _fallbackChangedStream.OnNext(Unit.Default);
            }
        }

        /// <summary>
        /// Keys stay in the key set even when their last translation is removed.
        /// </summary>
        public void RemoveLanguage(string languageCode)
        {
            _languageTranslations.Remove(languageCode);
        }

        // Add a new key referencing the value of the previous key.
        // Intended to be used when the text stored in the previous key has formatting specifiers
        // -- Only the first language holding the previous key gets the new entry
        public void AddNewKeyUsingValueOfPreviousKey(string previousKey, string newKey)
        {
            Assert.That(IsKeyValid(newKey), "Cannot use invalid key: '{0}'", newKey);
            Assert.That(_keySets.Contains(previousKey), "Previous key '{0}' doesn't exist", previousKey);
            Assert.That(!_keySets.Contains(newKey), "New key '{0}' already exists", newKey);

            // Added to the key set even if no culture holds a value for previousKey.
            _keySets.Add(newKey);

            foreach (var entries in _languageTranslations.Values)
            {
                object value;

                // Not required to have every language have the existing values (particularly fallback)
                if (entries.TryGetValue(previousKey, out value))
                {
                    entries.Add(newKey, value);
                    // Published only when a value was copied, and then only once, because the loop
                    // stops at the first match.
                    _addValueStream.OnNext(newKey);
                    break;
                }
            }
        }

        /// <summary>
        /// Sets the text for the active culture, adding the entry if that culture did not have one
        /// yet.
        /// </summary>
        public void UpdateText(string key, string text)
        {
            Assert.IsNotEmpty(key);
            Assert.That(_keySets.Contains(key));

            var languageEntries = GetTranslationSetForCurrentCulture();
            languageEntries[key] = text;

            _updateValueStream.OnNext(key);
        }

        // These are the allowed characters for keys
        public bool IsKeyValid(string key)
        {
            // Walks text elements rather than chars so a letter written as a surrogate pair is
            // checked as one unit.
            var enumerator = StringInfo.GetTextElementEnumerator(key);
            while (enumerator.MoveNext())
            {
                var curElem = enumerator.GetTextElement();

                // Only the first char of each element is tested, so combining marks that follow a
                // letter are accepted. Example: "name_1" and "a-b" pass, while "a b" fails on the
                // space.
                if (char.IsLetterOrDigit(curElem, 0))
                {
                    continue;
                }

                if (curElem[0] == '_' || curElem[0] == '-')
                {
                    continue;
                }

                return false;
            }

            // An empty key has no elements and therefore passes.
            return true;
        }

        /// <summary>
        /// Returns the counter as a string, made unique against existing keys.
        /// </summary>
        public string GenerateNewKey()
        {
            // Post-increment: the first call uses "1" and leaves the counter at 2; the counter
            // advances even when a suffix is needed.
            return MakeKeyUnique(_currentKeyCounter++.ToString());
        }

        private bool IsCultureNameValid(string cultureName)
        {
            // The "default" name is accepted without asking CultureInfo.
            if (DefaultNoCultureName == cultureName)
            {
                return true;
            }

            try
            {
                // GetCultureInfo throws CultureNotFoundException for names it does not recognise,
                // which is turned into false.
                return CultureInfo.GetCultureInfo(cultureName) != null;
            }
            catch (CultureNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds an underscore suffix starting at 0 until the key is free. Example: with "5" and
        /// "5_0" taken, it tries "5", then "5_0", and returns "5_1".
        /// </summary>
        private string MakeKeyUnique(string baseKey)
        {
            var suffix = 0;
            var key = baseKey;

            while (_keySets.Contains(key))
            {
                key = string.Format("{0}_{1}", baseKey, suffix);
                ++suffix;
            }

            return key;
        }

        private Dictionary<string, object> GetTranslationSetForCurrentCulture()
        {
            return GetTranslationSetForCulture(_activeCultureName);
        }

        /// <summary>
        /// Get-or-create: a missing culture gets an empty table added to _languageTranslations, so
        /// read-only callers can still add cultures.
        /// </summary>
        private Dictionary<string, object> GetTranslationSetForCulture(string cultureName)
        {
            Dictionary<string, object> localizations;

            if (!_languageTranslations.TryGetValue(cultureName, out localizations))
            {
                localizations = new Dictionary<string, object>();
                _languageTranslations.Add(cultureName, localizations);
            }

            return localizations;
        }
    }
}
