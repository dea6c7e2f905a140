/*
 * Implements the pipeline's prompt operations on in-app popups and file browsers: message boxes, a
 * text input prompt, a blocking-task overlay, and pickers that turn a chosen path into a
 * ContentProvider. Each popup method follows one pattern: create the popup from an injected
 * factory, set its labels and keyboard choices, subscribe to its result stream to record the
 * answer in a captured local and close the popup, show it, then hand the async processor a wait on
 * IsClosed and return the recorded answer after that. External pickers go through the native file
 * browser and wrap the picked path in a LocalExternalFileSystemProvider rooted at its parent
 * directory. Project pickers use FilePopupUtil dialogs and resolve the chosen directory through
 * Facade.MetaRoot. The injected construct method must run before any prompt is shown, since every
 * field is null until then.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.NativeUtils;
using ModestTree.Pipeline;
using ModestTree.DorriZa;
using ModestTree.Util;
using UniRx;
using Zenject;

using PopupOneButton = ModestTree.DorriZa.PopupOneButton;
using PopupTwoButtons = ModestTree.DorriZa.PopupTwoButtons;
using PopupThreeButtons = ModestTree.DorriZa.PopupThreeButtons;

namespace ModestTree.Mellevo
{
    public class TalsalioPipelinePromptsUtil : PipelinePromptUtil
    {
        /// <summary>
        /// Popup window sizes; only PopupDisplayMessage is read here, with x as the width and y as
        /// the height.
        /// </summary>
        Settings _settings;
        /// <summary>
        /// Turns a closed-popup check or a running task into the task each prompt method hands back
        /// to its caller.
        /// </summary>
        AsyncProcessor _asyncProcessor;
        /// <summary>
        /// Native dialogs used by the External* methods; the Project* methods use FilePopupUtil
        /// instead.
        /// </summary>
        INativeFileBrowser _fileBrowser;
        PopupOneButton.Factory _popupOneButtonFactory;
        PopupTwoButtons.Factory _popupTwoButtonFactory;
        PopupThreeButtons.Factory _popupThreeButtonFactory;
        /// <summary>
        /// Held lazily, so FilePopupUtil is resolved on the first Project* call rather than at
        /// injection time.
        /// </summary>
        LazyInject<FilePopupUtil> _filePopupUtilLazy;

        FilePopupUtil FilePopupUtil
        {
            get { return _filePopupUtilLazy.Value; }
        }

        /// <summary>
        /// Zenject method injection; it stores every collaborator and must complete before any
        /// other member is used.
        /// </summary>
        [Inject]
        public void ConstructTalsalioPipelinePromptsUtil(
            Settings settings,
            AsyncProcessor asyncProcessor,
            INativeFileBrowser fileBrowser,
            PopupOneButton.Factory popupOneButtonFactory,
            PopupTwoButtons.Factory popupTwoButtonFactory,
            PopupThreeButtons.Factory popupThreeButtonFactory,
            LazyInject<FilePopupUtil> filePopupUtilLazy)
        {
            _settings = settings;
            _asyncProcessor = asyncProcessor;
            _fileBrowser = fileBrowser;
            _popupOneButtonFactory = popupOneButtonFactory;
            _popupTwoButtonFactory = popupTwoButtonFactory;
            _popupThreeButtonFactory = popupThreeButtonFactory;
            _filePopupUtilLazy = filePopupUtilLazy;
        }

        /// <summary>
        /// One-button message box; the returned task always yields Ok, whichever way the popup
        /// closes.
        /// </summary>
        public Task<PipelinePromptUtil.Responses> ShowPopup(
            string title, string message, string buttonText)
        {
            var popup = _popupOneButtonFactory.Create();
            // A click on the blocked area closes this popup too, which is acceptable here because
            // the answer is Ok regardless.
            popup.CloseOnBlockedClick = true;

            popup.SetTitle(title);

            popup.Message = message;

            popup.ButtonLabel = buttonText;

            // Any result closes the popup; AddTo ties the subscription's lifetime to the popup
            // object.
            popup.ResultStream
                .Subscribe(_ => popup.Close(true))
                .AddTo(popup);

            popup.Show();

            // ContinueWith runs whatever the wait's outcome, so the constant Ok is returned even
            // if the wait faults or is cancelled.
            return _asyncProcessor.ProcessAsync(() => popup.IsClosed)
                .ContinueWith(cont =>
                {
                    return PipelinePromptUtil.Responses.Ok;
                });
        }

        /// <summary>
        /// Two-button box that maps the pressed button to the caller's response value; it yields
        /// None if neither button is reported.
        /// </summary>
        public Task<PipelinePromptUtil.Responses> ShowPopup(
            string title, string message,
            string leftText, PipelinePromptUtil.Responses leftResult,
            string rightText, PipelinePromptUtil.Responses rightResult)
        {
            var popup = _popupTwoButtonFactory.Create();

            // Captured by both lambdas: the subscription writes it, and the continuation reads it
            // after the popup has closed.
            var response = PipelinePromptUtil.Responses.None;

            popup.SetTitle(title);

            popup.Message = message;

            // Clicking outside does not dismiss; Escape counts as the right button and Submit as
            // the left, so in a Yes/No box Escape yields No and Enter yields Yes.
            popup.CloseOnBlockedClick = false;
            popup.EscapeChoice = PopupTwoButtons.Buttons.RightButton;
            popup.SubmitChoice = PopupTwoButtons.Buttons.LeftButton;
            popup.LeftButtonLabel = leftText;
            popup.RightButtonLabel = rightText;

            popup.WindowHeight = _settings.PopupDisplayMessage.y;

            popup.WindowWidth = _settings.PopupDisplayMessage.x;

            // Records the choice before closing, so the value is set by the time IsClosed lets the
            // continuation run.
            popup.ResultStream
                .Subscribe(result =>
                {
                    if (result.Choice == PopupTwoButtons.Buttons.LeftButton)
                        response = leftResult;

                    if (result.Choice == PopupTwoButtons.Buttons.RightButton)
                        response = rightResult;

                    popup.Close(true);
                })
                .AddTo(popup);

            popup.Show();

            return _asyncProcessor.ProcessAsync(() => popup.IsClosed)
                .ContinueWith(cont =>
                {
                    return response;
                });
        }

        /// <summary>
        /// Three-button variant of the same pattern, with the middle button mapped to centerResult.
        /// </summary>
        public Task<PipelinePromptUtil.Responses> ShowPopup(
            string title, string message,
            string leftText, PipelinePromptUtil.Responses leftResult,
            string centerText, PipelinePromptUtil.Responses centerResult,
            string rightText, PipelinePromptUtil.Responses rightResult)
        {
            var popup = _popupThreeButtonFactory.Create();

            var response = PipelinePromptUtil.Responses.None;

            popup.SetTitle(title);

            popup.Message = message;

            popup.CloseOnBlockedClick = false;
            // Escape maps to the right button and Submit to the left, so in Yes/No/Cancel Escape
            // gives Cancel and Enter gives Yes.
            popup.EscapeChoice = PopupThreeButtons.Choices.RightButton;
            popup.SubmitChoice = PopupThreeButtons.Choices.LeftButton;
            popup.LeftButtonLabel = leftText;
            popup.MiddleButtonLabel = centerText;
            popup.RightButtonLabel = rightText;

            popup.WindowHeight = _settings.PopupDisplayMessage.y;

            popup.WindowWidth = _settings.PopupDisplayMessage.x;

            // At most one branch matches a choice; an unmatched choice leaves response at None.
            popup.ResultStream
                .Subscribe(result =>
                {
                    if (result.Choice == PopupThreeButtons.Choices.LeftButton)
                        response = leftResult;

                    if (result.Choice == PopupThreeButtons.Choices.MiddleButton)
                        response = centerResult;

                    if (result.Choice == PopupThreeButtons.Choices.RightButton)
                        response = rightResult;

                    popup.Close(true);
                })
                .AddTo(popup);

            popup.Show();

            return _asyncProcessor.ProcessAsync(() => popup.IsClosed)
                .ContinueWith(cont =>
                {
                    return response;
                });
        }

        // Wraps the task to notify the user about the process state
        public override Task WrapBlockingTask(
            Task internalTask, string blockingMessage)
        {
            // Blocks input and shows the overlay with blockingMessage until internalTask finishes.
            return _asyncProcessor.ProcessAsync(internalTask,
                AsyncBlockModes.BlockInputAndDisplayOverlay, blockingMessage);
        }

        /// <summary>
        /// Text prompt whose answer is the typed text, or defaultValue when the field is left
        /// empty, or null when cancelled.
        /// </summary>
        public override Task<string> InputPrompt(
            string title, string message,
            string defaultValue, bool allowCancel)
        {
            // With cancel allowed, a two-button popup gives Ok and Cancel; otherwise a single Ok
            // button means the prompt can only end with a value.
            if (allowCancel)
            {
                var popup = _popupTwoButtonFactory.Create();

                string response = null;

                popup.SetTitle(title);

                // defaultValue prefills the editable field while message is shown only as
                // placeholder text.
                popup.Message = defaultValue;

                popup.IsMultiLine = false;

                popup.CanEditMessage = true;

                popup.SetPlaceHolderText(message);

                popup.CloseOnBlockedClick = false;
                // Escape maps to Cancel and Submit to Ok, so Enter accepts the current text.
                popup.EscapeChoice = PopupTwoButtons.Buttons.RightButton;
                popup.SubmitChoice = PopupTwoButtons.Buttons.LeftButton;
                popup.LeftButtonLabel = "Ok";
                popup.RightButtonLabel = "Cancel";

                popup.ResultStream
                    .Subscribe(result =>
                    {
                        // Only Ok writes response; Cancel, Escape or any other choice leaves it
                        // null. Example: default "Untitled", field cleared, Ok pressed, result
                        // "Untitled".
                        if (result.Choice == PopupTwoButtons.Buttons.LeftButton)
                        {
                            response = result.Input == "" ? defaultValue : result.Input;
                        }
                        popup.Close(true);
                    })
                    .AddTo(popup);

                popup.Show();

                return _asyncProcessor.ProcessAsync(() => popup.IsClosed)
                    .ContinueWith(cont =>
                    {
                        return response;
                    });
            }
            else
            {
                var popup = _popupOneButtonFactory.Create();

                string response = null;

                popup.SetTitle(title);

                popup.Message = defaultValue;

                popup.CanEditMessage = true;

                popup.SetPlaceHolderText(message);

                popup.CloseOnBlockedClick = false;

                popup.ButtonLabel = "Ok";

                popup.ResultStream
                    .Subscribe(_ =>
                    {
                        // This branch reads the edited text from popup.Message at click time;
                        // empty text falls back to defaultValue.
                        response = popup.Message == "" ? defaultValue : popup.Message;
                        popup.Close(true);
                    })
                    .AddTo(popup);

                popup.Show();

                return _asyncProcessor.ProcessAsync(() => popup.IsClosed)
                    .ContinueWith(cont =>
                    {
                        return response;
                    });
            }
        }

        /// <summary>
        /// Maps each dialog kind onto the one-, two- or three-button ShowPopup; Retry reports Yes
        /// and Ignore reports No.
        /// </summary>
        public override Task<PipelinePromptUtil.Responses> MessageBox(
            string title, string message, PipelinePromptUtil.Dialogs dialogType)
        {
            switch (dialogType)
            {
                case PipelinePromptUtil.Dialogs.Ok:
                    return ShowPopup(title, message, "Ok");

                case PipelinePromptUtil.Dialogs.YesNo:
                    return ShowPopup(title, message, "Yes", PipelinePromptUtil.Responses.Yes,
                        "No", PipelinePromptUtil.Responses.No);

                case PipelinePromptUtil.Dialogs.RetryCancel:
                    return ShowPopup(title, message, "Retry", PipelinePromptUtil.Responses.Yes,
                        "Cancel", PipelinePromptUtil.Responses.Cancel);

                case PipelinePromptUtil.Dialogs.YesNoCancel:
                    return ShowPopup(title, message, "Yes", PipelinePromptUtil.Responses.Yes,
                        "No", PipelinePromptUtil.Responses.No,
                        "Cancel", PipelinePromptUtil.Responses.Cancel);

                case PipelinePromptUtil.Dialogs.RetryIgnoreCancel:
                    return ShowPopup(title, message, "Retry", PipelinePromptUtil.Responses.Yes,
                        "Ignore", PipelinePromptUtil.Responses.No,
                        "Cancel", PipelinePromptUtil.Responses.Cancel);

                // Any dialog value not listed above throws instead of showing a popup.
                default:
                    throw Assert.CreateException("unhandled dialog type");
            }
        }

        /// <summary>
        /// The one-button popup gets no Escape or Submit mapping, unlike the two- and three-button
        /// helpers.
        /// </summary>
        PopupNButtons CreatePopupOneButton()
        {
            return _popupOneButtonFactory.Create();
        }
        
        /// <summary>
        /// Escape picks the right button and Submit the left, matching the fixed two-button
        /// ShowPopup.
        /// </summary>
        PopupNButtons CreatePopupTwoButton()
        {
            PopupTwoButtons popup = _popupTwoButtonFactory.Create();
            popup.EscapeChoice = PopupTwoButtons.Buttons.RightButton;
            popup.SubmitChoice = PopupTwoButtons.Buttons.LeftButton;
            return popup;
        }

        PopupNButtons CreatePopupThreeButton()
        {
            PopupThreeButtons popup = _popupThreeButtonFactory.Create();
            popup.EscapeChoice = PopupThreeButtons.Choices.RightButton;
            popup.SubmitChoice = PopupThreeButtons.Choices.LeftButton;
            return popup;
        }


        /// <summary>
        /// Generic message box: button i shows responses[i].DisplayText and, when pressed, yields
        /// responses[i].Key; a -1 result yields null.
        /// </summary>
        async Task<T?> ShowPopupInternal<T>(
            string title, string message, DialogBoxResponse<T>[] responses) where T : struct, Enum
        {
            T? response = null;

            // Response count picks the popup size. Counts of 0 or above 3 throw; since this is an
            // async method, the exception surfaces as a faulted task.
            PopupNButtons popup = responses.Length switch
            {
                1 => CreatePopupOneButton(),
                2 => CreatePopupTwoButton(),
                3 => CreatePopupThreeButton(),
                _ => throw Assert.CreateException($"ShowPopupInternal called with responses " +
                    $"count {responses.Length} which is not supported")
            };

            popup.SetTitle(title);

            popup.Message = message;

            popup.CloseOnBlockedClick = false;

            // Button index and response index are the same, which the result handler relies on
            // when indexing back into responses.
            for (int i = 0; i < responses.Length; ++i)
            {
                DialogBoxResponse<T> resp = responses[i];
                popup.SetButtonLabel(i, resp.DisplayText);
            }

            popup.WindowHeight = _settings.PopupDisplayMessage.y;

            popup.WindowWidth = _settings.PopupDisplayMessage.x;

            popup.ResultIntStream
                .Subscribe(result =>
                {
                    // Example: responses [Save, Discard], right button reports 1, response becomes
                    // Discard; -1 leaves no choice.
                    if (result == -1) response = null;
                    else response = responses[result].Key;

                    popup.Close(true);
                })
                .AddTo(popup);

            popup.Show();

            // Awaiting the close, not the result, keeps the result handler's write ahead of the
            // return.
            await _asyncProcessor.ProcessAsync(() => popup.IsClosed);

            return response;
        }

        /// <summary>
        /// Upper bound is checked here; ShowPopupInternal rejects counts outside 1 to 3.
        /// </summary>
        public override Task<Nullable<T>> MessageBox<T>(string title, string message, params DialogBoxResponse<T>[] responses)
        {
            Assert.That(responses.Length < 4, "Max responses supported is 3");

            return ShowPopupInternal(title, message, responses);
        }

        /// <summary>
        /// initialDir is not passed to the native dialog. A null or empty path returns null;
        /// otherwise the folder is opened from a provider rooted at its parent.
        /// </summary>
        public override async Task<ContentProvider> OpenExternalDirectory(PipelineLog log, CancellationToken cancelToken,
            string title, string initialDir)
        {
            var path = await _fileBrowser.OpenFolder(title, null);
            if (String.IsNullOrEmpty(path))
                return null;

            // Example: "/work/assets" gives parent "/work" and leaf "assets"; true is passed for
            // folders here and false for files.
            var topmostDir = Path.GetDirectoryName(path);
            var pathName = Path.GetFileName(path);
            var fileSystem = new LocalExternalFileSystemProvider(topmostDir);
            return fileSystem.OpenPath(pathName, true);
        }

        /// <summary>
        /// Same split as the folder case, passing the extension filter to the dialog and false to
        /// OpenPath.
        /// </summary>
        public override async Task<ContentProvider> OpenExternalFile(PipelineLog log, CancellationToken cancelToken, 
            string title, string initialDir, string[] extensions)
        {
            var path = await _fileBrowser.OpenFileWithExtension(title, extensions, null);
            if (String.IsNullOrEmpty(path))
                return null;

            var topmostDir = Path.GetDirectoryName(path);
            var pathName = Path.GetFileName(path);
            var fileSystem = new LocalExternalFileSystemProvider(topmostDir);
            return fileSystem.OpenPath(pathName, false);
        }

        /// <summary>
        /// All picked files share one provider rooted at the first path's directory, and each is
        /// opened by its leaf name.
        /// </summary>
        public override async Task<ContentProvider[]> OpenExternalFileMulti(PipelineLog log, CancellationToken cancelToken,
            string title, string initialDir, string[] extensions)
        {
            var paths = await _fileBrowser.OpenFilesWithExtension(title, extensions, null);
            // No selection yields an empty array rather than null.
            if (paths.Length == 0)
                return new ContentProvider[0];

            var topmostDir = Path.GetDirectoryName(paths[0]);
            var fileSystem = new LocalExternalFileSystemProvider(topmostDir);

            return paths.Select(path =>
            {
                var pathName = Path.GetFileName(path);
                return fileSystem.OpenPath(pathName, false);
            }).ToArray();
        }

        /// <summary>
        /// Picks the folder with the same open-folder dialog and path split as
        /// OpenExternalDirectory; defaultName is not used.
        /// </summary>
        public override async Task<ContentProvider> SaveExternalDirectory(PipelineLog log, CancellationToken cancelToken,
            string title, string initialDir, string defaultName)
        {
            var path = await _fileBrowser.OpenFolder(title, null);
            // An empty or null path means the folder dialog was dismissed, as in the open variant.
            if (String.IsNullOrEmpty(path))
                return null;

            var topmostDir = Path.GetDirectoryName(path);
            var pathName = Path.GetFileName(path);
            var fileSystem = new LocalExternalFileSystemProvider(topmostDir);
            return fileSystem.OpenPath(pathName, true);
        }

        /// <summary>
        /// The native save dialog takes defaultName and the first extension, so extensions must
        /// hold at least one entry or indexing throws.
        /// </summary>
        public override async Task<ContentProvider> SaveExternalFile(PipelineLog log, CancellationToken cancelToken, string title, 
            string initialDir, string defaultName, string[] extensions)
        {
            var fileHandle = await _fileBrowser.SaveFile(title, defaultName, extensions[0]);
            // An empty or null handle path means nothing was chosen and yields null.
            if (String.IsNullOrEmpty(fileHandle.Path))
                return null;

            var path = fileHandle.Path;
            var topmostDir = Path.GetDirectoryName(path);
            var pathName = Path.GetFileName(path);
            var fileSystem = new LocalExternalFileSystemProvider(topmostDir);
            return fileSystem.OpenPath(pathName, false);
        }

        /// <summary>
        /// In-project folder picker: a blank file name returns the browsed directory itself, an
        /// existing child returns that child's content, and any other name is opened as a child
        /// with true.
        /// </summary>
        public override async Task<ContentProvider> OpenProjectDirectory(PipelineLog log, CancellationToken cancelToken,
            string title, MetaNode initialDir)
        {
            // The bool given to SetupInputEvents is true here and false in SaveProjectDirectory.
            var eventCallbacks = FilePopupUtil.SetupInputEvents(
                true, log, cancelToken);

            var fileBrowser = FilePopupUtil.CreateSelectFolderDialog(eventCallbacks);
            fileBrowser.Title = title;
            // With no initial node, CurrentDirectory is set to null.
            fileBrowser.CurrentDirectory = initialDir?.Path;

            fileBrowser.ShowCreateFolderButton = true;

            fileBrowser.Show();

            // Waits for the dialog's result; the dialog is closed only after that, whatever the
            // choice.
            var waitResult = await fileBrowser.ResultStream;

            fileBrowser.Close(true);

            if (waitResult.Choice == FileBrowserPopup.Choices.Cancelled)
                return null;

            // The dialog's final directory is looked up in the project tree; if it cannot be found
            // the prompt returns null.
            var browserDir = Facade.MetaRoot.FindPath(fileBrowser.CurrentDirectory);
            if (browserDir == null)
                return null;

            if (String.IsNullOrWhiteSpace(fileBrowser.FileName))
                return browserDir.Content;

            var filePath = browserDir.FindPath(fileBrowser.FileName);
            if (filePath != null)
                return filePath.Content;

            return browserDir.Content.OpenChildPath(fileBrowser.FileName, true);
        }

        /// <summary>
        /// In-project single file picker; unlike the folder picker, a blank file name yields null
        /// instead of the directory.
        /// </summary>
        public override async Task<ContentProvider> OpenProjectFile(PipelineLog log, CancellationToken cancelToken,
            string title, MetaNode initialDir, string[] extensions)
        {
            // extensions may be null, in which case null is passed on instead of a list.
            var eventCallbacks = FilePopupUtil.SetupOpenInputEvents(
                extensions?.ToList(), true, log, cancelToken);

            var fileBrowser = FilePopupUtil.CreateOpenFileDialog(eventCallbacks);
            fileBrowser.Title = title;
            fileBrowser.CurrentDirectory = initialDir?.Path;

            fileBrowser.Show();

            var waitResult = await fileBrowser.ResultStream;

            fileBrowser.Close(true);

            if (waitResult.Choice == FileBrowserPopup.Choices.Cancelled)
                return null;

            var browserDir = Facade.MetaRoot.FindPath(fileBrowser.CurrentDirectory);
            if (browserDir == null)
                return null;

            if (String.IsNullOrWhiteSpace(fileBrowser.FileName))
                return null;

            var file = browserDir.FindPath(fileBrowser.FileName);
            if (file != null)
                return file.Content;

            // A name that does not yet exist under the directory is opened as a child with false.
            return browserDir.Content.OpenChildPath(fileBrowser.FileName, false);
        }

        /// <summary>
        /// Multiselect is enabled, but the answer is built from the single FileName, so it holds at
        /// most one provider. Cancel or an unresolved directory gives null, not an empty array.
        /// </summary>
        public override async Task<ContentProvider[]> OpenProjectFileMulti(PipelineLog log, CancellationToken cancelToken,
            string title, MetaNode initialDir, string[] extensions)
        {
            var eventCallbacks = FilePopupUtil.SetupOpenInputEvents(
                extensions?.ToList(), true, log, cancelToken);

            var fileBrowser = FilePopupUtil.CreateOpenFileDialog(eventCallbacks);
            fileBrowser.Title = title;
            fileBrowser.CurrentDirectory = initialDir?.Path;
            fileBrowser.AllowMultiselect = true;

            fileBrowser.Show();

            var waitResult = await fileBrowser.ResultStream;

            fileBrowser.Close(true);

            if (waitResult.Choice == FileBrowserPopup.Choices.Cancelled)
                return null;

            var browserDir = Facade.MetaRoot.FindPath(fileBrowser.CurrentDirectory);
            if (browserDir == null)
                return null;

            if (String.IsNullOrWhiteSpace(fileBrowser.FileName))
                return null;

            var file = browserDir.FindPath(fileBrowser.FileName);
            if (file != null)
                return new ContentProvider[] { file.Content };

            return new ContentProvider[] { 
                browserDir.Content.OpenChildPath(fileBrowser.FileName, false) };
        }

        /// <summary>
        /// Folder picker for saving: prefills defaultName, sets PromptForCreate and shows the
        /// create-folder button, then resolves the choice like OpenProjectDirectory.
        /// </summary>
        public override async Task<ContentProvider> SaveProjectDirectory(PipelineLog log, CancellationToken cancelToken,
            string title, MetaNode initialDir, string defaultName)
        {
            var eventCallbacks = FilePopupUtil.SetupInputEvents(
                false, log, cancelToken);

            var fileBrowser = FilePopupUtil.CreateSelectFolderDialog(eventCallbacks);
            fileBrowser.Title = title;
            fileBrowser.CurrentDirectory = initialDir?.Path;

            fileBrowser.DefaultFileName = defaultName;
            fileBrowser.PromptForCreate = true;
            fileBrowser.ShowCreateFolderButton = true;

            fileBrowser.Show();

            var waitResult = await fileBrowser.ResultStream;

            fileBrowser.Close(true);

            if (waitResult.Choice == FileBrowserPopup.Choices.Cancelled)
                return null;

            var browserDir = Facade.MetaRoot.FindPath(fileBrowser.CurrentDirectory);
            if (browserDir == null)
                return null;

            if (String.IsNullOrWhiteSpace(fileBrowser.FileName))
                return browserDir.Content;

            var filePath = browserDir.FindPath(fileBrowser.FileName);
            if (filePath != null)
                return filePath.Content;

            return browserDir.Content.OpenChildPath(fileBrowser.FileName, true);
        }

        public override async Task<ContentProvider> SaveProjectFile(PipelineLog log, CancellationToken cancelToken,
            string title, MetaNode initialDir, string defaultName, string[] extensions)
        {
            // Filter and default extension both come from defaultName, e.g. "level.json" gives
            // ".json"; the extensions argument is not read.
            string extension = Path.GetExtension(defaultName);
            var eventCallbacks = FilePopupUtil.SetupSaveInputEvents(extension, true, log, cancelToken);

            var fileBrowser = FilePopupUtil.CreateSaveFileDialog(eventCallbacks);
            fileBrowser.Title = title;
            fileBrowser.CurrentDirectory = initialDir?.Path;

            fileBrowser.DefaultFileName = defaultName;
            fileBrowser.DefaultExtension = extension;

            fileBrowser.Show();

            var waitResult = await fileBrowser.ResultStream;

            fileBrowser.Close(true);

            if (waitResult.Choice == FileBrowserPopup.Choices.Cancelled)
                return null;

            var browserDir = Facade.MetaRoot.FindPath(fileBrowser.CurrentDirectory);
            if (browserDir == null)
                return null;

            // This method uses waitResult.FilePath, not the dialog's FileName, as the other
            // project pickers do.
            if (String.IsNullOrWhiteSpace(waitResult.FilePath))
                return null;

            // An existing entry at FilePath under the directory is returned as it is.
            var filePath = browserDir.FindPath(waitResult.FilePath);
            if (filePath != null)
                return filePath.Content;

            // Otherwise only the leaf name is opened under the current directory, so "sub/a.json"
            // opens "a.json" there.
            return browserDir.Content.OpenChildPath(
                Path.GetFileName(waitResult.FilePath), false);
        }

        /// <summary>
        /// Size data for popups; PopupDisplayMessage feeds WindowWidth and WindowHeight of the
        /// message boxes.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public IntVector2 PopupInput;
            public IntVector2 PopupDisplayMessage;
        }
    }
}
