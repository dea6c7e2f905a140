/*
 * Cleans the stored productions for the target nodes. It also cleans everything under the asset of
 * each production built by an import toolchain.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Pipeline
{
    public class CleanProductionsCommand : PipelineCommand
    {
        protected override async Task<object> CommandExecute(PipelineLog log, CancellationToken cancel)
        {
            var resolveSet = Builder.CreateProductionResolver();
            await resolveSet.IncludeRange(log, cancel, Builder.TargetNodes, PipelinePlatforms.All);

            // Count is read again on every pass. Productions that IncludeRange adds inside the
            // loop are therefore visited too, and their own import descendants get pulled in.
            for (int i = 0; i < resolveSet.Productions.Count; i++)
            {
                var next = resolveSet.Productions[i];

                if (next.IsImportToolchain)
                {
                    var node = Builder.Tree.RootNode.FindAll(next.AssetKey);

                    if (node != null)
                    {
                        await resolveSet.IncludeRange(
                            log, cancel, node.AllDescendants, PipelinePlatforms.All);
                    }
                }
            }

            // With nothing resolved, the client is not called.
            if (resolveSet.Productions.Count > 0)
            {
                await Builder.Client.CleanSpecific(log, cancel, resolveSet.Keys);
            }

            return null;
        }
    }
}
