/*
 * Pulls remote changes into each loaded sparse portal file system, and then has the client refresh
 * its file systems. The command is available only while at least one such file system is loaded.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Pipeline
{
    public class PullFileSystemsCommand : PipelineCommand
    {
        protected override Task<bool> CommandValidate (PipelineLog log, CancellationToken cancel)
        {
            // ToArray works on a copy, so changes to the loaded list made elsewhere do not disturb
            // this loop.
            foreach (var fileSystem in Builder.ProjectProvider.LoadedFileSystems.ToArray())
            {
                if (fileSystem is PortalSparseFileSystemProvider)
                {
                    return Task.FromResult(true);
                }
            }

            return Task.FromResult(false);
        }

        protected override async Task<object> CommandExecute (PipelineLog log, CancellationToken cancel)
        {
            var fileSystems = Builder.ProjectProvider.LoadedFileSystems.ToArray();
            foreach (var fileSystem in fileSystems)
            {
                if (fileSystem is PortalSparseFileSystemProvider)
                {
                    await fileSystem.RefreshContent(log, cancel);
                    await fileSystem.PullChanges(log, cancel);
                    await Builder.Client.UpdateFileSystems(log, cancel, false);
                }
            }
            return null;
        }
    }
}
