/*
 * Asks once for confirmation, then deletes the command's target nodes from their source file
 * systems, meta file before file, and then rescans the project's file systems. Validation and
 * execution both read Builder.TargetNodes. Execution first narrows them to the outermost targets,
 * so a nested target is not deleted a second time after its parent.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenject;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// Deletes the target files and folders with their meta files, after the user says yes. A
    /// target inside another target goes with it; the project root and read-only content are
    /// never deleted.
    /// </summary>
    public class DeleteAssetsCommand : PipelineCommand
    {
        [Inject]
        public PipelinePromptUtil PromptsUtil;

        /// <summary>
        /// Keeps a target only when no other target is its parent. For targets A, A/b and C it
        /// returns A and C, since deleting A takes A/b with it.
        /// </summary>
        MetaNode[] Outermost()
        {
            var targets = Builder.TargetNodes;
            return targets.Where(x => !targets.Any(other => other != x && other.IsParentOf(x))).ToArray();
        }

        protected override Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
            return Task.FromResult(Builder.TargetNodes.Length > 0 &&
                Builder.TargetNodes.All(x => !x.IsRoot && !x.SourceContent.IsReadOnly));
        }

        protected override async Task<object> CommandExecute(PipelineLog log, CancellationToken cancel)
        {
            var targets = Outermost();
            var message = targets.Length == 1
                ? "Delete '{0}'?".Fmt(targets[0].Name)
                : "Delete these {0} items?".Fmt(targets.Length);

            // Any response other than Yes returns before anything is touched.
            if (await PromptsUtil.MessageBox("Delete", message, PipelinePromptUtil.Dialogs.YesNo) != PipelinePromptUtil.Responses.Yes)
            {
                return null;
            }

            foreach (var node in targets)
            {
                var content = node.SourceContent;

                // The meta file is removed only when one exists, and always before the file it
                // belongs to.
                if (content.FileSystem.MetaExists(content.LocalPath, content.IsDirectory))
                {
                    await content.DeleteMeta(log, cancel);
                }

                await content.DeleteFile(log, cancel);
            }

            // Rescans the primary project so the tree reflects the deletions. With forceRefresh
            // false, the provider reloads only if it reports that a refresh is needed.
            await Builder.Client.UpdateFileSystems(log, cancel, false);
            return null;
        }
    }
}
