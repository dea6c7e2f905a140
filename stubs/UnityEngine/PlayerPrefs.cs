// Stand-in of the game engine's PlayerPrefs: string, int and float values kept in a JSON file in the
// data folder (Application.DataFolder/PlayerPrefs.json), written on every change.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object _lock = new object();
        static Dictionary<string, JToken> _values;
        static string _loadedFrom;

        static string FilePath => Path.Combine(Application.DataFolder, "PlayerPrefs.json");

        static Dictionary<string, JToken> Values
        {
            get
            {
                if (_values == null || _loadedFrom != FilePath)
                {
                    _loadedFrom = FilePath;
                    _values = File.Exists(_loadedFrom)
                        ? JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(_loadedFrom)) ?? new Dictionary<string, JToken>()
                        : new Dictionary<string, JToken>();
                }
                return _values;
            }
        }

        static void Set(string key, JToken value)
        {
            lock (_lock)
            {
                Values[key] = value;
                Save();
            }
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (_lock)
            {
                if (!Values.TryGetValue(key, out var token)) return defaultValue;
                try
                {
                    return token.ToObject<T>();
                }
                catch (System.Exception)
                {
                    return defaultValue;
                }
            }
        }

        public static void SetString(string key, string value) => Set(key, value);
        public static string GetString(string key) => Get(key, "");
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Set(key, value);
        public static int GetInt(string key) => Get(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static float GetFloat(string key) => Get(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);

        public static bool HasKey(string key)
        {
            lock (_lock) return Values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            lock (_lock)
            {
                if (Values.Remove(key)) Save();
            }
        }


        public static void Save()
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
            }
        }
    }
}
