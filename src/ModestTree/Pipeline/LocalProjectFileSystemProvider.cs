using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// The working tree of a project on the local disk: a plain local folder that knows its
    /// project key. It has no commit, since it is the working tree itself.
    /// </summary>
    public class LocalProjectFileSystemProvider : LocalExternalFileSystemProvider, IFileSystemProvider
    {
        readonly Guid _projectKey;
        readonly AssetHashCache _hashCache;
        readonly IContentHashProvider _contentHashProvider;

        public LocalProjectFileSystemProvider(
            Guid projectKey, string projectPath, AssetHashCache hashCache, IContentHashProvider contentHashProvider)
            : base(projectPath)
        {
            _projectKey = projectKey;
            _hashCache = hashCache;
            _contentHashProvider = contentHashProvider;
        }

        public new Guid ProjectKey => _projectKey;
        public new string Commit => "";

        public new ContentProvider OpenPath(string path) => Hashed(base.OpenPath(path));
        public new ContentProvider OpenPath(string path, bool isDirectory) => Hashed(base.OpenPath(path, isDirectory));
        public new ContentProvider OpenForCreate(string path, bool isDirectory) => Hashed(base.OpenForCreate(path, isDirectory));
        public new ContentProvider[] GetContents() => base.GetContents().Select(Hashed).ToArray();
        public new ContentProvider[] GetContents(string parentPath) => base.GetContents(parentPath).Select(Hashed).ToArray();

        /// <summary>
        /// The content with its hash, so a scan sees what changed since the last one: a file's
        /// hash is over its bytes, a folder's over its entries' names and hashes (a change anywhere
        /// below a folder changes it). Content that does not exist yet keeps an empty hash.
        /// </summary>
        ContentProvider Hashed(ContentProvider content)
        {
            if (content == null || !content.Exists)
            {
                return content;
            }

            return new ContentProvider(this, content.LocalPath, content.IsDirectory, Hash(content.LocalPath, content.IsDirectory));
        }

        string Hash(string path, bool isDirectory)
        {
            if (!isDirectory)
            {
                using (var stream = GetFileReadStream(null, CancellationToken.None, path, false).Result)
                {
                    return Wait(() => _contentHashProvider.CalculateFileHash(stream, false));
                }
            }

            var entries = string.Concat(base.GetContents(path).Select(x => x.LocalPath + " " + Hash(x.LocalPath, x.IsDirectory) + "\n"));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(entries)))
            {
                return Wait(() => _contentHashProvider.CalculateDirectoryHash(stream));
            }
        }

        // The hash provider's awaits go on in the context they start in: the player loop's, when a
        // scan runs in a frame, which waiting here would stall. They start on the thread pool.
        static string Wait(Func<Task<string>> hash)
        {
            return Task.Run(hash).GetAwaiter().GetResult();
        }
    }
}
