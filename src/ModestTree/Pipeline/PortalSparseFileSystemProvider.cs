using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// A portal project checked out into a local folder: the folder is read and written as a local
    /// project (its content hashed as the portal hashes files), and push and pull are the steps
    /// that meet the head of the portal project named by its remote id.
    /// </summary>
    public class PortalSparseFileSystemProvider : LocalProjectFileSystemProvider, IFileSystemProvider
    {
        // The branch that a push commits to.
        const string Branch = "master";

        readonly Guid _projectKey;
        readonly string _remoteId;
        readonly string _projectPath;
        readonly string _tempPath;
        readonly PortalCommunicationClient _remotePortal;
        readonly AssetHashCache _hashCache;
        readonly PipelinePromptUtil _promptUtil;
        readonly IContentHashProvider _contentHashProvider;

        public PortalSparseFileSystemProvider(
            Guid projectKey, string remoteId, string projectPath, string tempPath,
            PortalCommunicationClient remotePortal, AssetHashCache hashCache,
            PipelinePromptUtil promptUtil, IContentHashProvider contentHashProvider)
            : base(projectKey, projectPath, hashCache, contentHashProvider)
        {
            _projectKey = projectKey;
            _remoteId = remoteId;
            _projectPath = projectPath;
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
        /// The files of the portal project's head, by path ('/' between folders), with their
        /// shas.
        /// </summary>
        Task<PortalCommunicationClient.PortalItem[]> GetRemoteFiles(PipelineLog log, CancellationToken cancel)
        {
            return _remotePortal.Get<PortalCommunicationClient.PortalItem[]>(
                log, cancel, "portal git listing", "projects/{0}/contents".Fmt(_remoteId), false);
        }

        /// <summary>
        /// Sends the files of the local folder whose content differs from the portal project's
        /// head, meta files among them, as one commit with the given message, in the form the
        /// portal's commits API takes (each file with its path, the branch and the message).
        /// </summary>
        public new async Task PushChanges(PipelineLog log, CancellationToken cancel, string commitMessage)
        {
            var remoteShas = (await GetRemoteFiles(log, cancel)).ToDictionary(cur => cur.path, cur => cur.sha);

            using (var content = new MultipartFormDataContent())
            {
                var paths = new List<string>();
                foreach (var fullPath in Directory.GetFiles(_projectPath, "*", SearchOption.AllDirectories))
                {
                    var path = PathUtil.NormalizeDirectorySeparators(PathUtil.GetRelativePath(fullPath, _projectPath), '/');
                    string remoteSha;
                    if (path.Split('/').Any(cur => PipelineUtil.ReservedPathNames.Contains(cur, StringComparer.OrdinalIgnoreCase))
                        || (remoteShas.TryGetValue(path, out remoteSha) && remoteSha == await _contentHashProvider.CalculateFileHash(fullPath)))
                    {
                        continue;
                    }

                    content.Add(new ByteArrayContent(File.ReadAllBytes(fullPath)), "files", Path.GetFileName(path));
                    content.Add(new StringContent(path), "filePaths");
                    paths.Add(path);
                }

                if (paths.Count == 0)
                {
                    log.Info("no local changes to push to portal project {0}", _remoteId);
                    return;
                }

                content.Add(new StringContent(Branch), "branch");
                content.Add(new StringContent(commitMessage ?? ""), "message");
                await _remotePortal.Post(log, cancel, "commit of local changes", "projects/{0}/commits".Fmt(_remoteId), content);
                log.Info("pushed {0} to portal project {1}", string.Join(", ", paths), _remoteId);
            }
        }

        /// <summary>
        /// Brings the files of the portal project's head whose sha differs from the local file's
        /// into the local folder.
        /// </summary>
        public new async Task PullChanges(PipelineLog log, CancellationToken cancel)
        {
            foreach (var file in await GetRemoteFiles(log, cancel))
            {
                var fullPath = Path.Combine(_projectPath, PathUtil.NormalizeDirectorySeparators(file.path));
                if (File.Exists(fullPath) && await _contentHashProvider.CalculateFileHash(fullPath) == file.sha)
                {
                    continue;
                }

                var url = "projects/{0}/contents/{1}".Fmt(_remoteId, string.Join("/", file.path.Split('/').Select(Uri.EscapeDataString)));
                using (var readStream = await _remotePortal.GetFile(log, cancel, "file from portal", url))
                {
                    if (readStream == null)
                    {
                        throw new PipelineException("could not fetch '{0}' of portal project {1}".Fmt(file.path, _remoteId));
                    }

                    PathUtil.CreateParentDirectory(fullPath);
                    using (var writeStream = File.Create(fullPath))
                    {
                        await readStream.CopyToAsync(writeStream, 81920, cancel);
                    }
                }

                log.Info("pulled {0} from portal project {1}", file.path, _remoteId);
            }
        }
    }
}
