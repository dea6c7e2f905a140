/*
 * Opens the folder that holds the selected node's primary content, or the tree root's folder, in
 * Windows Explorer. It resolves the content's full path and takes the parent directory when the
 * content is a file. It quotes the path so that spaces stay inside one argument.
 */
using System.Threading.Tasks;
using ModestTree.Util.Debugging;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    public class OpenContainingDirectoryCommand : PipelineCommand
    {
        protected override Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
            // Zero targets are accepted and mean the root.
            return Task.FromResult(Builder.TargetNodes.Length == 0 || Builder.TargetNodes.Length == 1);
        }

        protected override async Task<object> CommandExecute(PipelineLog log, CancellationToken cancel)
        {
            ContentProvider content;

            if (Builder.TargetNodes.Length == 0)
            {
                content = Builder.Tree.RootNode.Content;
            }
            else
            {
                var node = Builder.TargetNodes[0].FindPrimaryContentNode();
                content = node.Content;
            }

            var path = await content.GetFileFullPath(log, cancel);

            if (!content.IsDirectory)
                path = Path.GetDirectoryName(path);

            Process.Start("explorer.exe", "\"" + path + "\"");
            return null;
        }
    }
}
