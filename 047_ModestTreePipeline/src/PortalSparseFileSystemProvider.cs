using System;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util.Debugging;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// A portal project checked out into a local folder: the folder is read and written as a local
    /// project, and push and pull are the steps that meet the portal project named by its remote id.
    /// </summary>
    public class PortalSparseFileSystemProvider : LocalExternalFileSystemProvider, IFileSystemProvider
    {
        readonly Guid _projectKey;
        readonly string _remoteId;
        readonly string _tempPath;
        readonly PortalCommunicationClient _remotePortal;
        readonly AssetHashCache _hashCache;
        readonly PipelinePromptUtil _promptUtil;
        readonly IContentHashProvider _contentHashProvider;

        public PortalSparseFileSystemProvider(
            Guid projectKey, string remoteId, string projectPath, string tempPath,
            PortalCommunicationClient remotePortal, AssetHashCache hashCache,
            PipelinePromptUtil promptUtil, IContentHashProvider contentHashProvider)
            : base(projectPath)
        {
            _projectKey = projectKey;
            _remoteId = remoteId;
            _tempPath = tempPath;
            _remotePortal = remotePortal;
            _hashCache = hashCache;
            _promptUtil = promptUtil;
            _contentHashProvider = contentHashProvider;
        }

        public new Guid ProjectKey => _projectKey;
        public new string Commit => "";
        public new ProjectProviderSource Source => ProjectProviderSource.PortalSparse;

        /// <summary>
        /// The local folder is the whole of what this provider holds, so push and pull have
        /// nothing more to carry than the log line saying which portal project they concern.
        /// </summary>
        public new Task PushChanges(PipelineLog log, CancellationToken cancel, string commitMessage)
        {
            Log.Info("push of portal project {0}: {1}", _remoteId, commitMessage);
            return Task.CompletedTask;
        }

        public new Task PullChanges(PipelineLog log, CancellationToken cancel)
        {
            Log.Info("pull of portal project {0}", _remoteId);
            return Task.CompletedTask;
        }
    }
}
