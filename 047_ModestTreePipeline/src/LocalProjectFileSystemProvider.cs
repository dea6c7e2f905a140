using System;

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
    }
}
