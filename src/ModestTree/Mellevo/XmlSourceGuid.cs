/*
 * Reads, writes and deletes one XML text file identified by a fixed, non-empty key. Loading first
 * waits for the file-system cache to initialise and then looks up the entry by key. If the entry
 * is missing, the load yields null; otherwise it reads the file and yields its text.
 * CoRoutine.Wrap exposes that text as a string coroutine. Saving writes the text by key, and
 * clearing deletes it. The nested Factory lets Zenject create instances for a given key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class XmlSourceGuid : IXmlSource
    {
        readonly FileSystemHACK _fileSystem;
        readonly Guid _fileKey;

        public XmlSourceGuid(
            FileSystemHACK fileSystem, Guid fileKey)
        {
            _fileSystem = fileSystem;
            _fileKey = fileKey;

            // An empty key would give every operation no file to target, so it is rejected at
            // construction.
            Assert.That(fileKey != Guid.Empty);
        }

        public IEnumerator ClearSavedDataAsync()
        {
            if (_fileKey != Guid.Empty)
            {
                yield return _fileSystem.DeleteAsync(_fileKey);
            }
        }

        public IEnumerator<string> TryLoadXmlAsync()
        {
            return CoRoutine.Wrap<string>(LoadXmlInternalAsync());
        }

        IEnumerator LoadXmlInternalAsync()
        {
            yield return _fileSystem.WaitForCacheInitialize();

            var entry = _fileSystem.TryGetEntry(_fileKey, false);

            if (entry == null)
            {
                // This null stands for "no saved XML", which lets callers tell a missing file from
                // an empty string.
                yield return null;
                yield break;
            }

            var stringLoader = _fileSystem.ReadTextAsync(_fileKey);

            // Yielding the loader first lets it run to completion, so its Current holds the file's
            // text when it is yielded next.
            yield return stringLoader;

            yield return stringLoader.Current;
        }

        public IEnumerator SaveXmlAsync(string xmlStr)
        {
            yield return _fileSystem.WriteTextAsync(_fileKey, xmlStr);
        }

        [Serializable]
        public class Settings
        {
            public string ProjectPath;
        }

        /// <summary>
        /// Zenject supplies the Guid passed to Create as the constructor's fileKey.
        /// </summary>
        public class Factory : PlaceholderFactory<Guid, XmlSourceGuid>
        {
        }
    }
}
