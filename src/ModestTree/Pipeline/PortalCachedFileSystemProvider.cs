/*
 * Presents the listing of one portal commit as a read-only tree whose lookups need no network.
 * RefreshContent must run before anything else: it fills _files and _directories, which every
 * lookup reads, and then hashes the folders from the deepest up. Existence, size, date, hash and
 * listing queries answer from those two maps alone. Only full paths and read streams reach the
 * portal, through GetSyncedPath and the sync cache. Meta files are ordinary entries of the
 * listing, found through PipelineUtil.GetMetaPath and hidden from folder listings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// One commit of a portal project, read only. An empty commit stands for the project's head.
    /// RefreshContent reads the commit's listing from the portal (each file's path, sha and size);
    /// a file's full path is a copy in the sync cache, keyed by its sha and fetched from the portal
    /// once, as GitFileSystemProvider does with the blobs of a repository.
    /// </summary>
    public class PortalCachedFileSystemProvider : IFileSystemProvider
    {
        readonly Guid _projectKey;
        /// <summary>
        /// Empty or null leaves the ?ref= part off both the listing URL and the file URLs.
        /// </summary>
        readonly string _commit;
        /// <summary>
        /// _remoteId, not _projectKey, names the project in every portal URL; _projectKey is only
        /// reported back through ProjectKey.
        /// </summary>
        readonly string _remoteId;
        readonly PortalCommunicationClient _remotePortal;
        readonly AssetSyncCache _syncCache;
        readonly IContentHashProvider _contentHashProvider;

        // The commit's files by path ('/' between folders), and its folders ("" is the root) with
        // their hashes.
        Dictionary<string, PortalCommunicationClient.PortalItem> _files;
        /// <summary>
        /// A folder's value stays null from RefreshContent's first loop until its second loop
        /// hashes it; FindHash reports such a null as "".
        /// </summary>
        Dictionary<string, string> _directories;

        public PortalCachedFileSystemProvider(
            Guid projectKey, string commit, string remoteId, PortalCommunicationClient remotePortal,
            AssetSyncCache syncCache, IContentHashProvider contentHashProvider)
        {
            _projectKey = projectKey;
            _commit = commit;
            _remoteId = remoteId;
            _remotePortal = remotePortal;
            _syncCache = syncCache;
            _contentHashProvider = contentHashProvider;
        }

        public Guid ProjectKey => _projectKey;
        public string Commit => _commit;
        public bool IsReadOnly => true;
        public ProjectProviderSource Source => ProjectProviderSource.PortalReadOnly;

        /// <summary>
        /// True only until the first RefreshContent; after that it stays false for the life of this
        /// object, so this check never asks for the listing again.
        /// </summary>
        public Task<bool> IsRefreshRequired(PipelineLog log, CancellationToken cancel)
        {
            return Task.FromResult(_files == null);
        }

        /// <summary>
        /// Folders are those the files' paths pass through; a folder's hash is over its entries'
        /// names and hashes, so it changes with what it holds.
        /// </summary>
        public async Task RefreshContent(PipelineLog log, CancellationToken cancel)
        {
            // An empty commit asks for the head by leaving ref off; any other commit is passed as
            // ref.
            var endpoint = string.IsNullOrEmpty(_commit)
                ? "projects/{0}/contents".Fmt(_remoteId)
                : "projects/{0}/contents?ref={1}".Fmt(_remoteId, _commit);
            var items = await _remotePortal.Get<PortalCommunicationClient.PortalItem[]>(
                log, cancel, "portal git listing", endpoint, false);

            var files = new Dictionary<string, PortalCommunicationClient.PortalItem>();
            // The root is seeded so that the parent walk below always stops at it.
            var directories = new Dictionary<string, string> { { "", null } };
            foreach (var item in items)
            {
                // Normalising the key lets later lookups pass back- or forward-slashed paths, with
                // or without outer slashes. A path listed twice keeps its last item.
                var path = ToKey(item.path);
                files[path] = item;
                // Walks up from the file's folder, adding each folder until it meets one already
                // known. For "a/b/c.txt" it adds "a/b" and "a", then stops at the root. Stopping
                // at a known folder is enough, because that folder's parents were added when it
                // was.
                for (var parent = ParentOf(path); !directories.ContainsKey(parent); parent = ParentOf(parent))
                {
                    directories.Add(parent, null);
                }
            }

            // The maps are published before hashing because GetContents and FindHash, used in the
            // loop below, read these fields.
            _files = files;
            _directories = directories;
            // Deepest folders come first, so a folder's child folders already hold their hashes
            // when it is hashed: "a/b" (2 parts) before "a" (1), and the root last at 0. ToArray
            // snapshots the keys because the loop writes to _directories.
            foreach (var directory in directories.Keys.OrderByDescending(cur => cur == "" ? 0 : cur.Split('/').Length).ToArray())
            {
                // Sorting children by name with PathComparer keeps the hash independent of
                // dictionary order. GetContents leaves out meta files and reserved names, so a
                // change to a meta file alone changes no folder's hash.
                var children = GetContents(directory).OrderBy(cur => Path.GetFileName(cur.LocalPath), PathComparer.Instance);
                _directories[directory] = await _contentHashProvider.CalculateDirectoryHash(
                    children, cur => Path.GetFileName(cur.LocalPath), cur => cur.Hash);
            }
        }

        /// <summary>
        /// Pushing, pulling, writing, copying, moving and deleting all throw NotSupportedException
        /// here, because the commit's content is only read.
        /// </summary>
        public Task PushChanges(PipelineLog log, CancellationToken cancel, string commitMessage)
        {
            throw new NotSupportedException();
        }

        public Task PullChanges(PipelineLog log, CancellationToken cancel)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Turns "\Assets\Tex\" into "Assets/Tex". Null and "/" both become "", the root key.
        /// </summary>
        static string ToKey(string path)
        {
            return (path ?? "").Replace('\\', '/').Trim('/');
        }

        /// <summary>
        /// Returns the text before the last slash: "a/b/c" gives "a/b", and a name with no slash
        /// gives the root "".
        /// </summary>
        static string ParentOf(string key)
        {
            var slash = key.LastIndexOf('/');
            return slash < 0 ? "" : key.Substring(0, slash);
        }

        /// <summary>
        /// Null when the commit has no file at the path. The Assert fails if RefreshContent has not
        /// run.
        /// </summary>
        PortalCommunicationClient.PortalItem FindFile(string path)
        {
            Assert.That(_files != null, "portal content is not refreshed");
            PortalCommunicationClient.PortalItem item;
            return _files.TryGetValue(ToKey(path), out item) ? item : null;
        }

        /// <summary>
        /// The meta file is looked up as a plain listing entry at the path PipelineUtil.GetMetaPath
        /// gives.
        /// </summary>
        PortalCommunicationClient.PortalItem FindMeta(string path, bool isDirectory)
        {
            return FindFile(PipelineUtil.GetMetaPath(path, isDirectory));
        }

        /// <summary>
        /// The hash of the folder or file at the path, or null when the commit has none.
        /// </summary>
        string FindHash(string path, bool isDirectory)
        {
            Assert.That(_directories != null, "portal content is not refreshed");
            string hash;
            if (isDirectory)
            {
                // A folder whose hash is not computed yet (only during RefreshContent) yields ""
                // rather than null, so it still counts as existing.
                return _directories.TryGetValue(ToKey(path), out hash) ? hash ?? "" : null;
            }

            // For a file, the portal's sha serves as the hash.
            return FindFile(path)?.sha;
        }

        public ContentProvider OpenPath(string path)
        {
            // The folder is tried first, so a path that names both a folder and a file opens as
            // the folder. The result is null only when neither exists.
            foreach (var isDirectory in new[] { true, false })
            {
                var hash = FindHash(path, isDirectory);
                if (hash != null)
                {
                    return new ContentProvider(this, path, isDirectory, hash);
                }
            }

            return null;
        }

        /// <summary>
        /// The maps are keyed by path only, so opening by hash is not offered.
        /// </summary>
        public ContentProvider OpenHash(string hash)
        {
            throw new NotSupportedException();
        }

        public ContentProvider OpenPath(string path, bool isDirectory)
        {
            // Unlike OpenPath(path), this never returns null: a missing entry gets the hash "".
            return new ContentProvider(this, path, isDirectory, FindHash(path, isDirectory) ?? "");
        }

        public ContentProvider OpenForCreate(string path, bool isDirectory)
        {
            throw new NotSupportedException();
        }

        public ContentProvider[] GetContents()
        {
            return GetContents("");
        }

        /// <summary>
        /// Directories first, then files; meta files and other reserved names are left out.
        /// </summary>
        public ContentProvider[] GetContents(string parentPath)
        {
            // Needs RefreshContent first, though unlike FindFile it reads the maps without an
            // assert. parentPath is normalised only for matching; the returned LocalPath keeps the
            // caller's form.
            var parent = ToKey(parentPath);
            var result = new List<ContentProvider>();

            foreach (var isDirectory in new[] { true, false })
            {
                // The root is left out of the folders: ParentOf("") is "", so the root would
                // otherwise list itself.
                var paths = isDirectory ? _directories.Keys.Where(cur => cur != "") : _files.Keys;
                // Every call scans all keys, so its cost grows with the whole commit, not with the
                // folder; RefreshContent calls this once per folder.
                foreach (var path in paths)
                {
                    var name = path.Substring(path.LastIndexOf('/') + 1);
                    if (ParentOf(path) == parent && !PipelineUtil.IsReservedPath(name))
                    {
                        // Path.Combine joins with the platform separator, so "a" and "b" give a\b
                        // on Windows. ToKey turns that back into "a/b" when the path is used for a
                        // lookup.
                        var localPath = string.IsNullOrEmpty(parentPath) ? name : Path.Combine(parentPath, name);
                        result.Add(new ContentProvider(this, localPath, isDirectory, FindHash(path, isDirectory) ?? ""));
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// For a folder, this is true for any folder in _directories, including one whose hash is
        /// still pending.
        /// </summary>
        public bool FileExists(string path, bool isDirectory)
        {
            return FindHash(path, isDirectory) != null;
        }

        public bool MetaExists(string path, bool isDirectory)
        {
            return FindMeta(path, isDirectory) != null;
        }

        public bool IsFileReadOnly(string path, bool isDirectory)
        {
            return true;
        }

        public bool IsMetaReadOnly(string path, bool isDirectory)
        {
            return true;
        }

        /// <summary>
        /// Folders have no size, and an absent file also gives null.
        /// </summary>
        public long? GetFileSize(string path, bool isDirectory)
        {
            return isDirectory ? null : FindFile(path)?.size;
        }

        public long? GetMetaSize(string path, bool isDirectory)
        {
            return FindMeta(path, isDirectory)?.size;
        }

        public DateTime? GetFileLastModified(string path, bool isDirectory)
        {
            return isDirectory ? null : FindFile(path)?.lastModified;
        }

        public DateTime? GetMetaLastModified(string path, bool isDirectory)
        {
            return FindMeta(path, isDirectory)?.lastModified;
        }

        /// <summary>
        /// A folder passes no item, so GetSyncedPath throws FileNotFoundException; only files have
        /// a full path.
        /// </summary>
        public Task<string> GetFileFullPath(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            return GetSyncedPath(log, cancel, path, isDirectory ? null : FindFile(path));
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        public async Task<Stream> GetFileReadStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            return File.OpenRead(await GetFileFullPath(log, cancel, path, isDirectory));
        }

        public Task<Stream> GetFileWriteStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            throw new NotSupportedException();
        }

        public Task<string> GetMetaFullPath(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            return GetSyncedPath(log, cancel, PipelineUtil.GetMetaPath(path, isDirectory), FindMeta(path, isDirectory));
        }

        public async Task<Stream> GetMetaReadStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            return File.OpenRead(await GetMetaFullPath(log, cancel, path, isDirectory));
        }

        public Task<Stream> GetMetaWriteStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Fetches the file of this commit into the sync cache unless a copy of its sha is there
        /// already.
        /// </summary>
        async Task<string> GetSyncedPath(PipelineLog log, CancellationToken cancel, string path, PortalCommunicationClient.PortalItem file)
        {
            if (file == null)
            {
                throw new FileNotFoundException("no file at this path in portal commit " + _commit, path);
            }

            // The cache key is the sha, so paths with equal content share one copy; the file name
            // goes along with it. The callback must write the content to fullPath.
            return await _syncCache.FindOrWrite(file.sha, Path.GetFileName(path), async fullPath =>
            {
                // Each path segment is escaped with Uri.EscapeDataString and rejoined with "/", so
                // folder slashes survive: "My Assets/a b.png" becomes "My%20Assets/a%20b.png".
                var url = "projects/{0}/contents/{1}".Fmt(_remoteId, string.Join("/", ToKey(file.path).Split('/').Select(Uri.EscapeDataString)));
                if (!string.IsNullOrEmpty(_commit))
                {
                    url += "?ref=" + _commit;
                }

                using (var readStream = await _remotePortal.GetFile(log, cancel, "file from portal", url))
                {
                    // A null stream aborts with PipelineException before any file is created at
                    // fullPath.
                    if (readStream == null)
                    {
                        throw new PipelineException("could not fetch '{0}' of portal project {1}".Fmt(file.path, _remoteId));
                    }

                    // FileMode.Create replaces anything already at fullPath, and FileShare.None
                    // keeps other openers out until the copy ends.
                    using (var writeStream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // Copies in 81920-byte chunks and stops when the token is cancelled.
                        await readStream.CopyToAsync(writeStream, 81920, cancel);
                    }
                }
            });
        }

        public Task CopyFile(PipelineLog log, CancellationToken cancel, string fromPath, string toPath, bool isDirectory)
        {
            throw new NotSupportedException();
        }

        public Task MoveFile(PipelineLog log, CancellationToken cancel, string fromPath, string toPath, bool isDirectory, bool overwrite)
        {
            throw new NotSupportedException();
        }

        public Task DeleteFile(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            throw new NotSupportedException();
        }

        public Task CopyMeta(PipelineLog log, CancellationToken cancel, string fromPath, string toPath, bool isDirectory)
        {
            throw new NotSupportedException();
        }

        public Task MoveMeta(PipelineLog log, CancellationToken cancel, string fromPath, string toPath, bool isDirectory, bool overwrite)
        {
            throw new NotSupportedException();
        }

        public Task DeleteMeta(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This object holds no handle or stream of its own, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
