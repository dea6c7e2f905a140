/*
 * Finds, loads, caches and writes file manifest XML files in a directory, and also loads and
 * writes production hash files. The query, load and lookup methods all rely on one directory scan.
 * That scan keeps files named like filemanifest*.xml when their name contains the current publish
 * platform or is exactly the legacy filemanifest.xml. Lookup keeps at most one deserialized
 * manifest per directory, keyed by language, and calls Load when the cache has no match; Reload
 * and Unload drop the directory's entry. Reads go through the file system access layer and switch
 * to a download on WebGL when that layer reports a file missing. Writes delete any existing file
 * before writing fresh XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ModestTree.Common;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public class FileManifestCache
    {
        /// <summary>
        /// Legacy single-manifest name. The scan and the parsers match it exactly and
        /// case-sensitively, WriteFileManifest matches it case-insensitively, and it is the only
        /// name WriteFileManifest ever writes.
        /// </summary>
        public const string OldFileManifestFileName = "filemanifest.xml";
        /// <summary>
        /// Glob passed to Directory.GetFiles. It also matches the legacy name; per-platform names
        /// are parsed below as filemanifest_&lt;platform&gt;_&lt;language&gt;.xml.
        /// </summary>
        public const string FileManifestFileNamePattern = "filemanifest*.xml";

        readonly SerializationManager _serializationManager;
        readonly FileDownloadHelper _fileDownloadHelper;
        readonly ProductSceneSettings _sceneSettings;
        readonly FileSystemAccess _fileSystemAccess;

        /// <summary>
        /// The outer key is the dirPath string exactly as passed, compared case-insensitively and
        /// not normalized. The inner key is the language, with null stored as the empty string.
        /// Lookup only ever inserts an inner dictionary that holds one manifest.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, FileManifest>> _loadedFileManifestsDictionaries
            = new Dictionary<string, Dictionary<string, FileManifest>>(StringComparer.OrdinalIgnoreCase);

        [Inject]
        public FileManifestCache(
            SerializationManager serializationManager,
            FileDownloadHelper fileDownloadHelper,
            ProductSceneSettings sceneSettings,
            FileSystemAccess fileSystemAccess)
        {
            _serializationManager = serializationManager;
            _fileDownloadHelper = fileDownloadHelper;
            _sceneSettings = sceneSettings;
            _fileSystemAccess = fileSystemAccess;
        }

        /// <summary>
        /// Returns full paths, in Directory.GetFiles order, of top-level matches. A missing
        /// directory gives an empty list. With a null platform the Contains("") test passes for
        /// every match, so all filemanifest*.xml files are returned.
        /// </summary>
        public List<string> GetFullPathsOfFileManifestsInDir(string dirPath)
        {
            var result = new List<string>();

            if (!Directory.Exists(dirPath))
            {
                return result;
            }

            var normalizedDirPath = PathUtil.NormalizePath(dirPath);
            var platform = _sceneSettings.Project.PublishPlatform;

            foreach (var file in Directory.GetFiles(normalizedDirPath, FileManifestFileNamePattern, SearchOption.TopDirectoryOnly))
            {
                if (Path.GetFileName(file).Contains(platform ?? "")
                    || Path.GetFileName(file) == OldFileManifestFileName)
                {
                    result.Add(file);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns a file name rather than a path, or null when the scan finds nothing. The
        /// platform default file wins; otherwise the first scanned file is taken unsorted, whereas
        /// Load sorts first.
        /// </summary>
        public string GetNameOfAnyFileManifestInDir(string dirPath)
        {
            var files = GetFullPathsOfFileManifestsInDir(dirPath);

            if (files.Count == 0)
            {
                return null;
            }

            var platform = _sceneSettings.Project.PublishPlatform;
            // For platform WebGL this is filemanifest_WebGL_default.xml. The comparison below is
            // an exact, case-sensitive match on the file name.
            var defaultFileName = "filemanifest_" + platform + "_default.xml";
            var defaultFilePath = files
                .Where(path => Path.GetFileName(path) == defaultFileName)
                .FirstOrDefault();

            // Always return the default filemanifest if available because it is the fallback filemanifest
            if (!String.IsNullOrEmpty(defaultFilePath))
            {
                return Path.GetFileName(defaultFilePath);
            }

            return Path.GetFileName(files.First());
        }

        /// <summary>
        /// Reads language names from this platform's manifest file names. The result is empty when
        /// the scan finds nothing.
        /// </summary>
        public List<string> GetLanguagesFromExistingManifestsInDir(string dirPath)
        {
            var result = new List<string>();

            var files = GetFullPathsOfFileManifestsInDir(dirPath);

            if (files.Count == 0)
            {
                return result;
            }

            var platform = _sceneSettings.Project.PublishPlatform;

            foreach (var file in files)
            {
                var fileManifestName = Path.GetFileNameWithoutExtension(file);

                // We're skipping the old filemanifest and the ones for a different platform.
                if (fileManifestName == Path.GetFileNameWithoutExtension(OldFileManifestFileName))
                {
                    continue;
                }

                // Example: filemanifest_WebGL_fr splits into three parts and yields fr when the
                // platform is WebGL. Names with any other number of underscore parts are ignored,
                // including those whose platform contains an underscore. The platform test here is
                // exact, not the substring test the scan uses.
                var splittedName = fileManifestName.Split('_');
                if (splittedName.Length == 3)
                {
                    var manifestPlatform = splittedName[1];
                    if (manifestPlatform == platform)
                    {
                        var language = splittedName[2];
                        result.Add(language);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The languages this platform's manifests in the folder were downloaded in ("default"
        /// included), read from their file names.
        /// </summary>
        public List<string> GetDownloadedLanguagesFromManifestsInDir(string dirPath)
        {
            // Passes straight through to the parser above with no extra filtering.
            return GetLanguagesFromExistingManifestsInDir(dirPath);
        }

        /// <summary>
        /// True when the scan finds at least one manifest, the legacy file included.
        /// </summary>
        public bool AnyFileManifestsInDir(string dirPath)
        {
            return GetFullPathsOfFileManifestsInDir(dirPath).Any();
        }

        /// <summary>
        /// Returns the newest local write time among the scanned manifests. DateTime.MinValue means
        /// none were found.
        /// </summary>
        public DateTime GetLastModifiedTimeInDir(string dirPath)
        {
            var files = GetFullPathsOfFileManifestsInDir(dirPath);
            DateTime latestTime = DateTime.MinValue;

            if (files.Count == 0)
            {
                return latestTime;
            }

            foreach (var file in files)
            {
                var lastWriteTime = File.GetLastWriteTime(file);
                if (lastWriteTime > latestTime)
                {
                    latestTime = lastWriteTime;
                }
            }

            return latestTime;
        }

        /// <summary>
        /// Drops the directory's entry for every language, so the manifest is read again rather
        /// than taken from the cache.
        /// </summary>
        public async Task<FileManifest> Reload(string dirPath, string languageName = null)
        {
            _loadedFileManifestsDictionaries.Remove(dirPath);

            return await Lookup(dirPath, languageName);
        }

        /// <summary>
        /// Returns false when nothing was cached for this directory.
        /// </summary>
        public bool Unload(string dirPath)
        {
            return _loadedFileManifestsDictionaries.Remove(dirPath);
        }

        /// <summary>
        /// Returns the cached manifest for this directory and language, or else loads it. A null or
        /// empty language selects the platform default or first file.
        /// </summary>
        public async Task<FileManifest> Lookup(string dirPath, string languageName = null)
        {
            languageName = languageName ?? String.Empty;

            Dictionary<string, FileManifest> fileManifestDict;
            FileManifest existingFileManifest;
            if (_loadedFileManifestsDictionaries.TryGetValue(dirPath, out fileManifestDict))
            {
                // There is an existing filemanifest in the cache for this language
                if (fileManifestDict.TryGetValue(languageName, out existingFileManifest))
                {
                    return existingFileManifest;
                }

                // Remove the old dictionary so that it is overwritten below by the filemanifest we load
                if (fileManifestDict != null)
                {
                    // As a result, a directory caches only its most recently requested language.
                    // If the load below then fails, the directory is left with no entry at all.
                    _loadedFileManifestsDictionaries.Remove(dirPath);
                }
            }

            // Load up a new filemanifest if not in cache
            FileManifest fileManifest = await Load(dirPath, languageName);

            // A failed load is not cached, so the next Lookup tries to load again.
            if (fileManifest == null)
            {
                return null;
            }

            // Key - language; Value - file manifest
            var fileManifestsDict = new Dictionary<string, FileManifest>();
            fileManifestsDict.Add(languageName, fileManifest);
            _loadedFileManifestsDictionaries.Add(dirPath, fileManifestsDict);

            return fileManifest;
        }

        /// <summary>
        /// A path that does not end in the legacy name is treated as a directory and gets
        /// /filemanifest.xml appended, so per-language manifests are never written here. The
        /// manifest is serialized under a FileManifest root element.
        /// </summary>
        public async Task WriteFileManifest(string path, FileManifest fileManifest)
        {
            if (!Path.GetFileName(path).CaseInsensitiveEquals(OldFileManifestFileName))
            {
                path += "/"+OldFileManifestFileName;
            }

            if (await _fileSystemAccess.FileExists(path))
            {
                await _fileSystemAccess.DeleteFileAsync(path);
            }

            var xdoc = _serializationManager.SerializeToXml("FileManifest", fileManifest);

            await _fileSystemAccess.WriteAllTextAsync(path, xdoc.ToString());
        }

        // Always loads the old filemanifest.xml or null if it doesn't exist
        public async Task<FileManifest> LoadOldManifest(string dirPath)
        {
            // The legacy file must first appear in the Directory-based scan; only then does the
            // file system access layer decide between a local read and a download.
            var fileManifestPaths = GetFullPathsOfFileManifestsInDir(dirPath);
            if (fileManifestPaths.Count == 0)
            {
                return null;
            }

            var oldFileManifestPath = fileManifestPaths
                .Where(path => Path.GetFileName(path) == OldFileManifestFileName)
                .FirstOrDefault();

            if (string.IsNullOrEmpty(oldFileManifestPath))
            {
                return null;
            }

            // On WebGL, a scanned file that the access layer reports missing is downloaded from
            // dirPath combined with the legacy name.
            if (UnityPlatformHelper.IsWebGL && !await _fileSystemAccess.FileExists(oldFileManifestPath))
            {
                return await LoadRemote<FileManifest>(UrlUtil.Combine(dirPath, OldFileManifestFileName));
            }

            return await LoadLocal<FileManifest>(oldFileManifestPath);
        }

        /// <summary>
        /// Picks one manifest path and deserializes it. Returns null when the directory has no
        /// manifests, no file name matches the language, or parsing fails.
        /// </summary>
        async Task<FileManifest> Load(string dirPath, string languageName)
        {
            var fileManifestPaths = GetFullPathsOfFileManifestsInDir(dirPath);

            // Sorted with the default string comparer, so the fallback and language picks below do
            // not depend on file system listing order.
            var orderedFileManifestPaths = fileManifestPaths.OrderBy(name => name).ToList();

            if (orderedFileManifestPaths.Count == 0)
            {
                return null;
            }

            string fullFileManifestPath = "";

            if (string.IsNullOrEmpty(languageName))
            {
                var platform = _sceneSettings.Project.PublishPlatform;
                var defaultFileName = "filemanifest_" + platform + "_default.xml";
                var defaultPath = orderedFileManifestPaths
                    .Where(path => Path.GetFileName(path) == defaultFileName)
                    .FirstOrDefault();

                // Always the default file manifest as a fallback
                if (!String.IsNullOrEmpty(defaultPath))
                {
                    fullFileManifestPath = defaultPath;
                }
                else
                {
                    // With no default file present, the first sorted path is used, and that may be
                    // the legacy file.
                    fullFileManifestPath = orderedFileManifestPaths.First();
                }
            }
            else
            {
                foreach (var path in orderedFileManifestPaths)
                {
                    var fileNameWithExt = Path.GetFileName(path);
                    // The language is matched as a substring of the whole file name, not only its
                    // last segment, and the first sorted file that contains it wins. For language
                    // fr, filemanifest_WebGL_fr.xml matches.
                    if (!String.IsNullOrEmpty(fileNameWithExt) && fileNameWithExt.Contains(languageName) && fileNameWithExt.EndsWith(".xml"))
                    {
                        fullFileManifestPath = path;
                        break;
                    }
                }
            }

            // Reached only when a language was given and no file name contained it.
            if (string.IsNullOrEmpty(fullFileManifestPath))
            {
                return null;
            }

            // On WebGL, a file the access layer reports missing is downloaded instead of read
            // locally.
            if (UnityPlatformHelper.IsWebGL && !await _fileSystemAccess.FileExists(fullFileManifestPath))
            {
                return await LoadRemote<FileManifest>(UrlUtil.Combine(dirPath, OldFileManifestFileName));
            }

            return await LoadLocal<FileManifest>(fullFileManifestPath);
        }

        /// <summary>
        /// Catches every exception from the download, the parsing or the non-null assertion, logs
        /// it and returns default(T).
        /// </summary>
        async Task<T> LoadRemote<T>(string fullPath)
            where T : new()
        {
            T manifest = default(T);

            try
            {
                var xml = await _fileDownloadHelper.LoadTextFromFile(fullPath);

                manifest = _serializationManager.DeserializeFromXml<T>(xml);
                Assert.That(manifest != null);
            }
            catch (Exception e)
            {
                Log.Error("Unable to deserialize the filemanifest at '" + fullPath + "' - " + e.Message);
            }

            return manifest;
        }

        /// <summary>
        /// Unlike LoadRemote, only parsing and the assertion are guarded, so an exception from
        /// FileExists or from the read reaches the caller. A missing file is logged at Info level
        /// and yields default(T).
        /// </summary>
        async Task<T> LoadLocal<T>(string fullPath)
            where T : new()
        {
            T manifest = default(T);

            if (await _fileSystemAccess.FileExists(fullPath))
            {
                var xml = await _fileSystemAccess.ReadAllTextAsync(fullPath, CancellationToken.None);

                try
                {
                    manifest = _serializationManager.DeserializeFromXml<T>(xml);
                    Assert.That(manifest != null);
                }
                catch (Exception e)
                {
                    Log.Error("Unable to deserialize the filemanifest at '" + fullPath + "' - " + e.Message);
                }
            }
            else
            {
                Log.Info("Local filemanifest doesn't exist at '" + fullPath + "'");
            }

            return manifest;
        }

        /// <summary>
        /// Always returns a new object whose PathHashLookup is non-null. A missing or unparseable
        /// source gives an empty lookup rather than null.
        /// </summary>
        public async Task<ProductionHashes> LoadProductionHashes(string fullPath)
        {
            ProductionHashes productionHashes;
            if (UnityPlatformHelper.IsWebGL && !await _fileSystemAccess.FileExists(fullPath))
            {
                productionHashes = await LoadRemote<ProductionHashes>(fullPath);
            }
            else
            {
                productionHashes = await LoadLocal<ProductionHashes>(fullPath);
            }

            var result = new ProductionHashes()
            {
                PathHashLookup = new Dictionary<string, string>(),
            };

            if (productionHashes == null || productionHashes.PathHashLookup == null)
            {
                return result;
            }

            // Keys are rewritten with normalized separators. Keys that normalize to the same path
            // collapse into one entry, and the indexer lets the later one in enumeration order
            // win.
            foreach (var pathHashKeyValue in productionHashes.PathHashLookup)
            {
                result.PathHashLookup[PathUtil.NormalizeDirectorySeparators(pathHashKeyValue.Key)] = pathHashKeyValue.Value;
            }

            return result;
        }

        /// <summary>
        /// Unlike WriteFileManifest, the path is used exactly as given. Any existing file is
        /// deleted before the XML with a ProductionHashes root is written.
        /// </summary>
        public async Task WriteProductionHashes(string path, ProductionHashes productionHashes)
        {
            if (await _fileSystemAccess.FileExists(path))
            {
                await _fileSystemAccess.DeleteFileAsync(path);
            }

            var xdoc = _serializationManager.SerializeToXml("ProductionHashes", productionHashes);

            await _fileSystemAccess.WriteAllTextAsync(path, xdoc.ToString());
        }

        /// <summary>
        /// Normalizes the path to backslash separators, then scans fileManifest.Files in order and
        /// calls FindSource on each entry. Returns the first entry whose source ProjectPath
        /// PathComparer.Instance treats as equal, or logs at Info level and returns null when none
        /// match.
        /// </summary>
        public FileManifestEntry GetFileManifestEntry(FileManifest fileManifest, string localFilePath)
        {
            localFilePath = PathUtil.NormalizeDirectorySeparators(localFilePath, '\\');

            foreach (var entry in fileManifest.Files)
            {
                var source = fileManifest.FindSource(entry);

                if (PathComparer.Instance.Equals(source.ProjectPath, localFilePath))
                {
                    return entry;
                }
            }

            Log.Info("Failed to launch : Given file '" + localFilePath + "' is not an input or output path");
            return null;
        }
    }
}
