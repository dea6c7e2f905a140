// Stand-in of the engine editor's EditorPrefs: bool, int, float and string values kept in a JSON file in the
// data folder (Application.DataFolder/EditorPrefs.json), written on every change, as PlayerPrefs keeps its own.
using UnityEngine;

namespace UnityEditor
{
    public static class EditorPrefs
    {
        static readonly PrefsFile _file = new PrefsFile("EditorPrefs.json");

        public static bool HasKey(string key) => _file.HasKey(key);
        public static void DeleteKey(string key) => _file.DeleteKey(key);
        public static bool GetBool(string key) => _file.Get(key, false);
        public static int GetInt(string key) => _file.Get(key, 0);
        public static float GetFloat(string key) => _file.Get(key, 0f);
        public static string GetString(string key) => _file.Get(key, "");
        public static void SetBool(string key, bool value) => _file.Set(key, value);
        public static void SetInt(string key, int value) => _file.Set(key, value);
        public static void SetFloat(string key, float value) => _file.Set(key, value);
        public static void SetString(string key, string value) => _file.Set(key, value);
    }
}
