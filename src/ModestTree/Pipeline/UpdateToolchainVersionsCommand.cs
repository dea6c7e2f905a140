/*
 * Updates the default toolchain versions of each selected node. A node is saved only when all of
 * its bindings updated; otherwise a warning is logged for each binding that failed, and that
 * node's meta file is left unsaved.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Pipeline
{
    class UpdateToolchainVersionsCommand : PipelineCommand
    {
        protected override Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
            return Task.FromResult(Builder.TargetNodes.Length > 0);
        }

        protected override async Task<object> CommandExecute(PipelineLog log, CancellationToken cancel)
        {
            foreach (var node in Builder.TargetNodes)
            {
                // Returns the bindings that could not be updated; an empty collection means every
                // binding on the node updated.
                var failedBindings = node.UpdateDefaultToolchainVersions();

                if (failedBindings.Count > 0)
                {
                    foreach (var failedBinding in failedBindings)
                    {
                        log.Warn($"{failedBinding.InstalledPlugin}v{failedBinding.InstalledVersion}" +
                            " had failed to update. Make sure the plugin" +
                            $" {failedBinding.LookupName} is installed.");
                    }
                }
                else
                {
                    // Only nodes with no failed bindings reach here, so a partial update is never
                    // written to disk.
                    await Builder.SaveMetaFile(log, cancel, node);
                }
            }

            return null;
        }
    }
}
