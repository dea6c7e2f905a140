using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Util.Debugging;

namespace ModestTree.Pipeline
{
    public class ProjectDirectoryScanner : PipelineImporter
    {
        /// <summary>
        /// Pass 1 clears IsScanned on every child, pass 2 sets it on each child that still has
        /// content, pass 3 removes whatever stayed false. These passes must run in this order.
        /// </summary>
        protected override async Task ScanSelf(PipelineLog log, CancellationToken cancel)
        {

            // Mark all dependencies are not scanned yet
            foreach (var node in MetaNode.Children)
            {
                node.IsScanned = false;
            }

            // Gather all existing and new assets
            foreach (var content in MetaNode.Content.GetChildren())
            {
                var localPath = content.LocalPath;

                if (PipelineUtil.IsReservedPath(localPath))
                {
                    continue;
                }

                var fileName = Path.GetFileName(localPath);
                var child = MetaNode.FindPath(fileName);

                // FindPath matched a child whose stored name differs from the file name, for
                // example only in letter case. That child is dropped so RequirePath below creates
                // one under the exact name.
                if (child != null && child.Name != fileName)
                {
                    // Remove the content binding as this case is not resolvable
                    child.Remove();
                }

                child = MetaNode.RequirePath(fileName);
                // The binding key is rebuilt on every scan, so a file that changes between file
                // and directory gets a matching key.
                child.BindingKey = BindingKey.FromFileName(fileName, content.IsDirectory, null);
                child.IsPrimaryContent = true;
                child.IsScanned = true;
                await Builder.RunUpdateNodeBindings(log, cancel, child, content);
            }

            // Perform culling of removed entities
            for (int i = MetaNode.Children.Count - 1; i >= 0; i--)
            {
                var node = MetaNode.Children[i];
                if (!node.IsScanned)
                {
                    node.Remove();
                }
            }
        }

        protected override Task ImportSelf (PipelineLog log, CancellationToken cancel)
        {
            // Scanning and importing are basically the same thing for this importer
            return Task.CompletedTask;
        }
    }
}
