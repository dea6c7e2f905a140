/*
 * Keeps localized values per language code, each as a dictionary from key to value, with lookups
 * that try one language and then a fallback. The nested Serializer reads the translations first
 * and uses the file's version to decide which later fields are present and how to choose a
 * fallback language.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
namespace ModestTree.Mellevo.Explorer
{
    public class LocalizationData
    {
        /// <summary>
        /// Returns the language codes of Translations, not the keys of the entries within each
        /// language.
        /// </summary>
        public ICollection<string> GetKeys()
        {
            return Translations.Keys;
        }
        
        /// <summary>
        /// Looks in languageCode first and then in fallbackCode. Returns false, with value left at
        /// its default, when neither language exists or holds the key. A language that exists but
        /// lacks the key also falls through to the fallback.
        /// </summary>
        public bool TryGetOrFallbackValue<T>(string languageCode, string fallbackCode, string key, out T value)
        {
            value = default;
            var exists = Translations.TryGetValue(languageCode, out var translation) &&
                         translation.TryGetValue(key, out value);

            if (!exists)
            {                
                exists = Translations.TryGetValue(fallbackCode, out translation) &&
                         translation.TryGetValue(key, out value);

            }

            return exists;
        }

        /// <summary>
        /// Returns defaultValue only when both the requested and the fallback language miss the
        /// key.
        /// </summary>
        public T TryGetOrDefaultValue<T>(string languageCode, string fallbackCode, string key, T defaultValue)
        {
            if (TryGetOrFallbackValue(languageCode, fallbackCode, key, out T value))
            {
                return value;
            }

            return defaultValue;
        }
        
        /// <summary>
        /// Readonly, so deserialization adds entries to this dictionary rather than replacing it.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, object>> Translations = new Dictionary<string, Dictionary<string, object>>();
        public string FallbackLanguage;

        public Dictionary<string, string> PreferredLanguageNames = new Dictionary<string, string>();
        
        public string PreviousSelectedLanguage;

        public class Serializer : Serializer<LocalizationData>
        {
            public override void SerializeConstructor(LocalizationData value, ISerializationWriter writer)
            {
                writer.Write("Translations", value.Translations);
                writer.Write("FallbackLanguage", value.FallbackLanguage);
                writer.Write("PreviousSelectedLanguage", value.PreviousSelectedLanguage);
                writer.Write("PreferredLanguageNames", value.PreferredLanguageNames);
            }

            public override LocalizationData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var value = new LocalizationData();
                
                var translations = reader.Read<Dictionary<string, Dictionary<string, object>>>("Translations");

                // Act conservative here and start checking fallbeckLanguage keys until version number 200 as its literally impossible to know the right fallbackValue otherwise
                if (version > 200)
                {
                    value.FallbackLanguage = reader.Read<string>("FallbackLanguage");
                }
                else if(translations.ContainsKey(LocalizationManager.DefaultNoCultureName))
                {
                    value.FallbackLanguage = LocalizationManager.DefaultNoCultureName;
                }
                else
                {
                    var entryWithFewestKeyValues = translations.OrderBy(x => x.Value.Count).FirstOrDefault();
                    value.FallbackLanguage = entryWithFewestKeyValues.Key;
                }

                // PreviousSelectedLanguage is read from version 198, and PreferredLanguageNames
                // from 224. For older files the first stays null and the second keeps its empty
                // initializer.
                if (version > 197)
                {
                    value.PreviousSelectedLanguage = reader.Read<string>("PreviousSelectedLanguage");
                }

                if (version > 223)
                {
                    value.PreferredLanguageNames = reader.Read<Dictionary<string, string>>("PreferredLanguageNames");
                }

                foreach (var translation in translations)
                {
                    value.Translations.Add(translation.Key, translation.Value);
                }

                return value;
            }
        }
        
    }
}
