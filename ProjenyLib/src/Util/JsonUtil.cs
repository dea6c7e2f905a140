/*
 * Parses a JSON object from a file or a string into a dictionary and reads top-level values by
 * key, ignoring case. Instances come only from ReadFile or ReadText because the constructor is
 * protected. SerializeObject goes the other way, turning a string map into JSON text.
 */
#nullable enable

using System.Collections.Generic;
using System.IO;
using System;
using Newtonsoft.Json;

namespace ProjenyLib.Util
{
    public class JsonUtil
    {
        readonly Dictionary<string, object> _contents;

        protected JsonUtil(Dictionary<string, object> contents)
        {
            if (contents == null)
            {
                throw new ArgumentNullException(nameof(contents));
            }

            _contents = contents;
        }

        public static JsonUtil ReadFile(string filePath)
        {
            var text = File.ReadAllText(filePath);
            return ReadText(text);
        }

        public static JsonUtil ReadText(string jsonText)
        {
            // The JSON text "null" deserializes to null, which the constructor rejects with
            // ArgumentNullException.
            var contents = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonText);
            return new JsonUtil(contents);
        }

        public static string SerializeObject(Dictionary<string, string> source)
        {
            return JsonConvert.SerializeObject(source);
        }

        public T GetValue<T>(string key)
        {
            // Scans the keys one by one; if two keys differ only in case, the first one enumerated
            // wins.
            foreach (var actualKey in _contents.Keys)
            {
                if (String.Compare(actualKey, key, true) == 0)
                {
                    // This is a direct unboxing cast, so T must match the stored type: Json.NET
                    // stores whole numbers as long, so reading one as int throws
                    // InvalidCastException.
                    return (T)_contents[actualKey];
                }
            }

            // A missing key goes to Assert.Throw; the default return only satisfies the compiler.
            Assert.Throw("Key '" + key + "' not found");
            return default(T);
        }
    }
}
