/*
 * Caches the file manifest read from a folder's filemanifest.xml, keyed by the folder path. Lookup
 * loads a folder on the first request and returns the stored result after that, while Reload drops
 * the entry and loads again. A missing or undeserializable manifest is logged as a warning and
 * cached as null, so later lookups return null without reading the disk until Reload.
 */
using System;
using System.IO;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public class FileManifestCache
    {
        const string FileManifestFileName = "filemanifest.xml";

        readonly SerializationManager _serializationManager;
        /// <summary>
        /// Keys ignore case, so "C:\Proj" and "c:\proj" share one entry. Paths are not otherwise
        /// normalized, so "dir" and "dir/" are separate entries.
        /// </summary>
        readonly Dictionary<string, FileManifest> _loadedFileManifests =
            new Dictionary<string, FileManifest>(StringComparer.OrdinalIgnoreCase);

        string _currentProjectPath;

        [Inject]
        public FileManifestCache(SerializationManager serializationManager)
        {
            _serializationManager = serializationManager;
        }

        FileManifest Load(string path)
        {
            FileManifest result = null;

            string manifestPath = Path.Combine(path, FileManifestFileName);

            if (File.Exists(manifestPath))
            {
                // The read is outside the try, so an I/O error propagates to the caller and
                // nothing is cached.
                string xml = File.ReadAllText(manifestPath);

                try
                {
                    result = _serializationManager.DeserializeFromXml<FileManifest>(xml);
                    // Because the assert is inside the try, a null result is caught and logged
                    // like a parse error.
                    Assert.That(result != null);
                }
                catch (Exception e)
                {
                    Log.Warn("Unable to deserialze the filemanifest at '{0}' - {1}", manifestPath, (e.Message ?? e.GetType().FullName));
                }
            }
            else
            {
                Log.Warn("Unable to find filemanifest at '{0}'".Fmt(manifestPath));
            }

            return result;
        }

        public FileManifest Reload(string path)
        {
            _loadedFileManifests.Remove(path);
            return Lookup(path);
        }

        public FileManifest Lookup(string path)
        {
            FileManifest manifest;
            if (!_loadedFileManifests.TryGetValue(path, out manifest))
            {
                manifest = Load(path);
                // A null result from Load is stored too.
                _loadedFileManifests.Add(path, manifest);
            }

            return manifest;
        }
    }
}
