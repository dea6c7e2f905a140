/*
 * Cleans the selected nodes and runs their imports again. Both methods build a fresh production
 * resolver over the targets for all platforms. Validation passes when any result uses an import
 * toolchain. Execution first cleans every resolved key, then calls ProcessImport only for results
 * that have an import toolchain.
 */
using System.Threading.Tasks;
using ModestTree.Util.Debugging;
using System.Linq;
using System.Threading;

namespace ModestTree.Pipeline
{
    public class ForceReimportCommand : PipelineCommand
    {
        protected override async Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
            var includedProductions = Builder.CreateProductionResolver();

            await includedProductions.IncludeRange(log, cancel, Builder.TargetNodes, PipelinePlatforms.All);

            return
                includedProductions.Results.Count > 0 &&
                    includedProductions.Results.Any(cur => cur.Toolchain.IsImportToolchain);
        }

        protected override async Task<object> CommandExecute(PipelineLog log, CancellationToken cancel)
        {
            var includedProductions = Builder.CreateProductionResolver();

            await includedProductions.IncludeRange(log, cancel, Builder.TargetNodes, PipelinePlatforms.All);

            // The clean covers all resolved keys, including those of toolchains that are not
            // imports; those are not processed again below.
            await Builder.Client.CleanSpecific(log, cancel, includedProductions.Keys);

            foreach (var result in includedProductions.Results)
            {
                if (result.Toolchain.IsImportToolchain)
                {
                    await Builder.Client.ProcessImport(log, cancel, result.Node, result.Toolchain);
                }
            }

            return null;
        }
    }
}
