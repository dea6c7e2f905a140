using Newtonsoft.Json;
using UnityEngine;

namespace ModestTree.Util
{
    /// <summary>
    /// Keeps one value per player prefs key, stored as JSON text. A key that was never set gives
    /// the type's default.
    /// </summary>
    public static class PlayerPrefsSerializer
    {
        public static T Get<T>(string key)
        {
            if (!PlayerPrefs.HasKey(key))
            {
                return default(T);
            }

            return JsonConvert.DeserializeObject<T>(PlayerPrefs.GetString(key));
        }

        public static void Set<T>(string key, T value)
        {
            PlayerPrefs.SetString(key, JsonConvert.SerializeObject(value));
            PlayerPrefs.Save();
        }
    }
}
