/*
 * Adds a folder under the single selected directory node, or under the tree root when nothing is
 * selected, after asking the user for its name. CommandValidate allows zero targets or one
 * writable directory, and CommandExecute picks the parent by the same rule. CommandExecute then
 * prompts for a name and hands it to CreateDirectory, which checks the name and any collision and
 * shows an error box when it fails. The file systems are refreshed only when creation succeeded.
 * The script-folder command derives from this class and reuses CreateDirectory and
 * MessageBoxError.
 */
using System.Threading.Tasks;
using ModestTree.Util.Debugging;
using System.Threading;
using ModestTree;
using System.IO;
using System;
using UnityEngine;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Pipeline
{
    public class CreateDirectoryCommand : PipelineCommand
    {
        [Inject]
        public PipelinePromptUtil PromptsUtil;

        protected const string MessageBoxTitle = "Create Folder";

        protected override Task<bool> CommandValidate(PipelineLog log, CancellationToken cancel)
        {
            if (Builder.TargetNodes.Length == 0)
                return Task.FromResult(true);

            if (Builder.TargetNodes.Length == 1)
                return Task.FromResult(Builder.TargetNodes[0].BindingKey.IsDirectory && !Builder.TargetNodes[0].Content.IsReadOnly);

            return Task.FromResult(false);
        }

        protected async Task MessageBoxError(string text)
        {
            await PromptsUtil.MessageBox("Create Folder Error", text, PipelinePromptUtil.Dialogs.Ok);
        }

        /// <summary>
        /// Returns false after an error box, and creates nothing on disk, when the name is invalid
        /// or a file or directory already has that path. The file check runs before the directory
        /// check, so each kind of collision gets its own message.
        /// </summary>
        protected async Task<bool> CreateDirectory(MetaNode node, string newDirectoryName)
        {
            if (!PipelineUtil.IsValidFileName(newDirectoryName))
            {
                await MessageBoxError("The name '{0}' contains invalid characters or is reserved for internal use".Fmt(newDirectoryName));
                return false;
            }

            var content = node.Content;
            Assert.That(!content.IsReadOnly, "expected selected directory to be a local asset");
            var newPath = Path.Combine(content.LocalPath, newDirectoryName);

            if (content.FileSystem.FileExists(newPath, false))
            {
                await MessageBoxError("A file with the name '{0}' already exists".Fmt(newDirectoryName));
                return false;
            }
            if (content.FileSystem.FileExists(newPath, true))
            {
                await MessageBoxError("A directory with the name '{0}' already exists".Fmt(newDirectoryName));
                return false;
            }
            // Passes the same true flag that the directory check above uses.
            content.FileSystem.OpenForCreate(newPath, true);
            return true;
        }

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

            // A null name means the prompt was dismissed, so nothing is created or refreshed.
            if (newDirectoryName == null)
                return null;

            if (await CreateDirectory(importIntoNode, newDirectoryName))
                await Builder.Client.UpdateFileSystems(log, cancel, false);

            return null;
        }
    }
}
