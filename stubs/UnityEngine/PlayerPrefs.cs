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
        static readonly PrefsFile _file = new PrefsFile("PlayerPrefs.json");

        public static void SetString(string key, string value) => _file.Set(key, value);
        public static string GetString(string key) => _file.Get(key, "");
        public static string GetString(string key, string defaultValue) => _file.Get(key, defaultValue);
        public static void SetInt(string key, int value) => _file.Set(key, value);
        public static int GetInt(string key) => _file.Get(key, 0);
        public static int GetInt(string key, int defaultValue) => _file.Get(key, defaultValue);
        public static void SetFloat(string key, float value) => _file.Set(key, value);
        public static float GetFloat(string key) => _file.Get(key, 0f);
        public static float GetFloat(string key, float defaultValue) => _file.Get(key, defaultValue);
        public static bool HasKey(string key) => _file.HasKey(key);
        public static void DeleteKey(string key) => _file.DeleteKey(key);
        public static void Save() => _file.Save();
    }

    // Values kept by key in a JSON file of the data folder, read again when the data folder changes and
    // written on every change (PlayerPrefs, the editor's EditorPrefs).
    internal class PrefsFile
    {
        readonly object _lock = new object();
        readonly string _fileName;
        Dictionary<string, JToken> _values;
        string _loadedFrom;

        public PrefsFile(string fileName)
        {
            _fileName = fileName;
        }

        string FilePath => Path.Combine(Application.DataFolder, _fileName);

        Dictionary<string, JToken> Values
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

        /// <summary>
        /// Each Set rewrites the whole JSON file at once, unlike Unity, which keeps changes in
        /// memory until Save is called or the application quits.
        /// </summary>
        public void Set(string key, JToken value)
        {
            lock (_lock)
            {
                Values[key] = value;
                Save();
            }
        }

        public T Get<T>(string key, T defaultValue)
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

        public bool HasKey(string key)
        {
            lock (_lock) return Values.ContainsKey(key);
        }

        public void DeleteKey(string key)
        {
            lock (_lock)
            {
                // Deleting a key that exists also rewrites the file straight away, where Unity
                // waits for Save or quit; a key that is absent writes nothing.
                if (Values.Remove(key)) Save();
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
            }
        }
    }
}
