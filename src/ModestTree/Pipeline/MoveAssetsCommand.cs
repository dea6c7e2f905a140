/*
 * Moves the selected assets into a folder: the first target node is the destination directory,
 * which must be writable, and the remaining nodes are the sources. Validation requires writable
 * sources and at least one source still left after Filter. Execution walks the filtered sources
 * and skips any already directly inside the destination. It settles name clashes through a Rename,
 * Overwrite or Cancel dialog and then moves each item with ContentUtil. The file systems are
 * refreshed after the loop, even when the user stops partway.
 */
using System.Threading.Tasks;
using ModestTree.Util.Debugging;
using System.Linq;
using System.Collections.Generic;
using ModestTree;
using System.IO;
using System.Threading;
using UnityEngine;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Pipeline
{
    public class MoveAssetsCommand : PipelineCommand
    {
        [Inject]
        public PipelinePromptUtil PromptsUtil;

        [Inject]
        public ContentUtil ContentUtil;

        /// <summary>
        /// Keeps the destination at index 0 and adds each later node unless it equals the
        /// destination or IsParentOf reports it a parent of the destination. For example, targets
        /// [A, A, B] give [A, B].
        /// </summary>
        MetaNode[] Filter(MetaNode[] nodes)
        {
            var result = new List<MetaNode>();
            result.Add(nodes[0]);
            for (int i = 1; i < nodes.Length; i++)
                if (!Builder.TargetNodes[i].IsParentOf(Builder.TargetNodes[0]) && Builder.TargetNodes[0] != Builder.TargetNodes[i])
                    result.Add(Builder.TargetNodes[i]);
            return result.ToArray();
        }

        protected override Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
            if (Builder.TargetNodes.Length < 2)
                return Task.FromResult(false);

            if (Builder.TargetNodes[0].Content.IsReadOnly || !Builder.TargetNodes[0].BindingKey.IsDirectory)
                return Task.FromResult(false);

            for (int i = 1; i < Builder.TargetNodes.Length; i++)
            {
                if (Builder.TargetNodes[i].SourceContent.IsReadOnly)
                    return Task.FromResult(false);
            }

            // A count below two after filtering means no source is left to move.
            if (Filter(Builder.TargetNodes).Length < 2)
                return Task.FromResult(false);

            return Task.FromResult(true);
        }

        enum MoveResponseEnum
        {
            Rename,
            Overwrite,
            Cancel,
        }

        async Task ExecuteInternal(PipelineLog log, CancellationToken cancel)
        {
            var overwriteAll = false;
            var sources = Filter(Builder.TargetNodes);
            for (int i = 1; i < sources.Length; i++)
            {
                // A source whose parent is already the destination is left where it is.
                if (sources[i].Parent == sources[0])
                    continue;

                ContentProvider source = sources[i].Content;

                string sourceName = Path.GetFileName(source.LocalPath);
                string destName = sourceName;
                ContentProvider dest;

                // Loops until destName names no existing content or the user picks Overwrite. A
                // Rename goes back around to check the new name.
                while (true)
                {
                    dest = sources[0].Content.OpenChildPath(destName);

                    if (dest == null || !dest.Exists || overwriteAll)
                        break;

                    var dialogBoxText = StringExtensions.Fmt("The {0} {1} already exists. Would you like to provide a new name?",
                        dest.IsDirectory ? "directory" : "file", destName);

                    var options = new PipelinePromptUtil.DialogBoxResponse<MoveResponseEnum>[]
                        {
                            new PipelinePromptUtil.DialogBoxResponse<MoveResponseEnum>()
                            {
                                Key = MoveResponseEnum.Rename,
                                DisplayText = "Rename",
                            },
                            new PipelinePromptUtil.DialogBoxResponse<MoveResponseEnum>()
                            {
                                Key = MoveResponseEnum.Overwrite,
                                DisplayText = "Overwrite",
                            },
                            new PipelinePromptUtil.DialogBoxResponse<MoveResponseEnum>()
                            {
                                Key = MoveResponseEnum.Cancel,
                                DisplayText = "Cancel",
                            },
                        };

                    var result = await PromptsUtil.MessageBox("Existing Content", dialogBoxText, options);

                    if (result == MoveResponseEnum.Rename)
                    {
                        var newNamePromptText = StringExtensions.Fmt("Enter a new name for {0}", sourceName);
                        // The suggestion leaves out the extension, which is added back after
                        // entry. For example, 'tex.png' suggests 'Moved tex', and an entry of
                        // 'tex2' gives 'tex2.png'.
                        var newNamePromptValue = "Moved " + Path.GetFileNameWithoutExtension(sourceName);

                        var newSourceBaseName = await PromptsUtil.InputPrompt("New Name", newNamePromptText, newNamePromptValue);

                        // Dismissing the name prompt stops the whole move, and sources moved
                        // earlier stay moved.
                        if (newSourceBaseName == null)
                            return;

                        destName = newSourceBaseName + Path.GetExtension(sourceName);

                        continue;
                    }

                    // Cancel ends the loop over all remaining sources. Overwrite is refused when
                    // one side is a directory and the other is a file.
                    if (result != MoveResponseEnum.Overwrite || dest.IsDirectory != source.IsDirectory)
                    {
                        return;
                    }

                    break;
                }

                // When nothing exists at the name, opens the child again, passing whether the
                // source is a directory. An existing destination chosen for overwrite is kept as
                // opened.
                if (dest == null || !dest.Exists)
                    dest = sources[0].Content.OpenChildPath(destName, source.IsDirectory);

                await ContentUtil.Move(log, cancel, source, dest, true);
            }
        }

        protected override async Task<object> CommandExecute(PipelineLog log, CancellationToken cancel)
        {
            await ExecuteInternal(log, cancel);
            await Builder.Client.UpdateFileSystems(log, cancel, false);
            return null;
        }
    }
}
