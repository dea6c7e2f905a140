using System;
using System.Collections;
using System.Collections.Generic;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// XML source addressed by project path; it remembers the file key after the first successful
    /// load or save so later saves and deletes target that entry.
    /// </summary>
    public class XmlSourceFileIo : IXmlSource
    {
        readonly Settings _settings;
        readonly FileSystemHACK _fileSystem;
        Guid _fileKey;

        public XmlSourceFileIo(
            FileSystemHACK fileSystem, Settings settings)
        {
            _fileSystem = fileSystem;
            _settings = settings;
        }

        public IEnumerator ClearSavedDataAsync()
        {
            // Nothing is deleted until a load or save has found the file.
            if (_fileKey != Guid.Empty)
            {
                yield return _fileSystem.DeleteAsync(_fileKey);
            }
        }

        public IEnumerator<string> TryLoadXmlAsync()
        {
            return CoRoutine.Wrap<string>(LoadXmlInternalAsync());
        }

        /// <summary>
        /// Yields null when no entry exists at the path, otherwise the file text.
        /// </summary>
        IEnumerator LoadXmlInternalAsync()
        {
            // Entry lookup depends on the file cache being populated first.
            yield return _fileSystem.WaitForCacheInitialize();

            var entry = _fileSystem.TryGetEntry(_settings.ProjectPath, false);

            if (entry == null)
            {
                yield return null;
                yield break;
            }

            _fileKey = entry.Key;

            var stringLoader = _fileSystem.ReadTextAsync(_fileKey);

            yield return stringLoader;

            yield return stringLoader.Current;
        }

        /// <summary>
        /// Before any load or save the key is empty, so the file is written by path and its key
        /// kept; afterwards it is written by key.
        /// </summary>
        public IEnumerator SaveXmlAsync(string xmlStr)
        {
            if (_fileKey == Guid.Empty)
            {
                // Assume no previously saved game
                var writer = _fileSystem.WriteTextAsync(_settings.ProjectPath, xmlStr);

                yield return writer;

                _fileKey = writer.Current.Key;
            }
            else
            {
                yield return _fileSystem.WriteTextAsync(_fileKey, xmlStr);
            }

            Log.Info("Saved xml file to '{0}'", _settings.ProjectPath);
        }

        [Serializable]
        public class Settings
        {
            public string ProjectPath;
        }
    }
}
