/*
 * Re-solves the default toolchain for each selected node and saves each node's meta file, one node
 * at a time.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Pipeline
{
    public class RebuildToolchainCacheCommand : PipelineCommand
    {
        protected override Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
            // With no nodes selected the command is not offered.
            return Task.FromResult(Builder.TargetNodes.Length > 0);
        }

        protected override async Task<object> CommandExecute(PipelineLog log, CancellationToken cancel)
        {
            foreach (var node in Builder.TargetNodes)
            {
                node.SolveDefaultToolchain();
                await Builder.SaveMetaFile(log, cancel, node);
            }
            return null;
        }
    }
}
