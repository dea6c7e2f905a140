using System.Threading;
using System.Threading.Tasks;
using ModestTree;

namespace ModestTree.Pipeline
{
    // Include the files under another project's import directory as if it was this project's import directory.  Useful
    // for sharing content between projects without having to copy it into multiple directories.
    public class SharedDirectoryScanner : ProjectDirectoryScanner
    {
        [PipelineConfigurable]
        public SharedProjectReference Project = new SharedProjectReference();

        protected override async Task ScanSelf(PipelineLog log, CancellationToken cancel)
        {
            if (Project.ProjectKey == System.Guid.Empty)
            {
                // No link up the shared files so do not scan
                return;
            }

            var fileSystem = await Builder.ProjectProvider.GetFileSystem(log, cancel, Project.ProjectKey, Project.CommitHash);

            if (fileSystem == null)
            {
                PipelineLoggerExtensions.Error(log, "reference project or requested commit hash not found");
                return;
            }

            for (var current = MetaNode.Parent; current != null; current = current.Parent)
            {
                if (current.Content.FileSystem.ProjectKey == fileSystem.ProjectKey)
                {
                    PipelineLoggerExtensions.Error(log, "reference project can not be scanned recursively");
                    return;
                }
            }

            MetaNode.OverrideContent = fileSystem.OpenPath("");
            await base.ScanSelf(log, cancel);
        }
    }
}
