/*
 * Moves or copies the selected assets into a directory the user picks in a dialog. IsCopy, read
 * from the binding tag, chooses between copy and move; otherwise the flow is the same. The command
 * checks that the targets are writable, asks for a destination, drops targets that contain it,
 * then places each remaining asset, asking to rename or overwrite on each name clash.
 * CommandExecute refreshes the client's file systems once ExecuteInternal returns, whether it
 * finished or was cancelled partway.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Zenject;

namespace ModestTree.Pipeline
{

    public class InteractiveMoveCopyAssetsCommand : PipelineCommand
	{
		/// <summary>
		/// These are the choices in the name-clash dialog; any answer other than Rename or an
		/// allowed Overwrite stops the whole operation.
		/// </summary>
		enum MoveCopyResponseEnum
		{
			Rename,
			Overwrite,
			Cancel
		}

		[Inject]
		public PipelinePromptsUtilBase PromptsUtil;

        [Inject]
        public ContentUtil ContentUtil;

        bool IsCopy
		{
			// One command class serves both actions: the binding tag "CopyOperation" selects copy,
			// and any other tag selects move.
			get { return Builder.Binding.BindingTag == "CopyOperation"; }
		}

		/// <summary>
		/// Keeps the targets for which IsParentOf(destNode) is false, in their original order, so a
		/// directory is not placed inside a directory it contains.
		/// </summary>
		MetaNode[] Filter(MetaNode destNode)
		{
			var nodes = new List<MetaNode>();

			foreach (var node in Builder.TargetNodes)
			{
				if (!node.IsParentOf(destNode))
				{
					nodes.Add(node);
				}
			}

			return nodes.ToArray();
		}

        protected override Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
			// The command is disabled when nothing is selected or when any selected source is
			// read-only.
			if (Builder.TargetNodes.Length == 0)
			{
				return Task.FromResult(false);
			}

			foreach (var node in Builder.TargetNodes)
			{
				if (node.SourceContent.IsReadOnly)
				{
					return Task.FromResult(false);
				}
			}

			return Task.FromResult(true);
        }

        async Task ExecuteInternal(PipelineLog log, CancellationToken cancel)
        {
            var destNode = await Builder.PromptUtil.SaveProjectDirectory(log, cancel, "Select destination", null, null);

            if (destNode == null)
            {
                // User canceled
                return;
            }

			if (destNode.IsReadOnly || !destNode.IsDirectory)
			{
				await PromptsUtil.MessageBox("Invalid Directory", "Select another directory and try again.", PipelinePromptsUtilBase.Dialogs.Ok);
				return;
			}

			// Maps the picked destination back to its tree node, whose children are compared with
			// each source's parent.
			var node = Builder.Tree.RootNode.FindContentNode(destNode);
			var nodes = Filter(node);

			if (nodes.Length == 0)
			{
				await PromptsUtil.MessageBox("No Content", "All of the files already exist in the destination.", PipelinePromptsUtilBase.Dialogs.Ok);
				return;
			}

			var destName = "";

			foreach (var currentNode in nodes)
			{
				// Assets already directly inside the destination are skipped, because they would
				// land on themselves.
				if (currentNode.Parent == node)
				{
                    continue;
				}

				var source = currentNode.Content;

				var sourceName = Path.GetFileName(source.LocalPath);
				destName = sourceName;

				ContentProvider destination = null;

                // The loop repeats until destName is free or overwrite is chosen; each new name is
                // checked again, so a second clash prompts again.
                while (true)
                {
					destination = node.Content.OpenChildPath(destName);

					if (destination == null || !destination.Exists)
					{
                        break;
					}

                    var message = "The " + (destination.IsDirectory ? "directory" : "file") + " " + destName + " already exists. Would you like to provide a new name?";
                    var response = await PromptsUtil.MessageBox("Existing Content", message, new PipelinePromptsUtilBase.DialogBoxResponse<MoveCopyResponseEnum>[]
                    {
                        new PipelinePromptsUtilBase.DialogBoxResponse<MoveCopyResponseEnum>{ Key = MoveCopyResponseEnum.Rename, DisplayText = "Rename" },
                        new PipelinePromptsUtilBase.DialogBoxResponse<MoveCopyResponseEnum>{ Key = MoveCopyResponseEnum.Overwrite, DisplayText = "Overwrite" },
                        new PipelinePromptsUtilBase.DialogBoxResponse<MoveCopyResponseEnum>{ Key = MoveCopyResponseEnum.Cancel, DisplayText = "Cancel"},
                    });

                    if (response != MoveCopyResponseEnum.Rename)
                    {
                        // Overwrite is allowed only when source and destination are both files or
                        // both directories. Otherwise, or on Cancel, the method returns, and
                        // assets handled in earlier iterations stay moved or copied.
                        if (response != MoveCopyResponseEnum.Overwrite || destination.IsDirectory != source.IsDirectory)
                        {
                            return;
                        }
                        break;
                    }

					var msg = "Enter a new name for " + sourceName;
					// For example, a clash while copying "tree.png" suggests "Copied tree", and
					// the original extension is added back to the answer to give "Copied
					// tree.png".
					var suggested = (IsCopy ? "Copied " : "Moved ") + Path.GetFileNameWithoutExtension(sourceName);
					suggested = await PromptsUtil.InputPrompt("New Name", "Name", msg, suggested, "Ok");

					if (suggested == null)
					{
						// Cancel the whole operation
						return;
					}

					destName = suggested + Path.GetExtension(sourceName);
                }

				// If we get here, we're either performing an overwrite
				// or the specific destination doesn't exist
				// So we simply open it for create
				if (destination == null || !destination.Exists)
				{
					// The source's directory flag is passed so that the new child is opened as the
					// same kind of entry.
					destination = node.Content.OpenChildPath(destName, source.IsDirectory);
				}

                // Each asset is copied or moved and awaited before the next one's name clash is
                // checked.
                if (IsCopy)
				{
					await ContentUtil.Copy(log, cancel, source, destination, true);
				}
                else
                {
					await ContentUtil.Move(log, cancel, source, destination, true);
                }
			}
		}

        protected override async Task<object> CommandExecute(PipelineLog log, CancellationToken cancel)
        {
            await ExecuteInternal(log, cancel);

			// This runs even when ExecuteInternal stopped early, so partial results are picked up.
			await Builder.Client.UpdateFileSystems(log, cancel);
            return null;
        }
    }
}
