/*
 * Stores one XML string in PlayerPrefs under the key from Settings, behind IXmlSource's
 * enumerator-based API. Each operation finishes on the first MoveNext; the enumerators only match
 * the interface's asynchronous shape.
 */
using ModestTree.Util;
using System;
using ModestTree;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class XmlSourcePlayerPrefs : IXmlSource
    {
        readonly Settings _settings;

        [Inject]
        public XmlSourcePlayerPrefs(Settings settings)
        {
            _settings = settings;
        }

        public IEnumerator ClearSavedDataAsync()
        {
            // As in every iterator here, nothing runs until the enumerator is first advanced, so
            // the key is deleted only when the caller steps it.
            PlayerPrefs.DeleteKey(_settings.Key);
            yield break;
        }

        /// <summary>
        /// Yields the stored string once, or yields nothing after a warning when the key is absent,
        /// so callers must check whether a value was produced.
        /// </summary>
        public IEnumerator<string> TryLoadXmlAsync()
        {
            if (!PlayerPrefs.HasKey(_settings.Key))
            {
                Log.Warn("Could not find item in player prefs using key '{0}'", _settings.Key);
                yield break;
            }

            var xml = PlayerPrefs.GetString(_settings.Key);
            Log.Info("Loaded from player prefs using key '{0}'", _settings.Key);

            yield return xml;
        }

        public IEnumerator SaveXmlAsync(string xmlStr)
        {
            PlayerPrefs.SetString(_settings.Key, xmlStr);
            Log.Info("Saved to player prefs using key '{0}'", _settings.Key);
            yield break;
        }

        [Serializable]
        public class Settings
        {
            public string Key;
        }
    }
}
