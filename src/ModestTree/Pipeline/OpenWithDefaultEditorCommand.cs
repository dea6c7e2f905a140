/*
 * Opens each selected file with its default application by passing the file's full path to
 * Process.Start, one file at a time in selection order. Validation needs at least one target, and
 * every target must be primary content bound to a file.
 */
using System.Threading.Tasks;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    public class OpenWithDefaultEditorCommand : PipelineCommand
    {
        protected override Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
            return Task.FromResult(Builder.TargetNodes.Length != 0 && Builder.TargetNodes.All(cur => cur.IsPrimaryContent && cur.BindingKey.IsFile));
        }

        protected override async Task<object> CommandExecute(PipelineLog log, CancellationToken cancel)
        {
            foreach (var node in Builder.TargetNodes)
                Process.Start(await node.Content.GetFileFullPath(log, cancel));
            return null;
        }
    }
}
