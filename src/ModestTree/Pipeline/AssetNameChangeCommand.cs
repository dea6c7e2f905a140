/*
 * Asks the user for a new name for one selected asset and keeps the asset's original extension. It
 * rejects names that are invalid or that clash with an existing file or directory, then passes the
 * old and new content to the subclass's ChangeAsset and refreshes the client's file systems.
 * Subclasses supply only the dialog texts and the change itself. CommandValidate gates the command
 * before CommandExecute runs, and the injected PromptsUtil and ContentUtil are available to
 * subclasses.
 */
using System.Threading.Tasks;
using System.Threading;
using System;
using System.IO;
using Debug = UnityEngine.Debug;
using Zenject;

namespace ModestTree.Pipeline
{
	public abstract class AssetNameChangeCommand : PipelineCommand
	{
		protected abstract string PromptTitle
		{
			get;
		}

		protected abstract string PromptMessage
		{
			get;
		}

		protected abstract string InputLabelText
		{
			get;
		}

		protected abstract string ConfirmationText
		{
            get;
        }

        protected abstract string ErrorTitle
        {
            get;
        }

        protected abstract Task ChangeAsset(PipelineLog log, CancellationToken cancel, ContentProvider oldContent, ContentProvider newContent);

        [Inject]
        public PipelinePromptsUtilBase PromptsUtil;

        [Inject]
        public ContentUtil ContentUtil;

        protected override Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
            // The command is enabled only for exactly one target whose node has a parent, which
            // excludes the root, and whose source content is writable.
            return Task.FromResult(Builder.TargetNodes.Length == 1 && Builder.Node.Parent != null && !Builder.Node.SourceContent.IsReadOnly);
        }

        protected override async Task<object> CommandExecute(PipelineLog log, CancellationToken cancel)
        {
            Assert.That(Builder.TargetNodes.Length == 1, "invalid selection for given command");

            var node = Builder.TargetNodes[0];

            // The extension is split off so the user edits only the stem and cannot change it; for
            // example "icon.png" is shown as "icon", and an entry of "logo" becomes "logo.png".
            var initialName = Path.GetFileNameWithoutExtension(node.Name);
            var existingExtension = Path.GetExtension(node.Name);

            var newName = await PromptsUtil.InputPrompt(PromptTitle, InputLabelText, PromptMessage, initialName, ConfirmationText);

            if (newName == null)
            {
                // user cancelled
                return null;
            }

            newName += existingExtension;
            // The check runs on the full name including the extension, so the extension itself
            // must also pass PipelineUtil.IsValidFileName.
            if(!PipelineUtil.IsValidFileName(newName))
            {
                await PromptsUtil.MessageBox(ErrorTitle, "The name '" + newName + "' contains invalid characters or is reserved for internal use", PipelinePromptsUtilBase.Dialogs.Ok);
                return null;
            }
            // check to see if the file or directory already exists

            var fileSystem = node.SourceContent.FileSystem;
            var normalizedFilename = PathUtil.ChangeFilename(node.SourceContent.LocalPath, newName);
            var origFileName = PathUtil.ChangeFilename(node.SourceContent.LocalPath, node.Name); // NOTE: we only use this to check to see if we the file we tried to create is just a case change

            // A clash is ignored when the paths differ only in letter case, so renaming "icon.png"
            // to "Icon.png" passes even if the lookup finds the original entry; the false argument
            // checks files and the true argument at the next check covers directories.
            if(fileSystem.FileExists(normalizedFilename, false) && normalizedFilename.ToLowerInvariant() != origFileName.ToLowerInvariant())
            {
                await PromptsUtil.MessageBox(ErrorTitle, "A file with the name '" + newName + "' already exists", PipelinePromptsUtilBase.Dialogs.Ok);
                return null;
            }

            if(fileSystem.FileExists(normalizedFilename, true) && normalizedFilename.ToLowerInvariant() != origFileName.ToLowerInvariant())
            {
                await PromptsUtil.MessageBox(ErrorTitle, "A directory with the name '" + newName + "' already exists", PipelinePromptsUtilBase.Dialogs.Ok);
                return null;
            }

            // updating is true when the target path already resolves, as in a case-only rename.
            // The existing entry is then wrapped in a new ContentProvider instead of being opened
            // for create, and the flag is passed on to UpdateFileSystems.
            var updating = fileSystem.FileExists(normalizedFilename, true) || fileSystem.FileExists(normalizedFilename, false);
            ContentProvider newContent;
            if (updating)
            {
                newContent = new ContentProvider(node.SourceContent.FileSystem, normalizedFilename, node.SourceContent.IsDirectory, "");
            }
            else
            {
                newContent = node.SourceContent.FileSystem.OpenForCreate(normalizedFilename, node.SourceContent.IsDirectory);
            }

            // The subclass performs the change before the refresh, so the file systems pick up its
            // result.
            await ChangeAsset(log, cancel, node.SourceContent, newContent);
            await Builder.Client.UpdateFileSystems(log, cancel, updating);
            return null;
        }
    }
}
