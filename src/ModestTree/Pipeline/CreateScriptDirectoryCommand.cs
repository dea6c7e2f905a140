/*
 * Creates a folder the way the base command does, then prepares it for scripts. After the file
 * systems refresh, it looks up the new child node and finds the explicit directory-processor
 * binding on it across all platforms. It clones that configuration, sets its Product to the
 * compiler and writes the copy back as the node's meta configuration. Any step that finds nothing
 * shows an error box and stops.
 */
using System.Threading.Tasks;
using ModestTree.Util.Debugging;
using System.Linq;
using System.Threading;
using ModestTree;
using ModestTree.Mellevo;
using System;
using UnityEngine;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Pipeline
{
    public class CreateScriptDirectoryCommand : CreateDirectoryCommand
    {
        /// <summary>
        /// Hides the base constant with new, so this override's prompt uses this title while the
        /// base methods keep their own.
        /// </summary>
        protected new const string MessageBoxTitle = "Create Script Folder";

        protected override async Task<object> CommandExecute(PipelineLog log, CancellationToken cancel)
        {
            MetaNode importIntoNode;

            if (Builder.TargetNodes.Length == 0)
                importIntoNode = Builder.Tree.RootNode;
            else if (Builder.TargetNodes.Length == 1)
                importIntoNode = Builder.TargetNodes[0];
            else
                throw Assert.CreateException();

            var newDirectoryName = await PromptsUtil.InputPrompt(MessageBoxTitle, "Enter Folder Name", string.Empty, true);

            MetaNode newEmptyNode;

            if (newDirectoryName == null || await CreateDirectory(importIntoNode, newDirectoryName) == false)
                return null;

            await Builder.Client.UpdateFileSystems(log, cancel, false);

            // The lookup runs after the refresh so that the new directory can appear among the
            // children of importIntoNode.
            newEmptyNode = importIntoNode.GetChild(newDirectoryName);

            if (newEmptyNode == null)
            {
                await MessageBoxError("Something went wrong finding new directory '{0}'".Fmt(newDirectoryName));
                return null;
            }

            PipelineConfiguration config = Builder.Registry.FindExplicitBinding(
                new PipelineConfiguration(PipelineUtil.TeakDirectoryProcessor),
                newEmptyNode.BindingKey,
                platforms: PipelinePlatforms.All).FirstOrDefault()?.Configuration;

            if (config == null)
            {
                await MessageBoxError("Something went wrong when trying to get '{0}' ready for scripts".Fmt(newDirectoryName));
                return null;
            }

            // Cloning leaves the looked-up binding's configuration untouched while the copy is
            // edited and saved.
            PipelineConfiguration updatedConfig = Builder.MetaUtil.Clone(config);

            updatedConfig.Update("Product", typeof(MtProducts), MtProducts.Compiler, isSerialized: true);

            await Builder.Client.SetMetaConfiguration(log, cancel, newEmptyNode, new[] { updatedConfig }, true);

            return null;
        }
    }
}
