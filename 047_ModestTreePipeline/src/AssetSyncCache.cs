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
    }
}
