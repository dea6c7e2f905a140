/*
 * Builds and runs file browser dialogs over the pipeline's MetaRoot tree. The Setup methods fill
 * an EventCallbacks object with lambdas that list folders and files, test whether an entry exists,
 * create folders and filter entries. The open and save variants start from a base set and add a
 * ShowFilter. Create and the Create…Dialog methods make the popup and set its mode flags, and
 * ShowAndDispose shows it, waits for the choice and closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Pipeline;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zenject;

namespace ModestTree.Mellevo
{
    public class FilePopupUtil
    {
        readonly FileBrowserPopup.Factory _fileBrowserPopupFactory;
        readonly PipelineWrapper _pipeline;

        public FilePopupUtil(
            FileBrowserPopup.Factory fileBrowserPopupFactory,
            PipelineWrapper pipeline)
        {
            _fileBrowserPopupFactory = fileBrowserPopupFactory;
            _pipeline = pipeline;
        }

        /// <summary>
        /// Builds callbacks for browsing the input side, and the CreateDirectory lambda keeps log
        /// and cancelToken for every folder it creates. With expandImportsAsFolders, any node with
        /// children is listed as a folder and only childless file nodes as files. A file-keyed node
        /// with two children therefore appears once, as a folder. Without it, only BindingKey
        /// decides.
        /// </summary>
        public FileBrowserPopup.EventCallbacks SetupInputEvents(
            bool expandImportsAsFolders, PipelineLog log, System.Threading.CancellationToken cancelToken)
        {
            var popupEvents = new FileBrowserPopup.EventCallbacks();

            if (expandImportsAsFolders)
            {
                popupEvents.GetDirectories = projectPath =>
                {
                    // The lookup is synchronous, so its result is wrapped in a completed task to
                    // fit the Task-returning callback. Folders keep MetaRoot order, while files
                    // are sorted in natural order.
                    return Task.FromResult(_pipeline.MetaRoot.FindPath(projectPath).Children
                        .Where(cur => cur.BindingKey.IsDirectory || cur.Children.Count > 0)
                        .Select(cur => cur.Path).ToArray());
                };

                popupEvents.GetFiles = projectPath =>
                {
                    return Task.FromResult(_pipeline.MetaRoot.FindPath(projectPath).Children
                        .Where(cur => cur.BindingKey.IsFile && cur.Children.Count == 0)
                        .OrderBy(x => x.Path, new NaturalOrderStringComparer())
                        .Select(cur => cur.Path).ToArray());
                };
            }
            else
            {
                popupEvents.GetDirectories = projectPath =>
                {
                    return Task.FromResult(_pipeline.MetaRoot.FindPath(projectPath).Children
                        .Where(cur => cur.BindingKey.IsDirectory)
                        .Select(cur => cur.Path).ToArray());
                };

                popupEvents.GetFiles = projectPath =>
                {
                    return Task.FromResult(_pipeline.MetaRoot.FindPath(projectPath).Children
                        .Where(cur => cur.BindingKey.IsFile)
                        .OrderBy(x => x.Path, new NaturalOrderStringComparer())
                        .Select(cur => cur.Path).ToArray());
                };
            }

            popupEvents.DoesEntryExist = filePath =>
            {
                return Task.FromResult(_pipeline.MetaRoot.FindPath(filePath) != null);
            };

            popupEvents.CreateDirectory = (parent, relativeToParentPath) =>
            {
                return PipelineCreateDirectory(parent, relativeToParentPath, log, cancelToken);
            };

            return popupEvents;
        }

        /// <summary>
        /// Opens the new path under parent's content for creation, then refreshes the pipeline file
        /// systems so the next listing includes it. It returns true once the refresh completes, and
        /// an exception from either step reaches the popup's await.
        /// </summary>
        async Task<bool> PipelineCreateDirectory(string parent, string relativeToParentPath, PipelineLog log, System.Threading.CancellationToken cancelToken)
        {
            _pipeline.MetaRoot.FindPath(parent).Content.OpenChildPathForCreate(relativeToParentPath, true);

            await _pipeline.Client.UpdateFileSystems(log, cancelToken, false);
            return true;
        }

        public FileBrowserPopup.EventCallbacks SetupOpenInputEvents(
            List<string> extensions, bool excludeInvalidFolders, PipelineLog log, System.Threading.CancellationToken token)
        {
            // Open dialogs use the expanded view, so file nodes that carry children can be browsed
            // into like folders.
            var popupEvents = SetupInputEvents(true, log, token);

            // With null or empty extensions, no ShowFilter is assigned here.
            if (extensions != null && extensions.Count > 0)
            {
                popupEvents.ShowFilter = (sender, isFolder, filePath) =>
                {
                    var metaNode = _pipeline.MetaRoot.FindPath(filePath);

                    // A folder is kept only if some descendant, at any depth, has a name ending in
                    // one of the extensions. With [".png"], a folder holding only sub/A.PNG is
                    // kept, because the match ignores case.
                    if (isFolder && excludeInvalidFolders)
                    {
                        foreach (MetaNode childNode in metaNode.AllDescendants)
                        {
                            if (extensions.Any(cur => childNode.Name.CaseInsensitiveEndsWith(cur)))
                            {
                                return true;
                            }
                        }
                        return false;
                    }

                    // Otherwise every folder is shown, and a file only when its path ends with one
                    // of the extensions.
                    return isFolder || extensions.Any(cur => filePath.CaseInsensitiveEndsWith(cur));
                };
            }

            return popupEvents;
        }

        public FileBrowserPopup.EventCallbacks SetupSaveInputEvents(
            string saveExtension, bool excludeInvalidFolders, PipelineLog log, System.Threading.CancellationToken token)
        {
            var popupEvents = SetupInputEvents(false, log, token);

            popupEvents.ShowFilter = (sender, isFolder, filePath) =>
            {
                // Read-only entries are hidden, folders included. A null saveExtension lets every
                // file through, and folders always pass the extension test.
                if (_pipeline.MetaRoot.FindPath(filePath).Content.IsReadOnly)
                {
                    return false;
                }
                else if (saveExtension != null && !isFolder && !filePath.CaseInsensitiveEndsWith(saveExtension))
                {
                    return false;
                }

                return true;
            };

            return popupEvents;
        }

        /// <summary>
        /// Builds callbacks for browsing the output side, with the same expanded folder view as
        /// open input dialogs. New folders go through the pipeline's CreateDirectory on parent
        /// joined with the relative path, and no log or cancellation token is passed.
        /// </summary>
        public FileBrowserPopup.EventCallbacks SetupOutputEvents()
        {
            var popupEvents = new FileBrowserPopup.EventCallbacks();

            popupEvents.GetDirectories = projectPath =>
            {
                return Task.FromResult(_pipeline.MetaRoot.FindPath(projectPath).Children
                    .Where(cur => cur.BindingKey.IsDirectory || cur.Children.Count > 0)
                    .Select(cur => cur.Path).ToArray());
            };

            popupEvents.GetFiles = projectPath =>
            {
                return Task.FromResult(_pipeline.MetaRoot.FindPath(projectPath).Children
                    .Where(cur => cur.BindingKey.IsFile && cur.Children.Count == 0)
                    .OrderBy(x => x.Path, new NaturalOrderStringComparer())
                    .Select(cur => cur.Path).ToArray());
            };

            popupEvents.DoesEntryExist = filePath =>
            {
                return Task.FromResult(_pipeline.MetaRoot.FindPath(filePath) != null);
            };

            popupEvents.CreateDirectory = async (parent, relativePath) =>
            {
                await _pipeline.CreateDirectory(PathUtil.Combine(parent, relativePath));
                return true;
            };

            return popupEvents;
        }

        /// <summary>
        /// A ShowFilter is added only when fileTypes has entries. An entry passes when its node's
        /// output file type is in fileTypes and additionalFilter(projectPath, nodePath) returns
        /// true. additionalFilter is called with no null check, so it must be given whenever
        /// fileTypes is non-empty.
        /// </summary>
        public FileBrowserPopup.EventCallbacks SetupOpenOutputEvents(
            string projectPath, List<MtFileTypes> fileTypes, Func<string, string, bool> additionalFilter, bool excludeInvalidFolders)
        {
            var popupEvents = SetupOutputEvents();

            if (fileTypes != null && fileTypes.Count > 0)
            {
                popupEvents.ShowFilter = (sender, isFolder, filePath) =>
                {
                    var metaNode = _pipeline.MetaRoot.FindPath(filePath);

                    // The folder check stops at the first descendant that passes both tests.
                    if (isFolder && excludeInvalidFolders)
                    {
                        foreach (MetaNode childNode in metaNode.AllDescendants)
                        {
                            if (fileTypes.Contains(_pipeline.GetOutputFileType(childNode))
                                && additionalFilter(projectPath, childNode.Path))
                            {
                                return true;
                            }
                        }
                        return false;
                    }
                    return isFolder || (fileTypes.Contains(_pipeline.GetOutputFileType(metaNode))
                        && additionalFilter(projectPath, metaNode.Path));
                };
            }

            return popupEvents;
        }

        /// <summary>
        /// Every dialog starts from this fixed 600 by 400 window, and the Create…Dialog methods set
        /// only the mode flags on top of it.
        /// </summary>
        public FileBrowserPopup Create(FileBrowserPopup.EventCallbacks events)
        {
            FileBrowserPopup popup = _fileBrowserPopupFactory.Create(events);
            popup.WindowHeight = 400;
            popup.WindowWidth = 600;
            return popup;
        }

        /// <summary>
        /// Folder picker: only folders are shown and selectable, and both existing and new names
        /// are accepted.
        /// </summary>
        public FileBrowserPopup CreateSelectFolderDialog(
            FileBrowserPopup.EventCallbacks events)
        {
            var popup = Create(events);
            popup.SelectLabel = "Select";
            popup.AllowChangeDirectory = true;

            popup.ShowFolders = true;
            popup.AllowSelectFolders = true;
            popup.AllowExisting = true;
            popup.AllowCreate = true;

            popup.IsFolderOnly = true;

            return popup;
        }

        /// <summary>
        /// Open dialog: files and folders are shown, only existing files can be picked, and
        /// AllowCreate is left unset.
        /// </summary>
        public FileBrowserPopup CreateOpenFileDialog(
            FileBrowserPopup.EventCallbacks events)
        {
            var popup = Create(events);
            popup.SelectLabel = "Open";
            popup.AllowChangeDirectory = true;

            popup.ShowFolders = true;
            popup.ShowFiles = true;
            popup.AllowSelectFiles = true;
            popup.AllowExisting = true;

            return popup;
        }

        /// <summary>
        /// Save dialog: accepts new or existing file names, asks before overwriting and shows a
        /// create-folder button.
        /// </summary>
        public FileBrowserPopup CreateSaveFileDialog(
            FileBrowserPopup.EventCallbacks events)
        {
            FileBrowserPopup popup = Create(events);
            popup.SelectLabel = "Save";
            popup.AllowChangeDirectory = true;

            popup.ShowFiles = true;
            popup.ShowFolders = true;
            popup.AllowSelectFiles = true;
            popup.AllowCreate = true;
            popup.AllowExisting = true;
            popup.PromptForOverwrite = true;

            popup.ShowCreateFolderButton = true;

            return popup;
        }

        /// <summary>
        /// Closes the popup before mapping the choice. It returns the selected path, or null when
        /// the choice was Cancelled, so callers treat null as a cancel. Any other choice throws.
        /// </summary>
        public async Task<string> ShowAndDispose(FileBrowserPopup popup)
        {
            string result;

            popup.Show();

            var choice = await popup.ResultStream;

            popup.Close(true);

            switch (choice.Choice)
            {
                case FileBrowserPopup.Choices.SelectedPath:
                {
                    result = choice.FilePath;
                    break;
                }
                case FileBrowserPopup.Choices.Cancelled:
                {
                    result = null;
                    break;
                }
                default:
                {
                    throw Assert.CreateException();
                }
            }

            return result;
        }
    }
}
