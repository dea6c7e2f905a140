/*
 * Moves or copies assets into a destination that is part of the selection itself: TargetNodes[0]
 * is the destination directory and every later target is a source. Filter trims the selection, and
 * CommandValidate requires writable content and at least one source left. ExecuteInternal places
 * each source under the destination, asking to rename or overwrite on clashes, and then
 * CommandExecute refreshes the file systems. IsCopy, read from the binding tag, decides between
 * copy and move.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenject;

namespace ModestTree.Pipeline
{
    public class MoveCopyAssetsCommand : PipelineCommand
	{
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
			get { return Builder.Binding.BindingTag == "CopyOperation"; }
		}

		/// <summary>
		/// Keeps the first node as the destination and drops later targets that are parents of it
		/// or the same node; for example [dir/sub, dir, file] becomes [dir/sub, file]. nodes must
		/// be non-empty, because nodes[0] is read unconditionally.
		/// </summary>
		MetaNode[] Filter(MetaNode[] nodes)
		{
			var list = new List<MetaNode>();
			list.Add(nodes[0]);

			for (int i = 1; i < nodes.Length; i++)
			{
				if (!Builder.TargetNodes[i].IsParentOf(Builder.TargetNodes[0])
					&& Builder.TargetNodes[0] != Builder.TargetNodes[i])
				{
					list.Add(Builder.TargetNodes[i]);
				}
			}
			return list.ToArray();
		}

        protected override Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
			if (Builder.ParameterNodes.Length == 0)
			{
				return Task.FromResult(false);
			}

			// The parameter node must be a directory that is writable
			if (Builder.Node.Content.IsReadOnly || !Builder.Node.BindingKey.IsDirectory)
			{
				return Task.FromResult(false);
			}

			foreach(var node in Builder.ParameterNodes)
            {
				if (node.SourceContent.IsReadOnly)
                {
					return Task.FromResult(false);
                }
            }

			var nodes = Filter(Builder.TargetNodes);

			// A count below two means no source survived Filter besides the destination at index
			// 0.
			if (nodes.Length < 2)
			{
				// You can't copy/move a file into itself
				return Task.FromResult(false);
			}

			return Task.FromResult(true);
		}

        async Task ExecuteInternal(PipelineLog log, CancellationToken cancel)
        {
			bool overwriteAll = false;

            var sources = Filter(Builder.TargetNodes);

			// The loop starts at 1 because index 0 is the destination.
			for (int i = 1; i < sources.Length; i++)
            {
                // Sources already directly inside the destination are skipped, because they would
                // land on themselves.
                if (sources[i].Parent == sources[0])
                {
					continue;
                }

				var source = sources[i].Content;

				var sourceName = Path.GetFileName(source.LocalPath);
				var destName = sourceName;

				ContentProvider destination = null;

				// The loop repeats until destName is free or overwrite is chosen, and each new
				// name is checked again.
				while (true)
                {
					destination = sources[0].Content.OpenChildPath(destName);

					if ((destination == null || !destination.Exists) || overwriteAll)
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
				        // Overwrite is allowed only when both entries are files or both are
				        // directories. Otherwise the method returns, sources handled earlier stay
				        // moved or copied, and CommandExecute still refreshes.
				        if (response != MoveCopyResponseEnum.Overwrite || destination.IsDirectory != source.IsDirectory)
				        {
				            return;
				        }
				        break;
				    }
				
					var msg = "Enter a new name for " + sourceName;
					// For example, moving "tree.png" onto an existing name suggests "Moved tree",
					// which becomes "Moved tree.png" once the extension is added back.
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
					// same kind of entry as the source.
					destination = sources[0].Content.OpenChildPath(destName, source.IsDirectory);
				}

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
            // The refresh runs after any exit from ExecuteInternal, including cancellation partway
            // through.
            await Builder.Client.UpdateFileSystems(log, cancel);
            return null;
		}
	}
}
