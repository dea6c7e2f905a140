/*
 * Caches files by content hash under the working directory, on top of PipelineBaseCache named
 * "content sync". TryFind looks up a hash's group under its ContentsLock and returns the first
 * item's path. FindOrWrite adds one-writer-per-hash behavior: a lookup, then the hash's lock
 * through TryLock or Lock, a second lookup, and only then a write into a freshly started item,
 * which is ended on success or aborted on failure.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Pipeline
{
    // Maps content hashes to a local file path.
    public class AssetSyncCache : PipelineBaseCache<string,string>
    {
        public AssetSyncCache(
            [Inject(Id="WorkingDirectoryPath")] string workingDirectory,
            MetaUtil metaUtil)
            : base("content sync", workingDirectory, metaUtil)
        {
        }

        public bool TryFind(string hash, out string path)
        {
            var group = GetGroup(hash, false);
            if (group != null)
            {
                lock (group.ContentsLock)
                {
                    // A group that exists but holds no items counts as a miss.
                    if (group.Items.Count > 0)
                    {
                        path = group.Items[0].Value;
                        return true;
                    }
                }
            }
            path = null;
            return false;
        }

        /// <summary>
        /// The file of that hash: write fills it in a new item's working area unless a copy of it
        /// is here already. One writer a hash: others wait for it and then take its copy.
        /// </summary>
        public async Task<string> FindOrWrite(string hash, string fileName, Func<string, Task> write)
        {
            string path;

            if (TryFind(hash, out path))
            {
                return path;
            }

            if (!TryLock(hash))
            {
                await Lock(hash);
            }

            try
            {
                // Checked again after taking the lock, because a writer that held it while this
                // call waited may have just finished the same hash; without this check the file
                // would be written twice.
                if (TryFind(hash, out path))
                {
                    return path;
                }

                var item = Start(hash, fileName);

                try
                {
                    path = Path.Combine(item.WorkingPath, fileName);
                    await write(path);
                    // The size given to EndBuild is read back from disk, so write's task must not
                    // complete until the file at path is fully written.
                    EndBuild(item, path, new FileInfo(path).Length);
                    return path;
                }
                catch
                {
                    Abort(item);
                    throw;
                }
            }
            finally
            {
                UnlockProduction(hash);
            }
        }
    }
}
