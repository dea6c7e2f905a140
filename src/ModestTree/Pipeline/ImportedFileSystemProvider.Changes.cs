using System;
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// Imported content is generated and read-only: it has no changes to push or pull, no file
    /// dates of its own and nothing to release.
    /// </summary>
    public partial class ImportedFileSystemProvider
    {
        public Task PushChanges(PipelineLog log, CancellationToken cancel, string commitMessage)
        {
            throw new NotSupportedException();
        }

        public Task PullChanges(PipelineLog log, CancellationToken cancel)
        {
            throw new NotSupportedException();
        }

        public DateTime? GetFileLastModified(string path, bool isDirectory)
        {
            return null;
        }

        public void Dispose()
        {
        }
    }
}
