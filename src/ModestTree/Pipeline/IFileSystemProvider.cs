/*
 * Declares the contract for a project's file store, identified by ProjectKey and Commit, plus a
 * separate hashing contract. Path-based members come in File and Meta forms that take the same
 * path and isDirectory flag, so content and its metadata are addressed side by side. Quick queries
 * return synchronously. Refresh, push, pull, stream, copy, move and delete operations return tasks
 * and take a PipelineLog and CancellationToken first.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace ModestTree.Pipeline {
    public interface IFileSystemProvider : IDisposable
    {
        Guid ProjectKey { get; }
        string Commit { get; }
        bool IsReadOnly { get; }
        ProjectProviderSource Source { get; }

        Task<bool> IsRefreshRequired(PipelineLog log, CancellationToken cancel);
        Task RefreshContent(PipelineLog log, CancellationToken cancel);
        Task PushChanges(PipelineLog log, CancellationToken cancel, string commitMessage);
        Task PullChanges(PipelineLog log, CancellationToken cancel);

        /// <summary>
        /// OpenPath has an overload without isDirectory next to the one that takes it, while
        /// OpenHash looks content up by a hash string instead of a path.
        /// </summary>
        ContentProvider OpenPath(string path);
        ContentProvider OpenHash(string hash);
        ContentProvider OpenPath(string path, bool isDirectory);
        ContentProvider OpenForCreate(string path, bool isDirectory);
        ContentProvider[] GetContents();
        ContentProvider[] GetContents(string parentPath);
        
        bool FileExists(string path, bool isDirectory);
        bool MetaExists(string path, bool isDirectory);

        bool IsFileReadOnly(string path, bool isDirectory);
        bool IsMetaReadOnly(string path, bool isDirectory);

        /// <summary>
        /// Sizes and times are nullable, so callers must handle null rather than assume a value.
        /// </summary>
        long? GetFileSize(string path, bool isDirectory);
        long? GetMetaSize(string path, bool isDirectory);

        DateTime? GetFileLastModified(string path, bool isDirectory);
        DateTime? GetMetaLastModified(string path, bool isDirectory);
        
        Task<string> GetFileFullPath(PipelineLog log, CancellationToken cancel,
            string path, bool isDirectory);
        Task<Stream> GetFileReadStream(PipelineLog log, CancellationToken cancel,
            string path, bool isDirectory);
        Task<Stream> GetFileWriteStream(PipelineLog log, CancellationToken cancel,
            string path, bool isDirectory);

        Task<string> GetMetaFullPath(PipelineLog log, CancellationToken cancel,
            string path, bool isDirectory);
        Task<Stream> GetMetaReadStream(PipelineLog log, CancellationToken cancel,
            string path, bool isDirectory);
        Task<Stream> GetMetaWriteStream(PipelineLog log, CancellationToken cancel,
            string path, bool isDirectory);
        
        Task CopyFile(PipelineLog log, CancellationToken cancel,
            string fromPath, string toPath, bool isDirectory);
        /// <summary>
        /// Only the move operations take an overwrite flag; copy has none.
        /// </summary>
        Task MoveFile(PipelineLog log, CancellationToken cancel,
            string fromPath, string toPath, bool isDirectory, bool overwrite);
        Task DeleteFile(PipelineLog log, CancellationToken cancel,
            string path, bool isDirectory);

        Task CopyMeta(PipelineLog log, CancellationToken cancel,
            string fromPath, string toPath, bool isDirectory);
        Task MoveMeta(PipelineLog log, CancellationToken cancel,
            string fromPath, string toPath, bool isDirectory, bool overwrite);
        Task DeleteMeta(PipelineLog log, CancellationToken cancel,
            string path, bool isDirectory);
    }

    /// <summary>
    /// Hashes come back as strings, and file hashing takes an isLfsFile flag that directory hashing
    /// does not.
    /// </summary>
    public interface IContentHashProvider {
        Task<string> CalculateFileHash(Stream stream, bool isLfsFile);
        Task<string> CalculateDirectoryHash(Stream stream);
    }
}
