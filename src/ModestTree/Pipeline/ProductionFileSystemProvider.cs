using System;
using System.IO;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// The files of a production, under its working directory, opened by the keys of its path
    /// table.
    /// </summary>
    public class ProductionFileSystemProvider : LocalExternalFileSystemProvider
    {
        readonly ProductionInfo _production;

        public ProductionFileSystemProvider(ProductionInfo production)
            : base(production.WorkingDirectory)
        {
            _production = production;
        }

        /// <summary>
        /// The key must be in the production's path table.
        /// </summary>
        public ContentProvider OpenKey(Guid key)
        {
            var fullPath = _production.PathTable[key];
            var localPath = PathUtil.GetRelativePath(fullPath, _production.WorkingDirectory);
            return OpenPath(localPath, Directory.Exists(fullPath));
        }
    }
}
