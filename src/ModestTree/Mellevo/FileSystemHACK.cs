/*
 * Keeps an in-memory index of project files and folders, keyed by Guid and loaded from an IFileIo
 * backend. Reads, writes, moves and deletes go through that backend, and each result is then
 * patched into the index. The index must be loaded by WaitForCacheInitialize or
 * ForceUpdateCacheAsync first, since nearly every public member asserts it through
 * RequireCacheInitialized. Async work uses Unity-style coroutines: internal methods yield the
 * backend operation and then yield their result as the final value, which CoRoutine.Wrap exposes
 * as a typed enumerator. Static helpers define the path rules: forward slashes, no leading slash,
 * and folders ending with a slash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class FileSystemHACK
    {
        /// <summary>
        /// Backend that does the actual storage; every change to _cache mirrors an entry this
        /// backend returned.
        /// </summary>
        readonly IFileIo _fileIo;

        // Rx might be more appropriate, but it's not usable in webgl w/ il2cpp
        public event Action FileListingChanged = () => {};
        /// <summary>
        /// Both events start with an empty handler so they can be raised without a null check.
        /// CacheInitialized fires only after the first load; FileListingChanged fires on the first
        /// load and whenever keys or paths change.
        /// </summary>
        public event Action CacheInitialized = () => {};

        /// <summary>
        /// Null until the first UpdateCacheAsync completes; IsCacheInitialized and
        /// RequireCacheInitialized both test exactly that.
        /// </summary>
        Dictionary<Guid, FileSystemEntry> _cache;

        // We provide a subject interface to the file listing cache.
        readonly Subject _fileListingChangeStream = new Subject();
        /// <summary>
        /// Set while UpdateCacheAsync is fetching, so a concurrent call waits for the running fetch
        /// instead of starting a second one.
        /// </summary>
        bool _isUpdatingCache;

        [Inject]
        public FileSystemHACK(IFileIo fileIo)
        {
            _fileIo = fileIo;
        }

        public IFileIo FileIo
        {
            get
            {
                return _fileIo;
            }
        }

        /// <summary>
        /// Emits a Unit at the same moments FileListingChanged is raised.
        /// </summary>
        public IObservableRx<Unit> FileListingChangeStream
        {
            get
            {
                return _fileListingChangeStream;
            }
        }

        public bool IsCacheInitialized
        {
            get
            {
                return _cache != null;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return _fileIo.IsReadOnly;
            }
        }

        /// <summary>
        /// Returns the live value collection rather than a copy, so later cache changes show
        /// through it.
        /// </summary>
        public IEnumerable<FileSystemEntry> AllEntries
        {
            get
            {
                RequireCacheInitialized();
                return _cache.Values;
            }
        }

        public IEnumerable<FileSystemEntry> AllFiles
        {
            get
            {
                RequireCacheInitialized();
                // Folders are told apart only by FileType, so entries of type Unknown count as
                // files.
                return _cache.Values.Where(x => x.FileType != MtFileTypes.Folder);
            }
        }

        public IEnumerable<FileSystemEntry> AllFolders
        {
            get
            {
                RequireCacheInitialized();
                return _cache.Values.Where(x => x.FileType == MtFileTypes.Folder);
            }
        }

        public DateTime GetLastModifiedTimeUtc(Guid key)
        {
            RequireCacheInitialized();
            return GetEntry(key).LastModified;
        }

        public DateTime GetLastModifiedTimeUtc(string projectPath)
        {
            RequireCacheInitialized();
            return GetEntry(projectPath).LastModified;
        }

        /// <summary>
        /// skipExistsCheck stays false here, so no placeholder is made and the answer reflects the
        /// cache alone.
        /// </summary>
        public bool HasFile(Guid key)
        {
            RequireCacheInitialized();
            return TryGetEntry(key) != null;
        }

        /// <summary>
        /// There is no explicit RequireCacheInitialized here, but GetEntry asserts it anyway. With
        /// skipExistsCheck, a key missing from the cache still produces a placeholder entry for the
        /// backend to resolve.
        /// </summary>
        public string GetUrl(Guid key, bool skipExistsCheck = false)
        {
            return _fileIo.GetUrl(GetEntry(key, skipExistsCheck));
        }

        public bool HasFile(string projectPath)
        {
            RequireCacheInitialized();
            return TryGetEntry(projectPath) != null;
        }

        public IEnumerator<string> GetUrlAsync(Guid key, bool skipExistsCheck = false)
        {
            RequireCacheInitialized();
            return _fileIo.GetUrlAsync(GetEntry(key, skipExistsCheck));
        }

        public IEnumerator<AssetBundle> ReadAssetBundle(string projectPath)
        {
            RequireCacheInitialized();
            return _fileIo.ReadAssetBundleAsync(GetEntry(projectPath));
        }

        public IEnumerator<AssetBundle> ReadAssetBundle(Guid key, bool skipExistsCheck = false)
        {
            RequireCacheInitialized();
            return _fileIo.ReadAssetBundleAsync(GetEntry(key, skipExistsCheck));
        }

        public IEnumerator<WWW> ReadAssetAsync(string projectPath)
        {
            RequireCacheInitialized();
            return _fileIo.ReadAssetAsync(GetEntry(projectPath));
        }

        public IEnumerator<WWW> ReadAssetAsync(Guid key, bool skipExistsCheck = false)
        {
            RequireCacheInitialized();
            return _fileIo.ReadAssetAsync(GetEntry(key, skipExistsCheck));
        }

        /// <summary>
        /// The inner coroutine yields the backend read and then its value; the wrapper exposes that
        /// last value as the string.
        /// </summary>
        public IEnumerator<string> ReadTextAsync(string projectPath)
        {
            RequireCacheInitialized();
            return CoRoutine.Wrap<string>(ReadAsyncInternal(GetEntry(projectPath), FileModes.Text));
        }

        public IEnumerator<string> ReadTextAsync(Guid key)
        {
            RequireCacheInitialized();
            return CoRoutine.Wrap<string>(ReadAsyncInternal(GetEntry(key), FileModes.Text));
        }

        public IEnumerator<byte[]> ReadBinaryAsync(string projectPath)
        {
            RequireCacheInitialized();
            return CoRoutine.Wrap<byte[]>(ReadAsyncInternal(GetEntry(projectPath), FileModes.Binary));
        }

        public IEnumerator<byte[]> ReadBinaryAsync(Guid key)
        {
            RequireCacheInitialized();
            return CoRoutine.Wrap<byte[]>(ReadAsyncInternal(GetEntry(key), FileModes.Binary));
        }

        public IEnumerator<FileSystemEntry> CreateFolderAsync(string projectPath)
        {
            RequireCacheInitialized();
            return CoRoutine.Wrap<FileSystemEntry>(CreateFolderInternalAsync(projectPath));
        }

        /// <summary>
        /// Writing by key requires the entry to already exist; only the path overloads can create a
        /// new file.
        /// </summary>
        public IEnumerator<FileSystemEntry> WriteTextAsync(Guid key, string value)
        {
            RequireCacheInitialized();
            return CoRoutine.Wrap<FileSystemEntry>(WriteInternalByKeyAsync(key, ConvertTextToBinary(value)));
        }

        /// <summary>
        /// Text is reduced to \n line endings and UTF-8 encoded, then takes the same write path as
        /// binary data.
        /// </summary>
        public IEnumerator<FileSystemEntry> WriteTextAsync(string projectPath, string value)
        {
            RequireCacheInitialized();
            return CoRoutine.Wrap<FileSystemEntry>(WriteInternalByPathAsync(projectPath, ConvertTextToBinary(value)));
        }

        public IEnumerator<FileSystemEntry> WriteBinaryAsync(Guid key, byte[] value)
        {
            RequireCacheInitialized();
            return CoRoutine.Wrap<FileSystemEntry>(WriteInternalByKeyAsync(key, value));
        }

        public IEnumerator<FileSystemEntry> WriteBinaryAsync(string projectPath, byte[] value)
        {
            RequireCacheInitialized();
            return CoRoutine.Wrap<FileSystemEntry>(WriteInternalByPathAsync(projectPath, value));
        }

        /// <summary>
        /// Reloads the whole listing from the backend even when the cache is already loaded, unlike
        /// WaitForCacheInitialize.
        /// </summary>
        public IEnumerator ForceUpdateCacheAsync()
        {
            return UpdateCacheAsync();
        }

        /// <summary>
        /// Asks the backend directly rather than the cache, pumping its enumerator once per frame
        /// until it finishes. The result is yielded last and is not stored in the cache.
        /// </summary>
        public IEnumerator<FileSystemEntry> TryGetGeneratedEntry(Guid key)
        {
            RequireCacheInitialized();

            var getEntry = _fileIo.FindEntry(key);
            while (getEntry.Pump())
            {
                yield return null;
            }

            yield return getEntry.Current;
        }

        /// <summary>
        /// A missing key is logged as an error and null is returned, whereas the path overload
        /// fails an assertion.
        /// </summary>
        public FileSystemEntry GetEntry(Guid key, bool skipExistsCheck = false)
        {
            RequireCacheInitialized();

            var result = TryGetEntry(key, skipExistsCheck);

            if (result == null)
            {
                Log.Error("Could not find file in cache with key '{0}'", key);
            }

            return result;
        }

        public FileSystemEntry GetEntry(string projectPath, bool skipExistsCheck = false)
        {
            RequireCacheInitialized();

            var result = TryGetEntry(projectPath, skipExistsCheck);

            Assert.IsNotNull(result, "Could not find file in cache with path '{0}'", projectPath);

            return result;
        }

        /// <summary>
        /// With skipExistsCheck, a missing key gives a throwaway entry with that key, no path,
        /// Unknown type, the current UTC time and a zero final field; it is never added to the
        /// cache.
        /// </summary>
        public FileSystemEntry TryGetEntry(Guid key, bool skipExistsCheck = false)
        {
            RequireCacheInitialized();

            var result = _cache.TryGetValue(key);

            if (skipExistsCheck && result == null)
            {
                result = new FileSystemEntry(key, null, MtFileTypes.Unknown, null, DateTime.UtcNow, 0);
            }

            return result;
        }

        /// <summary>
        /// Scans every entry and matches paths ignoring case, returning the first hit, so
        /// 'Models/A' finds an entry stored as 'models/a'. The placeholder for a missing path
        /// carries the path but Guid.Empty as its key.
        /// </summary>
        public FileSystemEntry TryGetEntry(string projectPath, bool skipExistsCheck = false)
        {
            RequireCacheInitialized();

            var entry = _cache.Values.Where(x => string.Equals(x.ProjectPath, projectPath, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            if (skipExistsCheck && entry == null)
            {
                entry = new FileSystemEntry(Guid.Empty, null, MtFileTypes.Unknown, projectPath, DateTime.UtcNow, 0);
            }

            return entry;
        }

        /// <summary>
        /// Selects which backend read ReadAsyncInternal calls.
        /// </summary>
        enum FileModes
        {
            Text,
            Binary
        }

        public void RequireCacheInitialized()
        {
            Assert.IsNotNull(_cache, "File system cache has not finished initializing");
        }

        /// <summary>
        /// Loads only when nothing is loaded yet; if a load is already running, UpdateCacheAsync
        /// waits for that one to end.
        /// </summary>
        public IEnumerator WaitForCacheInitialize()
        {
            if (_cache == null)
            {
                yield return UpdateCacheAsync();
            }
        }

        public string GetProjectPath(Guid key)
        {
            RequireCacheInitialized();
            return GetEntry(key).ProjectPath;
        }

        /// <summary>
        /// The entry is looked up before the returned coroutine starts, so a missing key or path is
        /// reported at call time.
        /// </summary>
        public IEnumerator MoveAsync(Guid key, String newProjectPath)
        {
            RequireCacheInitialized();
            return MoveInternalAsync(GetEntry(key), newProjectPath);
        }

        public IEnumerator MoveAsync(String existingProjectPath, String newProjectPath)
        {
            RequireCacheInitialized();
            return MoveInternalAsync(GetEntry(existingProjectPath), newProjectPath);
        }

        public IEnumerator DeleteAsync(string projectPath)
        {
            RequireCacheInitialized();
            return DeleteInternalAsync(GetEntry(projectPath));
        }

        public IEnumerator DeleteAsync(Guid key)
        {
            RequireCacheInitialized();
            return DeleteInternalAsync(GetEntry(key));
        }

        /// <summary>
        /// Builds a fresh dictionary from the backend's full listing and swaps it in whole, so
        /// readers never see a half-built index.
        /// </summary>
        IEnumerator UpdateCacheAsync()
        {
            // A second caller waits one frame at a time until the running fetch ends, then returns
            // without fetching again and relies on the first caller's result.
            if (_isUpdatingCache)
            {
                // Can't use UnityFuture here since it uses the cache in its implementation to load it from the file system etc.
                while (_isUpdatingCache)
                {
                    yield return null;
                }

                yield break;
            }

            Assert.That(!_isUpdatingCache);
            _isUpdatingCache = true;

            var entries = _fileIo.FindAllEntriesAsync();

            // Yielding the backend enumerator lets the coroutine runner drive it to completion
            // before Current is read.
            yield return entries;

            var oldCache = _cache;

            // A null result from the backend is treated as an empty listing, not as a failure.
            if (entries.Current == null)
            {
                _cache = new Dictionary<Guid, FileSystemEntry>();
            }
            else
            {
                var newCache = new Dictionary<Guid, FileSystemEntry>();

                foreach (var entry in entries.Current)
                {
                    // On duplicate keys the first entry returned by the backend wins and later
                    // ones are dropped.
                    if (!newCache.ContainsKey(entry.Key))
                    {
                        newCache.Add(entry.Key, entry);
                    }
                }

                _cache = newCache;
            }

            // Every loaded entry must pass ValidateEntry's key and path rules.
            foreach (var entry in _cache.Values)
            {
                ValidateEntry(entry);
            }

            // The flag is cleared before the events fire, so a handler can start another update
            // without waiting on this one.
            _isUpdatingCache = false;

            if (oldCache == null)
            {
                CacheInitialized();
            }

            // The first load always counts as a listing change; later loads notify only when
            // HasFileListingChanged finds a difference.
            if (oldCache == null || HasFileListingChanged(oldCache, _cache))
            {
                TriggerFileListingChangedEvent();
            }
        }

        /// <summary>
        /// Raises the event and the Rx subject together, so both kinds of subscriber get the same
        /// notifications.
        /// </summary>
        void TriggerFileListingChangedEvent()
        {
            FileListingChanged();
            _fileListingChangeStream.OnNext();
        }

        /// <summary>
        /// Compares only keys and paths, so a rewritten file that keeps its key and path counts as
        /// unchanged. E.g. with equal counts, key K mapped to 'a/x' in cache1 and to 'a/y' in
        /// cache2 returns true.
        /// </summary>
        static bool HasFileListingChanged(
            Dictionary<Guid, FileSystemEntry> cache1, Dictionary<Guid, FileSystemEntry> cache2)
        {
            // Equal counts plus every cache1 key being present in cache2 means the key sets are
            // equal, so no reverse pass is needed.
            if (cache1.Count != cache2.Count)
            {
                return true;
            }

            foreach (var entry1 in cache1)
            {
                var projectPath1 = entry1.Value;

                FileSystemEntry projectPath2;

                if (!cache2.TryGetValue(entry1.Key, out projectPath2))
                {
                    return true;
                }

                // Paths are compared case-sensitively here, so a rename that only changes case
                // counts as a change.
                if (projectPath1.ProjectPath != projectPath2.ProjectPath)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An entry may lack a path; only a non-empty key is always required.
        /// </summary>
        void ValidateEntry(FileSystemEntry entry)
        {
            Assert.That(entry.Key != Guid.Empty);

            if (entry.ProjectPath != null)
            {
                Assert.That(IsValidProjectPath(entry.ProjectPath, entry.IsFolder), "Found invalid path '{0}'", entry.ProjectPath);
                Assert.That(!entry.ProjectPath.StartsWith(PathSeparator));
            }
        }

        /// <summary>
        /// Paths always use forward slashes, whatever the platform.
        /// </summary>
        public const string PathSeparator = "/";
        /// <summary>
        /// Backslash, asterisk, quote, question mark, colon, angle brackets and pipe are rejected
        /// in both names and paths.
        /// </summary>
        public const string InvalidCharacters = "\\*\"?:<>|";

        /// <summary>
        /// Checks a single name segment. Besides the shared invalid characters it rejects the
        /// separator and any dot, so 'Scene1' passes but 'scene.txt' fails.
        /// </summary>
        public static bool IsValidFileName(string name)
        {
            foreach (var badChar in InvalidCharacters)
            {
                if (name.Contains(badChar))
                {
                    return false;
                }
            }

            if (name.Contains(PathSeparator))
            {
                return false;
            }

            // No '.' yet since this is going into a web db
            if (name.Contains("."))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks a whole relative path. 'Models/' is a valid folder and 'Models/tree' a valid
        /// file. '/Models/', 'a//b' and 'a/../b' fail, and so does 'Models/' when checked as a
        /// file.
        /// </summary>
        public static bool IsValidProjectPath(string projectPath, bool isFolder)
        {
            if (projectPath.Length == 0)
            {
                return false;
            }

            foreach (var badChar in InvalidCharacters)
            {
                if (projectPath.Contains(badChar))
                {
                    return false;
                }
            }

            if (projectPath.StartsWith(PathSeparator))
            {
                return false;
            }

            if (projectPath.Contains(PathSeparator + PathSeparator))
            {
                return false;
            }

            // Rejects any segment that ends in a dot before a separator, which covers both './'
            // and '../'.
            if (projectPath.Contains("./"))
            {
                return false;
            }

            if (isFolder)
            {
                if (!projectPath.EndsWith(PathSeparator))
                {
                    return false;
                }
            }
            else
            {
                if (projectPath.EndsWith(PathSeparator))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the parent folder with its trailing separator. For a folder path the search
        /// starts before its own trailing slash. E.g. 'a/b/c.txt' gives 'a/b/', the folder 'a/b/'
        /// gives 'a/', and 'c.txt' gives the empty string.
        /// </summary>
        public static string GetContainingFolder(string projectPath)
        {
            var lastIndex = projectPath.LastIndexOf(PathSeparator,
                projectPath.EndsWith(PathSeparator) ? projectPath.Length - 2 : projectPath.Length);

            if (lastIndex < 0)
            {
                return "";
            }
            else
            {
                return projectPath.Substring(0, lastIndex + 1);
            }
        }

        /// <summary>
        /// Looks for a dot only in the last segment, searching back from the end to the last
        /// separator, and returns it with the dot. For 'a/b.c/d.txt' the search covers indexes 10
        /// down to 5 and finds '.txt'. For 'a/b.c/d' it covers only 'd' and its separator, so the
        /// result is empty.
        /// </summary>
        public static string GetExtension(string projectPath)
        {
            var lastIndex = projectPath.LastIndexOf(PathSeparator);

            if (lastIndex < 0)
            {
                lastIndex = 0;
            }

            var extensionIndex = projectPath.LastIndexOf('.', projectPath.Length - 1, projectPath.Length - lastIndex);

            if (extensionIndex < 0)
            {
                return "";
            }

            return projectPath.Substring(extensionIndex);
        }

        /// <summary>
        /// Returns the last segment and keeps a folder's trailing separator. E.g. 'a/b/c.txt' gives
        /// 'c.txt', 'a/b/' gives 'b/', and a path with no separator is returned whole.
        /// </summary>
        public static string GetFilename(string projectPath)
        {
            var lastIndex = projectPath.LastIndexOf(PathSeparator,
                projectPath.EndsWith(PathSeparator) ? projectPath.Length - 2 : projectPath.Length);

            if (lastIndex < 0)
            {
                return projectPath;
            }

            return projectPath.Substring(lastIndex + 1);
        }

        /// <summary>
        /// The backend does the move and must return exactly the old entry with the new path, or an
        /// exception is thrown. The cache is then patched in place rather than reloaded.
        /// </summary>
        IEnumerator MoveInternalAsync(FileSystemEntry existingEntry, String newProjectPath)
        {
            Assert.That(
                IsValidProjectPath(newProjectPath, existingEntry.IsFolder),
                "Invalid new project path given '{0}'", newProjectPath);

            // Do nothing on case insensitve identity move (maybe should throw error?)
            if (existingEntry.ProjectPath.CaseInsensitiveEquals(newProjectPath))
            {
                // No backend call is made and no listing event is raised in this case.
                yield break;
            }

            var genericMover = _fileIo.MoveAsync(existingEntry, newProjectPath);

            yield return genericMover;

            var actual = genericMover.Current;

            // The moved entry must still be cached under its original key before it is replaced.
            Assert.That(_cache.ContainsKey(existingEntry.Key));

            var expected = existingEntry.ChangePath(newProjectPath);

            if (!actual.Equals(expected))
            {
                throw Assert.CreateException(
                    "Expected '{0}' but found '{1}'".Fmt(expected.ToStringReflection(), actual.ToStringReflection()));
            }

            ValidateEntry(actual);
            _cache[actual.Key] = actual;

            // Children are found by prefix on the old path and rebuilt as the new folder path plus
            // the remainder: moving 'a/' to 'b/' turns 'a/x/y.txt' into 'b/x/y.txt'. Except keeps
            // the moved folder out of that set when the new path lies under the old one. ToList
            // fills the list before the dictionary is changed.
            if (actual.IsFolder)
            {
                // Need to also replace all child files and folders
                var newEntries = _cache.Values
                    .Where(x => x.ProjectPath.StartsWith(existingEntry.ProjectPath))
                    .Except(actual)
                    .ToList();

                foreach (var entry in newEntries)
                {
                    _cache[entry.Key] = entry.ChangePath(
                        actual.ProjectPath + entry.ProjectPath.Substring(existingEntry.ProjectPath.Length));
                }
            }

            // One notification covers the folder and all its rewritten children.
            TriggerFileListingChangedEvent();
        }

        /// <summary>
        /// The backend delete runs first; the cache changes only after it completes.
        /// </summary>
        IEnumerator DeleteInternalAsync(FileSystemEntry entry)
        {
            yield return _fileIo.DeleteAsync(entry);

            // For a folder, every cached entry whose path starts with the folder path is removed
            // as well. OrderByDescending buffers the matches before the loop starts removing from
            // the dictionary.
            if (entry.FileType == MtFileTypes.Folder)
            {
                // Delete all child assets in cache as well
                foreach (var childEntry in _cache.Values.Except(entry)
                    .Where(x => x.ProjectPath.StartsWith(entry.ProjectPath))
                    .OrderByDescending(x => x.ProjectPath))
                {
                    _cache.RemoveWithConfirm(childEntry.Key);
                }
            }

            // The entry itself is removed last, after any children.
            _cache.RemoveWithConfirm(entry.Key);
            TriggerFileListingChangedEvent();
        }

        /// <summary>
        /// A key lookup never takes the create path, so the entry must already be cached. The
        /// nested runner's final value is yielded again as this coroutine's result.
        /// </summary>
        IEnumerator WriteInternalByKeyAsync(Guid key, byte[] value)
        {
            var existingEntry = GetEntry(key);

            var runner = WriteExistingAsync(existingEntry, value);
            yield return runner;

            Assert.IsNotNull(runner.Current);
            yield return runner.Current;
        }

        /// <summary>
        /// An existing entry at the path is returned without calling the backend, but it must be a
        /// folder.
        /// </summary>
        IEnumerator CreateFolderInternalAsync(String projectPath)
        {
            Assert.That(IsValidProjectPath(projectPath, true), "Invalid folder path '{0}'", projectPath);

            var existingEntry = TryGetEntry(projectPath);

            if (existingEntry != null)
            {
                Assert.IsEqual(existingEntry.FileType, MtFileTypes.Folder);
                // Return path as a convenience to our caller
                yield return existingEntry;
                yield break;
            }

            var creator = _fileIo.CreateFolder(projectPath);

            yield return creator;

            var newFolder = creator.Current;

            Assert.IsNotNull(newFolder);
            Assert.IsEqual(projectPath, newFolder.ProjectPath);
            Assert.IsEqual(newFolder.FileType, MtFileTypes.Folder);
            Assert.That(newFolder.Key != Guid.Empty);
            // The backend must keep the requested path and folder type and assign a non-empty key
            // that is not yet cached.
            Assert.That(!_cache.ContainsKey(newFolder.Key));

            ValidateEntry(newFolder);
            _cache.Add(newFolder.Key, newFolder);
            TriggerFileListingChangedEvent();

            Log.Info("Created new folder with path '{0}'", newFolder.ProjectPath);

            yield return newFolder;
        }

        /// <summary>
        /// A case-insensitive path lookup decides between creating and overwriting; meta reaches
        /// only the create path.
        /// </summary>
        IEnumerator WriteInternalByPathAsync(string projectPath, byte[] value, byte[] meta = null)
        {
            var existingEntry = TryGetEntry(projectPath);

            IEnumerator runner;

            if (existingEntry == null)
            {
                runner = WriteNewAsync(projectPath, value, meta);
            }
            else
            {
                runner = WriteExistingAsync(existingEntry, value);
            }

            yield return runner;

            Assert.IsNotNull(runner.Current);
            yield return runner.Current;
        }

        IEnumerator WriteNewAsync(string projectPath, byte[] value, byte[] meta = null)
        {
            // The entry sent to the backend has Guid.Empty as its key and a type derived from the
            // path. The backend assigns the real key, which must be non-empty, and must return the
            // path and type unchanged.
            var desiredEntry = new FileSystemEntry(Guid.Empty, null, projectPath.GetFileType(), projectPath);

            var creator = _fileIo.WriteAsync(desiredEntry, value, meta);

            yield return creator;

            var newEntry = creator.Current;

            Assert.IsNotNull(newEntry);
            Assert.IsEqual(desiredEntry.ProjectPath, newEntry.ProjectPath);
            Assert.IsEqual(desiredEntry.FileType, newEntry.FileType);
            Assert.That(newEntry.Key != Guid.Empty);

            ValidateEntry(newEntry);
            // Indexer assignment rather than Add, so a returned key that is already cached
            // replaces that entry.
            _cache[newEntry.Key] = newEntry;
            TriggerFileListingChangedEvent();

            Log.Info("Saved new file to path '{0}'", newEntry.ProjectPath);
            yield return newEntry;
        }

        /// <summary>
        /// Overwriting must keep key, path and type, so the listing stays the same and no listing
        /// event is raised; only the cached entry object is replaced.
        /// </summary>
        IEnumerator WriteExistingAsync(FileSystemEntry existingEntry, byte[] value)
        {
            var creator = _fileIo.WriteAsync(existingEntry, value);

            yield return creator;

            var resultEntry = creator.Current;

            Assert.IsNotNull(resultEntry);
            Assert.IsEqual(existingEntry.ProjectPath, resultEntry.ProjectPath);
            Assert.IsEqual(existingEntry.FileType, resultEntry.FileType);
            Assert.IsEqual(existingEntry.Key, resultEntry.Key);
            Assert.That(_cache.ContainsKey(resultEntry.Key));

            ValidateEntry(resultEntry);
            _cache[resultEntry.Key] = resultEntry;
            Log.Info("Changed file at path '{0}'", resultEntry.ProjectPath);
            yield return resultEntry;
        }

        IEnumerator GetEntryAsyncInternal(string projectPath)
        {
            var existingEntry = TryGetEntry(projectPath);

            Assert.IsNotNull(existingEntry, "Could not find file entry for path '{0}'", projectPath);

            yield return existingEntry;
        }

        IEnumerator GetEntryAsyncInternal(Guid key)
        {
            var existingEntry = TryGetEntry(key);

            Assert.IsNotNull(existingEntry, "Could not find file entry for key '{0}'", key);

            yield return existingEntry;
        }

        /// <summary>
        /// Both branches yield the backend operation and then its Current value as the final
        /// result; the wrapped caller takes that value as the text or the bytes.
        /// </summary>
        IEnumerator ReadAsyncInternal(FileSystemEntry existingEntry, FileModes mode)
        {
            switch (mode)
            {
                case FileModes.Text:
                {
                    var rawData = _fileIo.ReadTextAsync(existingEntry);

                    yield return rawData;

                    yield return rawData.Current;
                    break;
                }
                case FileModes.Binary:
                {
                    var rawData = _fileIo.ReadAsync(existingEntry);

                    yield return rawData;

                    yield return rawData.Current;
                    break;
                }
            }
        }

        /// <summary>
        /// Unlike the public lookups, these first make sure the cache is loaded and then yield the
        /// lookup result, which may be null.
        /// </summary>
        IEnumerator TryGetEntryAsyncInternal(string projectPath)
        {
            yield return WaitForCacheInitialize();

            yield return TryGetEntry(projectPath);
        }

        IEnumerator TryGetEntryAsyncInternal(Guid key)
        {
            yield return WaitForCacheInitialize();

            yield return TryGetEntry(key);
        }

        /// <summary>
        /// E.g. 'a\r\nb' becomes the three bytes of 'a\nb'; a lone '\r' is left as it is.
        /// </summary>
        byte[] ConvertTextToBinary(string value)
        {
            // Convert to \n line endings (for collada projects at least)
            return Encoding.UTF8.GetBytes(value.Replace("\r\n", "\n"));
        }

        /// <summary>
        /// Decodes as UTF-8 through a StreamReader, which also honours a leading byte order mark.
        /// </summary>
        string ConvertBinaryToText(byte[] value)
        {
            using (var stream = new MemoryStream(value))
            {
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
