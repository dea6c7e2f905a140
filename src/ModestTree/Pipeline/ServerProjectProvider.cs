/*
 * Supplies project content on the server side from data pushed in by the client: content and
 * metadata lists, plus a client file system for each project and commit. Git repositories are
 * opened from the local sync path and cached per project key. Clear, which Dispose also runs,
 * disposes them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;
using Newtonsoft.Json;
using LibGit2Sharp;

namespace ModestTree.Pipeline
{
    public class ServerProjectProvider : PortalProjectProvider
    {
        /// <summary>
        /// Keyed by project key; the value can be null when no valid repository was found, and that
        /// null result is cached too.
        /// </summary>
        readonly Dictionary<Guid, Repository> _gitRepos = new Dictionary<Guid, Repository> ();
        readonly Dictionary<Guid, IFileSystemProvider> _fileSystems = new Dictionary<Guid, IFileSystemProvider> ();
        readonly Dictionary<Guid, string> _remotePortalIds = new Dictionary<Guid, string> ();

        readonly PipelineNetAgent _netAgent;

        /// <summary>
        /// Null until PopulateContent is called and again after Clear; the queries below assume it
        /// has been populated.
        /// </summary>
        PipelineProtocol.ContentEntry[] _remoteContent;
        PipelineProtocol.MetaEntry[] _remoteMetadata;

        public ServerProjectProvider(PipelineNetAgent netAgent, AssetSyncCache assetSyncCache, AssetHashCache assetHashCache, IContentHashProvider contentHashProvider, PortalProjectProvider.Settings settings)
            : base(assetSyncCache, assetHashCache, contentHashProvider, null, settings)
        {
            _netAgent = netAgent;
        }

        public IReadOnlyList<PipelineProtocol.ContentEntry> Content
        {
            get
            {
                return _remoteContent;
            }
        }

        public IReadOnlyList<PipelineProtocol.MetaEntry> MetaData
        {
            get
            {
                return _remoteMetadata;
            }
        }

        public override void Dispose()
        {
            Clear();
            base.Dispose();
        }

        /// <summary>
        /// Returns null for a project whose file system has not been loaded through LoadFileSystem.
        /// </summary>
        public string GetRemotePortalId(Guid projectKey)
        {
            string remotePortalId;
            _remotePortalIds.TryGetValue(projectKey, out remotePortalId);
            return remotePortalId;
        }

        public void Clear()
        {
            // Do this so we flush any remaining data to the disk cache for anyone that is reading the objects directly from disk
            foreach (var repo in _gitRepos.Values)
            {
                if (repo != null)
                {
                    repo.Dispose();
                }
            }
            _remoteContent = null;
            _remoteMetadata = null;
            _gitRepos.Clear();
        }

        public void PopulateContent(PipelineProtocol.ContentEntry[] remoteContent)
        {
            _remoteContent = remoteContent;
        }

        public void PopulateMeta(PipelineProtocol.MetaEntry[] remoteMetadata)
        {
            _remoteMetadata = remoteMetadata;
        }

        public PipelineProtocol.ContentEntry[] GetAllFilesUnderDirectory(PipelineProtocol.ContentEntry entry)
        {
            // Only entries from the same project and commit count, and directories are left out;
            // GetAllEntriesUnderDirectory below keeps them.
            return
                _remoteContent.Where(cur => entry.ProjectKey == cur.ProjectKey && entry.Commit == cur.Commit)
                .Where(cur => !cur.IsDirectory && entry.Path.IsSubPath(cur.Path))
                .ToArray();
        }

        public PipelineProtocol.ContentEntry[] GetAllEntriesUnderDirectory(PipelineProtocol.ContentEntry entry)
        {
            return
                _remoteContent.Where(cur => entry.ProjectKey == cur.ProjectKey && entry.Commit == cur.Commit)
                .Where(cur => entry.Path.IsSubPath(cur.Path))
                .ToArray();
        }

        public async Task<Repository> GetGitRepo(PipelineLog log, CancellationToken cancel, Guid projectKey)
        {
            Repository repo;
            // A cached null is returned as is, so a project without a repository is not looked up
            // again until Clear.
            if (_gitRepos.TryGetValue(projectKey, out repo))
            {
                return repo;
            }

            string syncPath = null;
            // An empty project key never gets a sync path, so it caches a null repository.
            if (projectKey != Guid.Empty)
            {
                syncPath = await GetSyncPath(log, cancel, projectKey);
            }

            if (syncPath != null && Repository.IsValid(syncPath))
            {
                repo = new Repository(syncPath);
            }

            _gitRepos.Add(projectKey, repo);
            return repo;
        }

        public async Task<GitFileSystemProvider> GetGitFileSystem(PipelineLog log, CancellationToken cancel, Guid projectKey, string commit)
        {
            var repo = await GetGitRepo(log, cancel, projectKey);
            // The repository passed in may be null when none was found for the project.
            var ret = new GitFileSystemProvider(projectKey, repo, commit, _assetSyncCache, _contentHashProvider);
            await ret.RefreshContent(log, cancel);
            return ret;
        }

        public IFileSystemProvider GetClientFileSystem(Guid projectKey, string commit)
        {
            return new ClientFileSystemProvider(this, _remotePortal, _netAgent, _assetSyncCache, projectKey, commit);
        }

        public ContentProvider GetClientContent(PipelineProtocol.ContentEntry entry)
        {
            IFileSystemProvider fileSystem = null;

            // A loaded file system with the same project key and commit is used first; otherwise a
            // new client file system is built for this one call and not added to the loaded list.
            foreach (var loadFileSystem in _loadedFileSystems)
            {

                if (loadFileSystem.ProjectKey == entry.ProjectKey && loadFileSystem.Commit == entry.Commit)
                {
                    fileSystem = loadFileSystem;
                    break;
                }
            }

            if (fileSystem == null)
            {
                fileSystem = GetClientFileSystem(entry.ProjectKey, entry.Commit);
            }
            return fileSystem.OpenPath(entry.Path, entry.IsDirectory);
        }

        protected override async Task<IFileSystemProvider> LoadFileSystem(PipelineLog log, CancellationToken cancel, Guid projectKey, string commit)
        {
            // The id is awaited and recorded before the file system is returned, so
            // GetRemotePortalId has it from then on.
            var remotePortalId = GetRemotePortalId(log, cancel, projectKey);

            _remotePortalIds[projectKey] = await remotePortalId;

            return GetClientFileSystem(projectKey, commit);
        }
    }
}
