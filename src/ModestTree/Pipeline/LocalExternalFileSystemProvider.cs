/*
 * Maps relative paths onto a directory on the local disk. Content paths are combined directly with
 * the base path, while meta paths are first derived by PipelineUtil.GetMetaPath. Opening and
 * enumerating produce ContentProvider handles with an empty hash, and enumeration lists one
 * directory level while skipping reserved paths. Reads, writes, copies, moves and deletes go
 * straight to disk through System.IO and the PathUtil and PipelineUtil helpers, and the returned
 * tasks are already complete. Project key, commit, hash lookup and push or pull are unsupported
 * and throw.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;

namespace ModestTree.Pipeline
{
    public class LocalExternalFileSystemProvider : IFileSystemProvider
    {
        /// <summary>
        /// Root for every path this provider builds, kept as passed apart from the drive adjustment
        /// in the constructor.
        /// </summary>
        readonly string _basePath;

        public LocalExternalFileSystemProvider(string baseDirectoryPath)
        {
            // Ensure drive is interpreted as directory
            if (baseDirectoryPath.Length == 2 && baseDirectoryPath[1] == ':')
            {
                // Without the separator, Path.Combine("C:", "a") yields the drive-relative "C:a",
                // resolved against that drive's current directory; with it the result is "C:\a".
                // Only exact two-character inputs such as "D:" are changed.
                baseDirectoryPath += @"\";
            }

            _basePath = baseDirectoryPath;
        }

        /// <summary>
        /// Reading either property throws, so callers must not query them on a local provider.
        /// </summary>
        public Guid ProjectKey => throw new NotSupportedException();
        public string Commit => throw new NotSupportedException();
        public bool IsReadOnly => false;
        public ProjectProviderSource Source => ProjectProviderSource.Local;

        /// <summary>
        /// Nothing is cached beyond the base path, so there is never anything to refresh.
        /// </summary>
        public Task<bool> IsRefreshRequired(PipelineLog log, CancellationToken cancel)
        {
            return Task.FromResult(false);
        }

        public Task RefreshContent(PipelineLog log, CancellationToken cancel)
        {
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

        // Returns complete path for content
        string GetContentFullPath(string localPath, bool isDirectory)
        {
            // isDirectory is ignored here; files and directories share one path form. A rooted
            // localPath makes Path.Combine return localPath alone.
            return Path.Combine(_basePath, localPath);
        }

        // Returns complete path for meta
        string GetMetaFullPath(string localPath, bool isDirectory)
        {
            // Unlike content paths, the meta path depends on isDirectory through
            // PipelineUtil.GetMetaPath.
            return Path.Combine(_basePath, PipelineUtil.GetMetaPath(localPath, isDirectory));
        }

        ContentProvider GetContent(string localPath, bool isDirectory)
        {
            // Handles from this provider always carry an empty hash.
            return new ContentProvider(this, localPath, isDirectory, "");
        }

        /// <summary>
        /// Appends the immediate subdirectories of localDirectory, then its immediate files, so
        /// directories precede files in the list; it does not recurse.
        /// </summary>
        void ExpandContent(string localDirectory, List<ContentProvider> list)
        {
            var fullDirectory = GetContentFullPath(localDirectory, true);

            foreach(var dirPath in Directory.GetDirectories(fullDirectory))
            {
                // Reserved entries are tested on the full path and left out of the listing.
                if(!PipelineUtil.IsReservedPath(dirPath))
                {
                    // The directory APIs return full paths, so each is turned back into
                    // base-relative form before being stored.
                    var localPath = PathUtil.GetRelativePath(dirPath, _basePath);
                    list.Add(new ContentProvider(this, localPath, true, ""));
                }
            }

            foreach(var filePath in Directory.GetFiles(fullDirectory))
            {
                if(!PipelineUtil.IsReservedPath(filePath))
                {
                    var localPath = PathUtil.GetRelativePath(filePath, _basePath);
                    list.Add(new ContentProvider(this, localPath, false, ""));
                }
            }
        }

        public ContentProvider OpenPath(string path)
        {
            var fullPath = Path.Combine(_basePath, path);

            // The directory check runs first, so a path naming a directory opens as one; null
            // comes back when neither exists.
            if (Directory.Exists(fullPath))
            {
                return GetContent(path, true);
            }

            if (File.Exists(fullPath))
            {
                return GetContent(path, false);
            }

            return null;
        }

        public ContentProvider OpenHash(string hash)
        {
            throw new NotSupportedException();
        }

        public ContentProvider OpenPath(string path, bool isDirectory)
        {
            // Touches no disk, so a handle is returned even for a path that does not exist.
            return GetContent(path, isDirectory);
        }

        public ContentProvider OpenForCreate(string path, bool isDirectory)
        {
            var fullPath = GetContentFullPath(path, isDirectory);

            // A directory is created outright; for a file the full path goes only to
            // PathUtil.CreateParentDirectory rather than being created as a file.
            if (isDirectory)
            {
                Directory.CreateDirectory(fullPath);
            }
            else
            {
                PathUtil.CreateParentDirectory(fullPath);
            }

            return OpenPath(path, isDirectory);
        }

        public ContentProvider[] GetContents()
        {
            var list = new List<ContentProvider>();
            // An empty local path makes Path.Combine return the base path itself, so this lists
            // just the top level.
            ExpandContent("", list);
            return list.ToArray();
        }

        public ContentProvider[] GetContents(string parentPath)
        {
            var list = new List<ContentProvider>();
            ExpandContent(parentPath, list);
            return list.ToArray();
        }

        public bool FileExists(string path, bool isDirectory)
        {
            var fullPath = GetContentFullPath(path, isDirectory);
            // isDirectory picks which existence check runs, so an existing file queried as a
            // directory reports false.
            if (isDirectory)
            {
                return Directory.Exists(fullPath);
            }
            return File.Exists(fullPath);
        }

        public bool MetaExists(string path, bool isDirectory)
        {
            return File.Exists(GetMetaFullPath(path, isDirectory));
        }

        public bool IsFileReadOnly(string path, bool isDirectory)
        {
            return PathUtil.IsPathReadOnly(GetContentFullPath(path, isDirectory));
        }

        public bool IsMetaReadOnly(string path, bool isDirectory)
        {
            return PathUtil.IsPathReadOnly(GetMetaFullPath(path, isDirectory));
        }

        public long? GetFileSize(string path, bool isDirectory)
        {
            // Sizes are not reported; null signals the value is unavailable for both content and
            // meta.
            return null;
        }

        public long? GetMetaSize(string path, bool isDirectory)
        {
            return null;
        }

        public DateTime? GetFileLastModified(string path, bool isDirectory)
        {
            return PathUtil.GetPathLastModified(GetContentFullPath(path, isDirectory));
        }

        public DateTime? GetMetaLastModified(string path, bool isDirectory)
        {
            return PathUtil.GetPathLastModified(GetMetaFullPath(path, isDirectory));
        }

        public Task<string> GetFileFullPath(
            PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            // The path is computed synchronously and wrapped in a completed task, with no
            // existence check.
            return Task.FromResult(GetContentFullPath(path, isDirectory));
        }

        public Task<Stream> GetFileReadStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            return Task.FromResult(PathUtil.OpenRead(GetContentFullPath(path, isDirectory)));
        }

        public Task<Stream> GetFileWriteStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            return Task.FromResult(PathUtil.OpenWrite(GetContentFullPath(path, isDirectory)));
        }

        public Task<string> GetMetaFullPath(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            return Task.FromResult(GetMetaFullPath(path, isDirectory));
        }

        public Task<Stream> GetMetaReadStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            return Task.FromResult(PathUtil.OpenRead(GetMetaFullPath(path, isDirectory)));
        }

        public Task<Stream> GetMetaWriteStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            return Task.FromResult(PathUtil.OpenWrite(GetMetaFullPath(path, isDirectory)));
        }

        public Task CopyFile(PipelineLog log, CancellationToken cancel, string fromPath, string toPath, bool isDirectory)
        {
            var fullFrom = GetContentFullPath(fromPath, isDirectory);
            var fullTo = GetContentFullPath(toPath, isDirectory);
            // The true flag makes the copy replace an existing destination, whereas MoveFile
            // removes one only when overwrite is set.
            File.Copy(fullFrom, fullTo, true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// When overwrite is set, an existing destination file is deleted first. Otherwise File.Move throws if the destination already exists.
        /// </summary>
        public Task MoveFile(PipelineLog log, CancellationToken cancel, string fromPath, string toPath, bool isDirectory, bool overwrite)
        {
            var fullFrom = GetContentFullPath(fromPath, isDirectory);
            var fullTo = GetContentFullPath(toPath, isDirectory);
            if (overwrite && File.Exists(fullTo))
            {
                File.Delete(fullTo);
            }
            File.Move(fullFrom, fullTo);
            return Task.CompletedTask;
        }

        public Task DeleteFile(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            var fullPath = GetContentFullPath(path, isDirectory);
            // The same PipelineUtil.Clean call with its flag set serves files and directories
            // alike, and DeleteMeta uses it for meta paths.
            PipelineUtil.Clean(fullPath, true);
            return Task.CompletedTask;
        }

        public Task CopyMeta(PipelineLog log, CancellationToken cancel, string fromPath, string toPath, bool isDirectory)
        {
            var fullFrom = GetMetaFullPath(fromPath, isDirectory);
            var fullTo = GetMetaFullPath(toPath, isDirectory);
            // As in CopyFile, an existing destination meta file is replaced.
            File.Copy(fullFrom, fullTo, true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Same as MoveFile: when overwrite is set, an existing target is deleted first.
        /// </summary>
        public Task MoveMeta(PipelineLog log, CancellationToken cancel, string fromPath, string toPath, bool isDirectory, bool overwrite)
        {
            var fullFrom = GetMetaFullPath(fromPath, isDirectory);
            var fullTo = GetMetaFullPath(toPath, isDirectory);
            if (overwrite && File.Exists(fullTo))
            {
                File.Delete(fullTo);
            }
            File.Move(fullFrom, fullTo);
            return Task.CompletedTask;
        }

        public Task DeleteMeta(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            var fullPath = GetMetaFullPath(path, isDirectory);
            PipelineUtil.Clean(fullPath, true);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // do nothing we have no internal connections to close
        }

    }
}
