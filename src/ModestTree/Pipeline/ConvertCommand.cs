/*
 * Converts each target node into the binding chosen by TargetBindingKey and writes the results
 * into a directory the user picks. For every node it solves a toolchain, has the client evaluate
 * it, then copies each output file into that directory under its path relative to the production's
 * working directory. A meta sidecar carrying the output's key and binding goes next to each file.
 * At the end the client's file systems are refreshed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Zenject;

namespace ModestTree.Pipeline
{
    public class ConvertCommand : PipelineCommand
    {
        /// <summary>
        /// Supplied through Factory, whose single BindingKey parameter becomes this target.
        /// </summary>
        [Inject]
        public BindingKey TargetBindingKey;

        public new class Factory : PlaceholderFactory<BindingKey, ConvertCommand>
        {
        }

        /// <summary>
        /// Conversion has no preconditions of its own, so validation always passes.
        /// </summary>
        protected override Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
            return Task.FromResult<bool>(true);
        }

        protected override async Task<object> CommandExecute(PipelineLog log, CancellationToken cancel)
        {
            var outputDirectory = await Builder.PromptUtil.OpenProjectDirectory(log, cancel, "Select write directory");

            // A null directory means the prompt returned nothing, and the command ends without
            // converting anything.
            if (outputDirectory == null)
            {
                return null;
            }

            foreach (var next in Builder.TargetNodes)
            {
                // If the node's binding cannot reach the target on the builder's platforms, the
                // assert stops the whole command rather than skipping this node.
                var toolchain = Builder.Registry.SolveToolchain(next.BindingKey, TargetBindingKey, Builder.Platforms);
                Assert.That(toolchain.IsValid, "failed to solve toolchain to convert {0} into {1}",
                    next.BindingKey, TargetBindingKey);

                using (var sublog = log.OpenInfo("converting {0}", next))
                {
                    var production = await Builder.Client.ProcessEvaluate(sublog, cancel, next, toolchain);

                    foreach (var nextKey in production.OutputKeys)
                    {
                        var curPath = production.PathTable[nextKey];
                        // Making the path relative to the working directory keeps the layout of
                        // the outputs inside the chosen directory.
                        var relPath = PathUtil.GetRelativePath(curPath, production.WorkingDirectory);

                        var curContent = outputDirectory.OpenChildPathForCreate(relPath);
                        var metaFile = new MetaFile();
                        metaFile.Self.Key = nextKey;
                        metaFile.Self.Binding = BindingKey.FromFileName(curPath);

                        // Only the primary output, whose key equals ProductionKey, carries the
                        // production's content references; secondary outputs get a meta file
                        // without them.
                        if (nextKey == production.ProductionKey)
                        {
                            metaFile.Self.ContentReferences = production.References;
                        }

                        using (var readStream = PathUtil.OpenRead(curPath))
                        using (var fileStream = await curContent.GetFileWriteStream(sublog, cancel))
                        {
                            await readStream.CopyToAsync(fileStream, null, cancel);
                        }

                        using (var sidecarStream = await curContent.GetMetaWriteStream(sublog, cancel))
                        {
                            Builder.MetaUtil.WriteMetaFile(sidecarStream, metaFile);
                        }
                    }
                }
            }

            // Runs once after every node has been written, not once per node.
            await Builder.Client.UpdateFileSystems(log, cancel, false);

            return null;
        }
    }
}
