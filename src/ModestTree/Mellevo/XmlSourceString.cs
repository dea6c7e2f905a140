/*
 * Read-only IXmlSource whose XML is the text of a TextAsset, either injected directly or taken
 * from the optional Settings. Clearing and saving do nothing.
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
    public class XmlSourceString : IXmlSource
    {
        [InjectOptional]
        TextAsset _textAsset;

        readonly Settings _settings;

        [Inject]
        public XmlSourceString([InjectOptional] Settings settings)
        {
            _settings = settings;
        }

        public IEnumerator ClearSavedDataAsync()
        {
            yield break;
        }

        public IEnumerator<string> TryLoadXmlAsync()
        {
            // The directly injected asset takes priority; Settings is consulted only when no asset
            // was injected, and then both it and its TextAsset must be set.
            if (_textAsset != null)
            {
                yield return _textAsset.text;
            }
            else
            {
                yield return _settings.TextAsset.text;
            }
        }

        public IEnumerator SaveXmlAsync(string xmlStr)
        {
            yield break;
        }

        [Serializable]
        public class Settings
        {
            public TextAsset TextAsset;
        }
    }
}
