/*
 * Exposes the tree under an imported node as a read-only file system. Paths and hashes are looked
 * up among the node's descendants, and each match is wrapped in a ContentProvider keyed by the
 * import node's content hash plus the lower-cased relative path. Reading a file first awaits the
 * client's import processing of the node with the stored toolchain. It then maps the node's asset
 * key to an on-disk path through the returned path table and opens it. Metadata is absent: meta
 * queries report nothing, and every write, copy, move, delete and meta path or stream call throws
 * NotSupportedException.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices;

namespace ModestTree.Pipeline
{
    public partial class ImportedFileSystemProvider : IFileSystemProvider
    {
        /// <summary>
        /// Used only by GetFileFullPath, to run the import that yields real file paths.
        /// </summary>
        readonly IPipelineClient _client;
        /// <summary>
        /// Root of everything this provider exposes; every lookup, enumeration and hash key is
        /// relative to it.
        /// </summary>
        readonly MetaNode _importNode;

        /// <summary>
        /// Passed with the import node to ProcessImport each time a full path is requested.
        /// </summary>
        readonly ToolchainInfo _importToolchain;

        public ImportedFileSystemProvider(
            IPipelineClient client, MetaNode importFromNode, ToolchainInfo importToolchain)
        {
            _client = client;
            _importNode = importFromNode;
            _importToolchain = importToolchain;
        }

        /// <summary>
        /// Builds a provider rooted at importFrom and returns the handle for importedNode, whose
        /// path is computed relative to that root, so it is expected to lie under importFrom.
        /// </summary>
        public static ContentProvider Create(
            IPipelineClient client, MetaNode importFrom, ToolchainInfo importToolchain, MetaNode importedNode)
        {
            var importProvider = new ImportedFileSystemProvider(client, importFrom, importToolchain);
            return importProvider.OpenExisting(importedNode);
        }

        /// <summary>
        /// These three delegate to the file system holding the import node's content, so they
        /// report that source's project key and commit rather than values of this provider.
        /// </summary>
        public IFileSystemProvider FileSystem => _importNode.Content.FileSystem;

        public Guid ProjectKey => _importNode.Content.FileSystem.ProjectKey;

        public string Commit => _importNode.Content.FileSystem.Commit;

        public bool IsReadOnly => true;

        public ProjectProviderSource Source => ProjectProviderSource.Generated;

        /// <summary>
        /// No refresh is ever reported or performed; every query reads the import node tree at call
        /// time.
        /// </summary>
        public Task<bool> IsRefreshRequired(PipelineLog log, CancellationToken cancel)
        {
            return Task.FromResult(false);
        }

        public Task RefreshContent(PipelineLog log, CancellationToken cancel)
        {
            return Task.CompletedTask;
        }

        public ContentProvider OpenPath(string path)
        {
            var foundNode = _importNode.FindPath(path);

            // FindPath yields null for an unknown path, and that null is passed on to the caller
            // instead of an exception.
            if (foundNode != null)
            {
                return OpenExisting(foundNode);
            }

            return null;
        }

        public ContentProvider OpenHash(string hash)
        {
            // Linear scan over all descendants comparing each node's own content hash; null nodes
            // or contents drop out through the null-conditional chain, and the first match wins.
            foreach (var node in _importNode.AllDescendants)
            {
                if (node?.Content?.Hash == hash)
                {
                    return OpenExisting(node);
                }
            }

            return null;
        }

        public ContentProvider OpenExisting(MetaNode node)
        {
            var localPath = node.GetPathFromParent(_importNode);
            // The key pairs the root's content hash with the lower-cased relative path, e.g. root
            // hash "ab12" and path "Textures/Foo.png" give "ab12:textures/foo.png", so paths
            // differing only in case share one key.
            var hash = _importNode.Content.Hash + ":" + localPath.ToLower();

            return new ContentProvider(
                this, localPath, node.BindingKey.IsDirectory, hash);
        }

        public ContentProvider OpenPath(string path, bool isDirectory)
        {
            // Builds a handle without consulting the node tree, so it succeeds even for paths that
            // do not exist; the key is formed as in OpenExisting.
            var hash = _importNode.Content.Hash + ":" + path.ToLower();
            return new ContentProvider(
                this, path, isDirectory, hash);
        }

        public ContentProvider OpenForCreate(string path, bool isDirectory)
        {
            throw new NotSupportedException();
        }

        public ContentProvider[] GetContents()
        {
            // Returns every descendant at any depth, not only direct children, each with its path
            // relative to the root.
            return _importNode.AllDescendants.Select(OpenExisting).ToArray();
        }

        public ContentProvider[] GetContents(string parentPath)
        {
            // Unlike the parameterless overload, this returns only the direct children of the node
            // at parentPath.
            return _importNode.FindPath(parentPath).Children.Select(OpenExisting).ToArray();
        }

        public bool FileExists(string path, bool isDirectory)
        {
            var node = _importNode.GetPath(path);
            return node != null;
        }

        public bool MetaExists(string path, bool isDirectory)
        {
            return false;
        }

        public bool IsFileReadOnly(string path, bool isDirectory)
        {
            return true;
        }

        public bool IsMetaReadOnly(string path, bool isDirectory)
        {
            return true;
        }

        public long? GetFileSize(string path, bool isDirectory)
        {
            return null;
        }

        public long? GetMetaSize(string path, bool isDirectory)
        {
            return null;
        }

        public DateTime? GetMetaLastModified(string path, bool isDirectory)
        {
            return null;
        }

        public async Task<string> GetFileFullPath(
            PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            // The import is awaited on every call before the lookup; the node's AssetKey must have
            // a value, and its entry in PathTable is the returned on-disk location.
            var importInfo = await _client.ProcessImport(log, cancel, _importNode, _importToolchain);
            var node = _importNode.FindPath(path);
            return importInfo.PathTable[node.AssetKey.Value];
        }

        public async Task<Stream> GetFileReadStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            return PathUtil.OpenRead(await GetFileFullPath(log, cancel, path, isDirectory));
        }

        public Task<Stream> GetFileWriteStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            throw new NotSupportedException();
        }

        public Task<string> GetMetaFullPath(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            throw new NotSupportedException();
        }

        public Task<Stream> GetMetaReadStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            throw new NotSupportedException();
        }

        public Task<Stream> GetMetaWriteStream(PipelineLog log, CancellationToken cancel, string path, bool isDirectory)
        {
            throw new NotSupportedException();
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
    }
}
