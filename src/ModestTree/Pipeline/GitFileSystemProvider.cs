/*
 * Implements the file-system provider contract over one LibGit2Sharp commit. RefreshContent must
 * run first to pin the commit. After that, every lookup walks that commit's tree by path, and
 * reads either stream a blob directly or write it out through the sync cache. Paths may use
 * backslashes and are converted to git's forward-slash form at lookup. Every write, copy, move and
 * delete throws NotSupportedException, and every file and meta file reports as read-only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LibGit2Sharp;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// A project's content as it stands at one commit of a git repository, read-only. An empty
    /// commit stands for the head of the checked-out branch; RefreshContent resolves it. Files are
    /// read from their blobs; a full path is a copy in the sync cache, keyed by the blob's hash, so
    /// each version of a file is written out once. The repository belongs to the caller.
    /// </summary>
    public class GitFileSystemProvider : IFileSystemProvider
    {
        readonly Guid _projectKey;
        readonly Repository _repository;
        readonly string _commit;
        readonly AssetSyncCache _syncCache;

        /// <summary>
        /// Null until RefreshContent runs. RootTree asserts on it, and IsRefreshRequired stays true
        /// while it is null.
        /// </summary>
        Commit _resolvedCommit;

        public GitFileSystemProvider(
            Guid projectKey, Repository repository, string commit,
            AssetSyncCache syncCache, IContentHashProvider contentHashProvider)
        {
            _projectKey = projectKey;
            _repository = repository;
            _commit = commit;
            _syncCache = syncCache;
        }

        public Guid ProjectKey => _projectKey;
        /// <summary>
        /// Before a refresh this gives the configured commit string. Afterwards it gives the full
        /// SHA of the resolved commit.
        /// </summary>
        public string Commit => _resolvedCommit?.Sha ?? _commit;
        public bool IsReadOnly => true;
        public ProjectProviderSource Source => ProjectProviderSource.GitReadOnly;

        public Task<bool> IsRefreshRequired(PipelineLog log, CancellationToken cancel)
        {
            // Once a commit is resolved, a refresh is needed again only when the caller forces
            // one.
            return Task.FromResult(_resolvedCommit == null);
        }

        public Task RefreshContent(PipelineLog log, CancellationToken cancel)
        {
            // For an empty commit, Head.Tip is read at the moment of each call, so a forced
            // refresh can move to a newer tip of the branch.
            _resolvedCommit = string.IsNullOrEmpty(_commit)
                ? _repository.Head.Tip
                : _repository.Lookup<Commit>(_commit);

            // Either lookup can come back null. This turns that case into a PipelineException
            // naming the requested commit and project.
            if (_resolvedCommit == null)
            {
                throw new PipelineException(
                    "commit '{0}' not found in the repository of project {1}".Fmt(_commit, _projectKey));
            }

            return Task.CompletedTask;
        }

        public Task PushChanges(PipelineLog log, CancellationToken cancel, string commitMessage)
        {
            throw new NotSupportedException();
        }

        public Task PullChanges(PipelineLog log, CancellationToken cancel)
        {
            throw new NotSupportedException();
        }

        Tree RootTree
        {
            get
            {
                // Every path lookup goes through here, so any file query made before
                // RefreshContent fails this assertion instead of reporting a missing file.
                Assert.That(_resolvedCommit != null, "git content is not refreshed");
                return _resolvedCommit.Tree;
            }
        }

        /// <summary>
        /// The object at a path of the commit ("" is the root), or null.
        /// </summary>
        GitObject Find(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return RootTree;
            }

            // The tree indexer takes a slash-separated relative path, so backslashes are converted
            // first. A path not in the tree gives a null entry and so a null result.
            return RootTree[path.Replace('\\', '/')]?.Target;
        }

        GitObject Find(string path, bool isDirectory)
        {
            var target = Find(path);
            // A path of the wrong kind counts as missing. Asking for a directory at a file's path
            // gives null.
            return (isDirectory ? target is Tree : target is Blob) ? target : null;
        }

        Blob FindMeta(string path, bool isDirectory)
        {
            // The meta path from PipelineUtil is looked up like any other path, and only a blob
            // counts as a meta file.
            return Find(PipelineUtil.GetMetaPath(path, isDirectory)) as Blob;
        }

        public ContentProvider OpenPath(string path)
        {
            var target = Find(path);

            if (target == null)
            {
                return null;
            }

            // The kind comes from the object found, not from the caller, and the object's SHA
            // becomes the provider's hash.
            return new ContentProvider(this, path, target is Tree, target.Sha);
        }

        public ContentProvider OpenHash(string hash)
        {
            throw new NotSupportedException();
        }

        public ContentProvider OpenPath(string path, bool isDirectory)
        {
            // Unlike the one-argument overload, this never returns null. A missing path, or a path
            // of the wrong kind, gives a provider with an empty hash string.
            return new ContentProvider(this, path, isDirectory, Find(path, isDirectory)?.Sha ?? "");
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
            var result = new List<ContentProvider>();
            // A parent that is missing or is a file gives an empty array, not an error.
            var tree = Find(parentPath, true) as Tree;

            if (tree != null)
            {
                // Two passes over the same tree put all subdirectories before all files, each
                // group in the tree's own entry order.
                foreach (var isDirectory in new[] { true, false })
                {
                    foreach (var entry in tree)
                    {
                        if ((entry.TargetType == TreeEntryTargetType.Tree) == isDirectory &&
                            !PipelineUtil.IsReservedPath(entry.Name))
                        {
                            // Children of the root get their bare names. Deeper children are
                            // joined with the platform separator, which Find converts back to
                            // slashes.
                            var localPath = string.IsNullOrEmpty(parentPath) ? entry.Name : Path.Combine(parentPath, entry.Name);
                            result.Add(new ContentProvider(this, localPath, isDirectory, entry.Target.Sha));
                        }
                    }
                }
            }

            return result.ToArray();
        }

        public bool FileExists(string path, bool isDirectory)
        {
            return Find(path, isDirectory) != null;
        }

        public bool MetaExists(string path, bool isDirectory)
        {
            return FindMeta(path, isDirectory) != null;
        }

        public bool IsFileReadOnly(string path, bool isDirectory)
        {
            // The answer is true for any path, whether or not it exists.
            return true;
        }

        public bool IsMetaReadOnly(string path, bool isDirectory)
        {
            return true;
        }

        public long? GetFileSize(string path, bool isDirectory)
        {
            // A directory never gets a size. Asking with isDirectory true gives a Tree or null,
            // and the Blob cast turns either into null.
            return (Find(path, isDirectory) as Blob)?.Size;
        }

        public long? GetMetaSize(string path, bool isDirectory)
        {
            return FindMeta(path, isDirectory)?.Size;
        }

        /// <summary>
        /// Everything in a commit is as old as the commit.
        /// </summary>
        public DateTime? GetFileLastModified(string path, bool isDirectory)
        {
            // Uses the committer time, not the author time, converted to UTC. Find has already
            // asserted that a commit is resolved before _resolvedCommit is read here.
            return Find(path, isDirectory) == null ? null : _resolvedCommit.Committer.When.UtcDateTime;
        }

        public DateTime? GetMetaLastModified(string path, bool isDirectory)
        {
            return FindMeta(path, isDirectory) == null ? null : _resolvedCommit.Committer.When.UtcDateTime;
        }

        public Task<string> GetFileFullPath(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            // A directory path resolves to a Tree, which GetSyncedPath rejects, so only files can
            // be given a full path.
            return GetSyncedPath(log, cancel, path, Find(path, isDirectory));
        }

        public Task<Stream> GetFileReadStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            return Task.FromResult(OpenBlob(path, Find(path, isDirectory)));
        }

        public Task<Stream> GetFileWriteStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            throw new NotSupportedException();
        }

        public Task<string> GetMetaFullPath(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            var metaPath = PipelineUtil.GetMetaPath(path, isDirectory);
            // The meta path is found without a kind check, but GetSyncedPath still requires it to
            // be a blob.
            return GetSyncedPath(log, cancel, metaPath, Find(metaPath));
        }

        public Task<Stream> GetMetaReadStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            var metaPath = PipelineUtil.GetMetaPath(path, isDirectory);
            return Task.FromResult(OpenBlob(metaPath, Find(metaPath)));
        }

        public Task<Stream> GetMetaWriteStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            throw new NotSupportedException();
        }

        Stream OpenBlob(string path, GitObject target)
        {
            var blob = target as Blob;

            if (blob == null)
            {
                // Missing paths and directories both end here, with the same
                // FileNotFoundException.
                throw new FileNotFoundException("no file at this path in commit " + Commit, path);
            }

            return PipelineUtil.GetStreamFromGit(_repository, blob);
        }

        /// <summary>
        /// Writes the blob into the sync cache unless a copy of it is there already.
        /// </summary>
        async Task<string> GetSyncedPath(PipelineLog log, CancellationToken cancel, string path, GitObject target)
        {
            var blob = target as Blob;

            if (blob == null)
            {
                throw new FileNotFoundException("no file at this path in commit " + Commit, path);
            }

            // The cache is keyed by the blob SHA, so two paths with identical content share one
            // copy. The path's file name is passed along with the key.
            return await _syncCache.FindOrWrite(blob.Sha, Path.GetFileName(path), async fullPath =>
            {
                using (var readStream = PipelineUtil.GetStreamFromGit(_repository, blob))
                using (var writeStream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // The token is passed to the copy, so cancellation can stop it between chunks.
                    await readStream.CopyToAsync(writeStream, 81920, cancel);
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
        /// Nothing is released here. The repository and the sync cache are not disposed by this
        /// class.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
