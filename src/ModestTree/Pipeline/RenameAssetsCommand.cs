/*
 * Renames one selected asset after prompting for a new base name, keeping the original extension.
 * The rename is refused when the name is invalid or another file or directory already has that
 * name. The content is moved to the new path and the client's file systems are refreshed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Pipeline
{
    public class RenameAssetsCommand : PipelineCommand
    {
        // Injected
        [Inject] public PipelinePromptUtil PromptsUtil;
        [Inject] public ContentUtil ContentUtil;

        protected override Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
            // Requires exactly one selected node that has a parent and is primary content whose
            // source is writable.
            return Task.FromResult(Builder.TargetNodes.Length == 1 && Builder.TargetNodes[0].Parent != null && Builder.TargetNodes [0].IsPrimaryContent && !Builder.TargetNodes [0].SourceContent.IsReadOnly);
        }

        protected override async Task<object> CommandExecute (PipelineLog log, CancellationToken cancel)
        {
            Assert.That(Builder.TargetNodes.Length == 1,
                "invalid selection for given command");

            var node = Builder.TargetNodes[0];
            var nameNoExt = Path.GetFileNameWithoutExtension(node.Name);
            var existingExtension = Path.GetExtension(node.Name);

            // Only the part without the extension is edited; the old extension is added back
            // below, so a rename cannot change the asset type.
            var name = await PromptsUtil.InputPrompt ("Rename Asset", "Enter a new name for the asset", nameNoExt, true);

            // A null result means the prompt was cancelled.
            if (name == null)
            {
                return null;
            }

            name += existingExtension;

            if (!PipelineUtil.IsValidFileName(name))
            {
                await PromptsUtil.MessageBox("Rename Asset Error", "The name '{0}' contains invalid characters or is reserved for internal use".Fmt(name), PipelinePromptUtil.Dialogs.Ok);
                return null;
            }

            var fileSystem = node.SourceContent.FileSystem;
            var newPath = node.SourceContent.LocalPath.ChangeFilename(name);
            var originalPath = node.SourceContent.LocalPath.ChangeFilename(node.Name);

            // The lowercase comparison lets a case-only rename such as "Foo.png" to "foo.png"
            // through, where the only match is the asset itself.
            if (fileSystem.FileExists(newPath, false) && newPath.ToLowerInvariant() != originalPath.ToLowerInvariant())
            {
                await PromptsUtil.MessageBox("Rename Asset Error", "A file with the name '{0}' already exists".Fmt(name), PipelinePromptUtil.Dialogs.Ok);
                return null;
            }

            if (fileSystem.FileExists(newPath, true) && newPath.ToLowerInvariant() != originalPath.ToLowerInvariant())
            {
                await PromptsUtil.MessageBox("Rename Asset Error", "A directory with the name '{0}' already exists".Fmt(name), PipelinePromptUtil.Dialogs.Ok);
                return null;
            }

            // When the target path already exists, as in a case-only rename, the existing path is
            // wrapped instead of being created anew, and the client update is told it is an
            // update.
            var updating = fileSystem.FileExists(newPath, true) || fileSystem.FileExists(newPath, false);
            var destination = updating ? new ContentProvider(node.SourceContent.FileSystem, newPath, node.SourceContent.IsDirectory, "") : node.SourceContent.FileSystem.OpenForCreate(newPath, node.SourceContent.IsDirectory);
            await ContentUtil.Move(log, cancel, node.SourceContent, destination, false);
            await Builder.Client.UpdateFileSystems(log, cancel, updating);

            return null;
        }
    }
}
