using System;
using System.IO;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// One commit of a portal project, read only, from the folder that holds that commit's synced
    /// content.
    /// </summary>
    public class PortalCachedFileSystemProvider : LocalExternalFileSystemProvider, IFileSystemProvider
    {
        readonly Guid _projectKey;
        readonly string _commit;
        readonly string _remoteId;
        readonly PortalCommunicationClient _remotePortal;
        readonly AssetSyncCache _syncCache;
        readonly IContentHashProvider _contentHashProvider;

        public PortalCachedFileSystemProvider(
            Guid projectKey, string commit, string remoteId, PortalCommunicationClient remotePortal,
            AssetSyncCache syncCache, IContentHashProvider contentHashProvider)
            : base(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "portal", remoteId, commit)).FullName)
        {
            _projectKey = projectKey;
            _commit = commit;
            _remoteId = remoteId;
            _remotePortal = remotePortal;
            _syncCache = syncCache;
            _contentHashProvider = contentHashProvider;
        }

        public new Guid ProjectKey => _projectKey;
        public new string Commit => _commit;
        public new bool IsReadOnly => true;
        public new ProjectProviderSource Source => ProjectProviderSource.PortalReadOnly;
        public new bool IsFileReadOnly(string path, bool isDirectory) => true;
        public new bool IsMetaReadOnly(string path, bool isDirectory) => true;
    }
}
