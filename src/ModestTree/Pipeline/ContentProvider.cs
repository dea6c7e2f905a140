/*
 * Gives one handle to a file or directory held by an IFileSystemProvider. The handle pairs the
 * provider with a local path, a directory flag and a hash. Its properties and operations pass
 * LocalPath and IsDirectory on to the provider for existence, timestamps, sizes, streams and
 * deletion, on both the content and its meta companion. Relative paths are resolved against the
 * parent directory (sibling) or the own path (child) and opened through the same provider.
 * Equality requires the same provider instance, directory flag, path and hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace ModestTree.Pipeline
{
    public sealed class ContentProvider : IEquatable<ContentProvider>
    {
        public readonly IFileSystemProvider FileSystem;
        public readonly bool IsDirectory;
        public readonly string LocalPath;
        /// <summary>
        /// Part of identity, so two handles to the same path with different Hash values are
        /// unequal.
        /// </summary>
        public readonly string Hash;

        public ContentProvider(IFileSystemProvider fileSystem, string localPath, bool isDirectory, string hash)
        {
            FileSystem = fileSystem;
            IsDirectory = isDirectory;
            LocalPath = localPath;
            Hash = hash;
        }

        /// <summary>
        /// None of these values are cached; each read queries the file system again, so results can
        /// change between calls.
        /// </summary>
        public bool IsReadOnly { get { return FileSystem.IsFileReadOnly(LocalPath, IsDirectory); } }
        public bool IsMetaReadOnly { get { return FileSystem.IsMetaReadOnly(LocalPath, IsDirectory); } }
        public bool Exists { get { return FileSystem.FileExists(LocalPath, IsDirectory); } }
        public bool MetaExists { get { return FileSystem.MetaExists(LocalPath, IsDirectory); } }
        public DateTime? LastModified { get { return FileSystem.GetFileLastModified(LocalPath, IsDirectory); } }
        public DateTime? MetaLastModified { get { return FileSystem.GetMetaLastModified(LocalPath, IsDirectory); } }
        public long? FileSize { get { return FileSystem.GetFileSize(LocalPath, IsDirectory); } }
        public long? MetaSize { get { return FileSystem.GetMetaSize(LocalPath, IsDirectory); } }

        public Task<string> GetFileFullPath(PipelineLog log, CancellationToken cancel) { return FileSystem.GetFileFullPath(log, cancel, LocalPath, IsDirectory); }
        public Task<Stream> GetFileReadStream(PipelineLog log, CancellationToken cancel) { return FileSystem.GetFileReadStream(log, cancel, LocalPath, IsDirectory); }
        public Task<Stream> GetFileWriteStream(PipelineLog log, CancellationToken cancel) { return FileSystem.GetFileWriteStream(log, cancel, LocalPath, IsDirectory); }
        public Task<string> GetMetaFullPath(PipelineLog log, CancellationToken cancel) { return FileSystem.GetMetaFullPath(log, cancel, LocalPath, IsDirectory); }
        public Task<Stream> GetMetaReadStream(PipelineLog log, CancellationToken cancel) { return FileSystem.GetMetaReadStream(log, cancel, LocalPath, IsDirectory); }
        public Task<Stream> GetMetaWriteStream(PipelineLog log, CancellationToken cancel) { return FileSystem.GetMetaWriteStream(log, cancel, LocalPath, IsDirectory); }
        /// <summary>
        /// Asserts that this handle is a directory, then asks the provider for its contents afresh.
        /// </summary>
        public ContentProvider[] GetChildren()
        {
            Assert.That(IsDirectory, "specified asset is not a directory");
            return FileSystem.GetContents(LocalPath);
        }
        /// <summary>
        /// Both filters call GetChildren again, so calling GetFiles and then GetDirectories lists
        /// the directory twice.
        /// </summary>
        public ContentProvider[] GetFiles() { return GetChildren().Where(cur => !cur.IsDirectory).ToArray(); }
        public ContentProvider[] GetDirectories() { return GetChildren().Where(cur => cur.IsDirectory).ToArray(); }
        /// <summary>
        /// Resolves relativePath against the directory containing LocalPath, so a sibling of
        /// "art/hero.png" is resolved against "art". This returns null when PathUtil cannot
        /// evaluate the path. This overload leaves the file-or-directory choice to the provider.
        /// </summary>
        public ContentProvider OpenSiblingPath(string relativePath)
        {
            string localPath;
            if (PathUtil.TryEvaluatePath(Path.GetDirectoryName(LocalPath), relativePath, out localPath))
                return FileSystem.OpenPath(localPath);
            return null;
        }
        public ContentProvider OpenSiblingPath(string relativePath, bool isDirectory)
        {
            string localPath;
            if (PathUtil.TryEvaluatePath(Path.GetDirectoryName(LocalPath), relativePath, out localPath))
                return FileSystem.OpenPath(localPath, isDirectory);
            return null;
        }
        /// <summary>
        /// Works like OpenSiblingPath but resolves against LocalPath itself, so it is meant for
        /// directory handles. It also returns null when evaluation fails.
        /// </summary>
        public ContentProvider OpenChildPath(string relativePath)
        {
            string localPath;
            if (PathUtil.TryEvaluatePath(LocalPath, relativePath, out localPath))
                return FileSystem.OpenPath(localPath);
            return null;
        }
        public ContentProvider OpenChildPath(string relativePath, bool isDirectory)
        {
            string localPath;
            if (PathUtil.TryEvaluatePath(LocalPath, relativePath, out localPath))
                return FileSystem.OpenPath(localPath, isDirectory);
            return null;
        }

        /// <summary>
        /// Uses OpenForCreate instead of OpenPath, so the target need not exist yet. The caller
        /// must state whether it is a directory.
        /// </summary>
        public ContentProvider OpenSiblingPathForCreate(string relativePath, bool isDirectory)
        {
            string localPath;
            if (PathUtil.TryEvaluatePath(Path.GetDirectoryName(LocalPath), relativePath, out localPath))
                return FileSystem.OpenForCreate(localPath, isDirectory);
            return null;
        }

        public ContentProvider OpenChildPathForCreate(string relativePath, bool isDirectory = false)
        {
            string localPath;
            if (PathUtil.TryEvaluatePath(LocalPath, relativePath, out localPath))
                return FileSystem.OpenForCreate(localPath, isDirectory);
            return null;
        }

        public Task DeleteFile(PipelineLog log, CancellationToken cancel) { return FileSystem.DeleteFile(log, cancel, LocalPath, IsDirectory); }
        public Task DeleteMeta(PipelineLog log, CancellationToken cancel) { return FileSystem.DeleteMeta(log, cancel, LocalPath, IsDirectory); }

        /// <summary>
        /// Unchecked lets the multiply-and-add wrap on overflow. LocalPath and Hash must be
        /// non-null, since GetHashCode is called on them directly.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 608385505;
                hash = hash * -1521134295 + FileSystem.GetHashCode();
                hash = hash * -1521134295 + IsDirectory.GetHashCode();
                hash = hash * -1521134295 + LocalPath.GetHashCode();
                hash = hash * -1521134295 + Hash.GetHashCode();
                return hash;
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as ContentProvider;
            return other != null && Equals(other);
        }

        public bool Equals(ContentProvider provider)
        {
            // FileSystem is compared by reference because == on an interface type is reference
            // equality. LocalPath and Hash are compared with case-sensitive string equality,
            // unlike BindingKey.
            return FileSystem == provider.FileSystem && IsDirectory == provider.IsDirectory &&
                LocalPath == provider.LocalPath && Hash == provider.Hash;
        }

        public static bool operator ==(ContentProvider left, ContentProvider right)
        {
            // The default comparer handles null on either side before calling
            // Equals(ContentProvider). This keeps the null test in Equals(object) from recursing
            // and lets two null operands compare equal.
            return System.Collections.Generic.EqualityComparer<ContentProvider>.Default.Equals(left, right);
        }

        public static bool operator !=(ContentProvider left, ContentProvider right)
        {
            return !(left == right);
        }
    }
}
