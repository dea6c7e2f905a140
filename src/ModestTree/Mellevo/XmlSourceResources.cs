/*
 * Read-only IXmlSource that loads XML from a TextAsset found in Unity Resources folders at the
 * configured path. Clearing and saving are no-ops.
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
    public class XmlSourceResources : IXmlSource
    {
        readonly Settings _settings;

        [Inject]
        public XmlSourceResources(Settings settings)
        {
            _settings = settings;
        }

        public IEnumerator ClearSavedDataAsync()
        {
            yield break;
        }

        public IEnumerator<string> TryLoadXmlAsync()
        {
            var asset = Resources.Load<TextAsset>(_settings.ResourcesPath);
            // A missing asset fails this assertion instead of yielding nothing, unlike the
            // PlayerPrefs source.
            Assert.IsNotNull(asset, "Could not find window layout xml in any resources folders using path '{0}'", _settings.ResourcesPath);

            yield return asset.text;
        }

        public IEnumerator SaveXmlAsync(string text)
        {
            yield break;
        }

        [Serializable]
        public class Settings
        {
            public string ResourcesPath;
        }
    }
}
