using System;
using System.Threading;
using System.Threading.Tasks;
using LibGit2Sharp;

namespace ModestTree.Pipeline.Vcs
{
    /// <summary>
    /// A project's content at one commit of its local git repository. An empty commit stands for
    /// the head of the checked-out branch; RefreshContent resolves it to the commit's tree.
    /// </summary>
    public class GitFileSystemProvider
    {
        readonly Guid _projectKey;
        readonly Repository _repository;
        readonly string _commit;

        Commit _resolvedCommit;

        public GitFileSystemProvider(
            Guid projectKey, Repository repository, string commit,
            AssetSyncCache syncCache, IContentHashProvider contentHashProvider)
        {
            _projectKey = projectKey;
            _repository = repository;
            _commit = commit;
        }

        public Task RefreshContent(PipelineLog log, CancellationToken cancel)
        {
            if (_repository == null)
            {
                throw new PipelineException("project {0} has no local git repository".Fmt(_projectKey));
            }

            _resolvedCommit = string.IsNullOrEmpty(_commit)
                ? _repository.Head.Tip
                : _repository.Lookup<Commit>(_commit);

            if (_resolvedCommit == null)
            {
                throw new PipelineException("commit '{0}' not found in the repository of project {1}".Fmt(_commit, _projectKey));
            }

            return Task.CompletedTask;
        }
    }
}
