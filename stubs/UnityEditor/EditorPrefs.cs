// Stand-in of the engine editor's EditorPrefs: bool, int, float and string values kept in a JSON file in the
// data folder (Application.DataFolder/EditorPrefs.json), written on every change.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace UnityEditor
{
    public static class EditorPrefs
    {
        static readonly object _lock = new object();

        static string FilePath => Path.Combine(Application.DataFolder, "EditorPrefs.json");

        static Dictionary<string, JToken> Read()
        {
            return File.Exists(FilePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, JToken>()
                : new Dictionary<string, JToken>();
        }

        static void Write(Dictionary<string, JToken> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(values, Formatting.Indented));
        }

        static void Set(string key, JToken value)
        {
            lock (_lock)
            {
                var values = Read();
                values[key] = value;
                Write(values);
            }
        }

        static T Get<T>(string key)
        {
            lock (_lock)
            {
                return Read().TryGetValue(key, out var token) ? token.ToObject<T>() : default(T);
            }
        }

        public static bool HasKey(string key)
        {
            lock (_lock) return Read().ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            lock (_lock)
            {
                var values = Read();
                if (values.Remove(key)) Write(values);
            }
        }

        public static bool GetBool(string key) => Get<bool>(key);
        public static int GetInt(string key) => Get<int>(key);
        public static float GetFloat(string key) => Get<float>(key);
        public static string GetString(string key) => Get<string>(key) ?? "";
        public static void SetBool(string key, bool value) => Set(key, value);
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);
    }
}
