/*
 * Resolves the target nodes' productions for all platforms through a production resolver, and the
 * command is valid only when that resolution finds at least one. Execution resolves again, cleans
 * exactly the resolved production keys from the cache, and then runs each result's toolchain
 * afresh. Import toolchains go through import and all others through export.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// Cleans every production of the targets on every platform and makes each again: imports
    /// are imported, the rest exported.
    /// </summary>
    public class ForceRebuildCommand : PipelineCommand
    {
        async Task<ProductionResolver> ResolveTargets(PipelineLog log, CancellationToken cancel)
        {
            var resolver = Builder.CreateProductionResolver();
            await resolver.IncludeRange(log, cancel, Builder.TargetNodes, PipelinePlatforms.All);
            return resolver;
        }

        protected override async Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
            // This resolution is thrown away. CommandExecute repeats it, so validation and
            // execution each pay for a full resolve.
            return (await ResolveTargets(log, cancel)).Results.Count > 0;
        }

        protected override async Task<object> CommandExecute(PipelineLog log, CancellationToken cancel)
        {
            var resolver = await ResolveTargets(log, cancel);

            // Cleaning must come first. ProcessExport returns a cached valid production that is
            // still present, so without this step the exports would not run again.
            await Builder.Client.CleanSpecific(log, cancel, resolver.Keys);

            foreach (var result in resolver.Results)
            {
                if (result.Toolchain.IsImportToolchain)
                {
                    await Builder.Client.ProcessImport(log, cancel, result.Node, result.Toolchain);
                }
                else
                {
                    await Builder.Client.ProcessExport(log, cancel, result.Node, result.Toolchain);
                }
            }

            return null;
        }
    }
}
