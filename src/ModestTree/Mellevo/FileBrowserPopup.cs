/*
 * Runs a file and folder picker over storage that it reaches only through the injected callbacks,
 * and reports selection or cancellation on ResultStream. Show starts an asynchronous listing of
 * CurrentDirectory into pooled rows. Clicks, double clicks, typed names and keys then change the
 * selection or the directory. A submit works through existing-or-new checks, optional create or
 * overwrite prompts and an optional host prompt before emitting SelectedPath. While an
 * asynchronous step runs, IsAwaitingTask blocks the list and buttons, and the click handlers
 * ignore input.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using ModestTree.Util;
using ModestTree.DorriZa;
using ModestTree.Common;
using Zenject;
using System.Text;
using System.Collections.Generic;
using System.IO;
using ModestTree.Dalrelor;
using UniRx;

namespace ModestTree.Mellevo
{
    public partial class FileBrowserPopup : PopupBase
    {
        /// <summary>
        /// The empty delegates let these be raised without a null check. SelectClicked fires just
        /// before a SelectedPath result. CancelClicked fires for the Cancel button but not for
        /// Escape.
        /// </summary>
        public event Action<FileBrowserPopup> SelectClicked = delegate {};
        public event Action<FileBrowserPopup> CancelClicked = delegate {};

        private readonly ICommonPopupHandler _popupHandler;
        private readonly AsyncProcessor _asyncProcessor;

        /// <summary>
        /// Every Escape, Cancel click or completed submit pushes one Result here.
        /// </summary>
        private readonly Subject<Result> _resultStream = new Subject<Result>();

        private string _defaultExtension;

        /// <summary>
        /// When false, focusing the field puts the caret at the end with nothing selected. When
        /// true, only the focus end moves to the end and the anchor stays where the field left it.
        /// </summary>
        private bool _highlightFileNameField = true;
        /// <summary>
        /// An empty string means the root, and the callbacks receive it as such.
        /// </summary>
        private string _currentDirectory = "";
        private string _defaultFileName = "";
        /// <summary>
        /// Set to the last row clicked, even when that row proves unselectable, and cleared on
        /// every refresh.
        /// </summary>
        private RowController _lastSelectedEntry;
        private View _view;
        private bool _isFolderOnly;
        private bool _isReadOnly;
        private bool _isAwaitingTask;
        private bool _showNewFolderButton;

        public FileBrowserPopup(
            ICommonPopupHandler popupHandler,
            AsyncProcessor asyncProcessor
        )
        {
            _popupHandler = popupHandler;
            _asyncProcessor = asyncProcessor;
        }

        [Inject]
        public EventCallbacks Events { get; set; }

        /// <summary>
        /// Only the onValueChange listener is removed by hand; the Rx subscriptions were added to
        /// this object and go with base.Dispose. The rows go back to their builder's pool before
        /// base.Dispose destroys the view that holds them, so the next popup reuses live rows.
        /// </summary>
        public override void Dispose()
        {
            _view.FileName.onValueChanged.RemoveListener(RepopulateAutocompleteDropdown);
            ClearRows();
            base.Dispose();
        }

        public IObservableRx<Result> ResultStream
        {
            get { return _resultStream; }
        }

        public override MgMonoControl PopupBody
        {
            get { return _view.PopupPanel; }
        }

        public string Title
        {
            get { return base.Title; }
            set { SetTitle(value); }
        }

        public string FileName
        {
            get { return _view.FileName.text; }
        }

        /// <summary>
        /// Both default to false, so a submit goes straight to the select step unless one is turned
        /// on.
        /// </summary>
        public bool PromptForOverwrite { get; set; }
        public bool PromptForCreate { get; set; }

        public string SelectLabel
        {
            get { return _view.SaveLabel.text; }
            set { _view.SaveLabel.text = value; }
        }

        public string CancelLabel
        {
            get { return _view.CancelLabel.text; }
            set { _view.CancelLabel.text = value; }
        }

        public string CurrentDirectory
        {
            get { return _currentDirectory; }
            set
            {
                // Null and empty both become the root, which the label shows as a lone separator.
                // Setting this only updates the label; callers start RefreshViewRows themselves.
                if (!string.IsNullOrEmpty(value))
                {
                    _currentDirectory = PathUtil.NormalizePath(value);
                }
                else
                {
                    _currentDirectory = "";
                }

                if (_currentDirectory == "")
                {
                    _view.CurrentFolder.text = PathUtil.DirectorySeparatorString;
                }
                else
                {
                    _view.CurrentFolder.text = _currentDirectory;
                }
            }
        }

        public string DefaultExtension
        {
            get { return _defaultExtension; }
            set { _defaultExtension = value; }
        }

        public string DefaultFileName
        {
            get { return _defaultFileName; }
            // Null is stored as empty so RefreshViewRows can write it straight into the field.
            set { _defaultFileName = value ?? ""; }
        }

        [Obsolete]
        public bool IsFolderOnly
        {
            get { return _isFolderOnly; }
            set
            {
                // The label is written only once the view exists. If this is set earlier,
                // InitializeApearance applies the stored value.
                if (_isFolderOnly != value)
                {
                    if (_view != null)
                    {
                        _view.FilenameLabel.text = value ? "Folder name:" : "File name:";
                    }
                    _isFolderOnly = value;
                }
            }
        }

        public bool IsAwaitingTask
        {
            get { return _isAwaitingTask; }
            set
            {
                // The up-folder button stays interactable; its handler checks this flag instead.
                _isAwaitingTask = value;
                _view.FileListClickBlocker.gameObject.SetActive(_isAwaitingTask);
                _view.NewFolderButton.interactable = !_isAwaitingTask;
                _view.SaveButton.interactable = !_isAwaitingTask;
                _view.CancelButton.interactable = !_isAwaitingTask;
            }
        }

        /// <summary>
        /// The Allow flags are read at each click or submit, so changes take effect at once.
        /// ShowFolders and ShowFiles are read only while listing, so they apply from the next
        /// refresh.
        /// </summary>
        public bool AllowMultiselect { get; set; }
        public bool AllowSelectFolders { get; set; }
        public bool AllowSelectFiles { get; set; }
        public bool AllowExisting { get; set; }
        public bool AllowCreate { get; set; }
        public bool AllowChangeDirectory { get; set; }

        public bool ShowFolders { get; set; }
        public bool ShowFiles { get; set; }

        public bool ShowCreateFolderButton
        {
            get { return _showNewFolderButton; }
            set
            {
                // Stored even before the view exists; InitializeApearance applies the stored
                // value.
                _showNewFolderButton = value;
                if (_view != null)
                {
                    _view.NewFolderButton.gameObject.SetActive(_showNewFolderButton);
                }
            }
        }

        /// <summary>
        /// Zenject calls this after construction. Properties that write to _view, such as
        /// CurrentDirectory, SelectLabel and IsAwaitingTask, work only after it has run.
        /// IsFolderOnly and ShowCreateFolderButton tolerate being set earlier.
        /// </summary>
        [Inject]
        public virtual void InitializeApearance(
            [Inject(Id = "PopupAppearance")] IUiFactory uiFactory,
            MgInputManager inputManager)
        {
            _view = uiFactory.Create().CreateView<View>();

            _view.PopupPanel.IsFocusable = true;
            _view.PopupPanel.KeyDownStream.Subscribe(OnKeyDown).AddTo(this);
            // Focus starts in the name field, so typing goes there at once.
            inputManager.SetFocus(_view.FileName);

            _view.FilenameLabel.text = IsFolderOnly ? "Folder name:" : "File name:";
            _view.FileName.SubmitStream.Subscribe(_ => TrySubmit()).AddTo(this);
            _view.FileName.textComponent.alignment = TextAnchor.MiddleLeft;

            _view.UpFolderButton.MouseClickStream.Subscribe(UpButtonMouseClick).AddTo(this);
            _view.SaveButton.MouseClickStream.Subscribe(SelectButtonMouseClick).AddTo(this);
            _view.CancelButton.MouseClickStream.Subscribe(CancelButtonMouseClick).AddTo(this);
            _view.NewFolderButton.MouseClickStream.Subscribe(CreateFolderButtonMouseClick).AddTo(this);

            _view.FileName.FocusGainedStream.Subscribe(_ => FileNameFieldFocusGained()).AddTo(this);
            _view.FileName.KeyDownStream.Subscribe(FileNameFieldKeyDown).AddTo(this);
            // A change with no selection maps to -1, which AutocompleteValueChanged ignores.
            _view.AutocompleteDropdown.SelectedItemChangeStream.Subscribe(change => AutocompleteValueChanged(change.HasSelection ? change.Index : -1)).AddTo(this);

            // Added as a listener rather than an Rx subscription, so it does not end with the
            // others and is removed by hand.
            _view.FileName.onValueChanged.AddListener(RepopulateAutocompleteDropdown);

            _view.FileName.characterLimit = 180;

            _view.NewFolderButton.gameObject.SetActive(ShowCreateFolderButton);

            IsAwaitingTask = false;
        }

        public string[] GetSelectedFileNames()
        {
            // Both read GetUserSelection. With no row selected they fall back to the typed name or
            // the current directory, and they may return an empty array.
            return GetUserSelection().Select(entry => entry.FileName).ToArray();
        }

        public string[] GetSelectedFilePaths()
        {
            return GetUserSelection().Select(entry => entry.ProjectPath).ToArray();
        }

        /// <summary>
        /// Hides the base Show with new, so a call through a PopupBase reference does not list
        /// rows. The refresh is started but not awaited, so the popup appears before its rows do.
        /// </summary>
        public new void Show()
        {
            _asyncProcessor.Process(RefreshViewRows());
            base.Show();
        }

        public void SetFileNameHighlight(bool value)
        {
            _highlightFileNameField = value;
        }

        /// <summary>
        /// Escape pushes Cancelled directly without raising CancelClicked. Enter and keypad Enter
        /// run the same submit as the Select button.
        /// </summary>
        private void OnKeyDown(MgKeyDownArgs args)
        {
            if (args.KeyCode == KeyCode.Escape)
            {
                args.Use();
                _resultStream.OnNext(new Result(Choices.Cancelled));
            }
            else if (args.KeyCode == KeyCode.KeypadEnter || args.KeyCode == KeyCode.Return)
            {
                args.Use();
                TrySubmit();
            }
        }

        /// <summary>
        /// Each row's controller is disposed first, which ends its attach and detach subscriptions,
        /// before the list drops the rows.
        /// </summary>
        private void ClearRows()
        {
            for (int i = 0; i < _view.FileList.Rows.Count; i++)
            {
                ((RowController)_view.FileList.Rows[i].Tags.MainTag).Dispose();
            }
            _view.FileList.ClearRows();
        }

        /// <summary>
        /// Resets the field to DefaultFileName and drops any selection before listing, so each
        /// directory change starts from a clean form. IsAwaitingTask stays raised across both
        /// awaits.
        /// </summary>
        private async Task RefreshViewRows()
        {
            IsAwaitingTask = true;

            _view.FileName.text = _defaultFileName;

            _lastSelectedEntry = null;

            Deselect();

            ClearRows();

            // Directories are awaited before files, and all folders are added ahead of all files,
            // each group in the order its callback returns.
            var directories = (await Events.GetDirectories(_currentDirectory))
                .Select(path => new FileBrowserEntry(path, true));
            var files = (await Events.GetFiles(_currentDirectory))
                .Select(path => new FileBrowserEntry(path, false));

            // The sequence is lazy. Entry construction and the filter calls run only as the
            // foreach below walks it.
            var entries = directories.Concat(files);

            entries = FilterEntries(entries);

            foreach (var entry in entries)
            {
                // MainTag holds the controller. Selection, autocomplete and name matching all cast
                // rows back to it.
                var model = _view.FileList.AddRow();
                model.Tags.MainTag = new RowController(model, entry);
                // These subscriptions belong to the popup, not the row controller, so they last
                // until the popup is disposed.
                new MgMouseClickStream(null, model.Events).Stream.Subscribe(args =>
                {
                    RowMouseClick(args, model);
                }).AddTo(this);
                model.Events.PointerDoubleClick.Subscribe(args =>
                {
                    RowMouseDoubleClick(args, model);
                }).AddTo(this);
            }

            IsAwaitingTask = false;
        }

        private IEnumerable<FileBrowserEntry> FilterEntries(IEnumerable<FileBrowserEntry> entries)
        {
            // The Show flags decide first, and ShowFilter is asked only about entries that pass
            // them. For example, with ShowFiles false the file "a.txt" is dropped without
            // ShowFilter seeing it.
            entries = entries.Where(entry => (entry.IsFolder && ShowFolders) || (!entry.IsFolder && ShowFiles));

            if (Events.ShowFilter != null)
            {
                entries = entries.Where(entry => Events.ShowFilter(this, entry.IsFolder, entry.ProjectPath));
            }

            return entries;
        }

        /// <summary>
        /// At the root the click is consumed and nothing else happens. For a one-level path such as
        /// "Assets", Path.GetDirectoryName gives an empty string, which the setter turns into the
        /// root.
        /// </summary>
        private void UpButtonMouseClick(MgMouseClickArgs args)
        {
            if (!args.IsUsed && !_isAwaitingTask)
            {
                args.Use();

                if (AllowChangeDirectory)
                {
                    if (CurrentDirectory != "")
                    {
                        CurrentDirectory = Path.GetDirectoryName(CurrentDirectory);
                        _asyncProcessor.Process(RefreshViewRows());
                    }
                }
                else
                {
                    DisplayCannotChangeDirectoryMessage();
                }
            }
        }

        private void SelectButtonMouseClick(MgMouseClickArgs args)
        {
            if (!args.IsUsed && !_isAwaitingTask)
            {
                args.Use();
                TrySubmit();
            }
        }

        /// <summary>
        /// Only the first entry of the user selection is submitted, while GetSelectedFilePaths
        /// still reports all of them. A folder is entered rather than submitted when directories
        /// may change and folders are not selectable, unless it is the folder already shown.
        /// </summary>
        private void TrySubmit()
        {
            var selection = GetUserSelection().FirstOrDefault();
            if (selection != null && AllowChangeDirectory && !AllowSelectFolders && selection.IsFolder &&
                !selection.ProjectPath.CaseInsensitiveEquals(_currentDirectory))
            {
                CurrentDirectory = selection.ProjectPath;
                _asyncProcessor.Process(RefreshViewRows());
            }
            else
            {
                TrySubmit(selection);
            }
        }

        /// <summary>
        /// Any existing entry, including the current directory picked with an empty field, is
        /// refused outright when AllowExisting is false, before any folder handling.
        /// </summary>
        private void TrySubmitExistingEntry(FileBrowserEntry existingEntry)
        {
            if (!AllowExisting)
            {
                _popupHandler.DisplayMessage("File already exists", "Cannot select a file that already exists");
                return;
            }

            if (existingEntry.IsFolder && !AllowSelectFolders)
            {
                if (AllowChangeDirectory)
                {
                    CurrentDirectory = existingEntry.ProjectPath;
                    _asyncProcessor.Process(RefreshViewRows());
                }
                else
                {
                    DisplayCannotChangeDirectoryMessage();
                }
            }
            else
            {
                _asyncProcessor.Process(TrySubmitOverwrite(existingEntry.ProjectPath));
            }
        }

        /// <summary>
        /// Reached when the typed text names no listed row. For example, " report " in folder
        /// "Docs" with DefaultExtension ".txt" trims to "report", gains ".txt" and is joined to
        /// "Docs" by PathUtil.Combine before the create step. The extension is appended as stored,
        /// so it needs its own leading dot.
        /// </summary>
        private void TrySubmitNewEntry()
        {
            if (!AllowCreate)
            {
                DisplayMissingEntryMessage();
                return;
            }

            string fileName;
            if (!TryGetValidFileNameFromInput(out fileName))
            {
                // The message is started without waiting for it, and the method returns so the
                // user can try again.
                _popupHandler.DisplayMessageAsync("Warning", "Unable to save file since the name provided is empty or contains invalid characters. Please try again with a valid name.");
                return;
            }

            // Add extension if none provided
            if (string.IsNullOrEmpty(Path.GetExtension(fileName)) && !string.IsNullOrEmpty(_defaultExtension))
            {
                fileName += _defaultExtension;
            }

            var projectPath = fileName;

            if (CurrentDirectory != "")
            {
                projectPath = PathUtil.Combine(CurrentDirectory, fileName);
            }

            _asyncProcessor.Process(TrySubmitCreate(projectPath));
        }

        private void TrySubmit(FileBrowserEntry entry)
        {
            if (entry != null)
            {
                TrySubmitExistingEntry(entry);
            }
            else
            {
                TrySubmitNewEntry();
            }
        }

        /// <summary>
        /// The create prompt runs only when PromptForCreate is set, and a host DisplayCreatePrompt
        /// replaces the default prompt rather than adding to it. Each exit lowers IsAwaitingTask,
        /// which was raised on entry.
        /// </summary>
        private async Task TrySubmitCreate(string projectPath)
        {
            IsAwaitingTask = true;

            if (PromptForCreate)
            {
                bool createConfirmed = true;
                if (Events.DisplayCreatePrompt == null)
                {
                    createConfirmed = await DefaultCreatePrompt(projectPath);
                }
                else
                {
                    createConfirmed = await Events.DisplayCreatePrompt(projectPath);
                }

                if (!createConfirmed)
                {
                    IsAwaitingTask = false;
                    return;
                }
            }

            await TrySubmitSelect(projectPath);
            IsAwaitingTask = false;
        }

        /// <summary>
        /// Follows the same flow as TrySubmitCreate with the overwrite prompts. The default prompt
        /// asks only if the entry still exists when checked.
        /// </summary>
        private async Task TrySubmitOverwrite(string projectPath)
        {
            IsAwaitingTask = true;

            if (PromptForOverwrite)
            {
                bool overwriteConfirmed = true;
                if (Events.DisplayOverwritePrompt == null)
                {
                    overwriteConfirmed = await DefaultOverwritePrompt(projectPath);
                }
                else
                {
                    overwriteConfirmed = await Events.DisplayOverwritePrompt(projectPath);
                }

                if (!overwriteConfirmed)
                {
                    IsAwaitingTask = false;
                    return;
                }
            }

            await TrySubmitSelect(projectPath);
            IsAwaitingTask = false;
        }

        /// <summary>
        /// A host DisplaySelectPrompt gets the last word after any create or overwrite
        /// confirmation. A false answer emits nothing and leaves the popup as it was.
        /// </summary>
        private async Task TrySubmitSelect(string projectPath)
        {
            if (Events.DisplaySelectPrompt != null)
            {
                if (!await Events.DisplaySelectPrompt(projectPath))
                {
                    return;
                }
            }

            SelectClicked(this);
            _resultStream.OnNext(new Result(Choices.SelectedPath, projectPath));
        }

        /// <summary>
        /// A path that no longer exists counts as confirmed. Otherwise only a choice result of 0
        /// counts as overwrite.
        /// </summary>
        private async Task<bool> DefaultOverwritePrompt(string projectPath)
        {
            bool overwrite = true;
            if (await Events.DoesEntryExist(projectPath))
            {
                int result = await _popupHandler.GetChoiceAsync("File Already Exists",
                    "File already exists with the name '{0}'.  Overwrite?".Fmt(projectPath), 0, 1, "Overwrite", "Cancel");
                overwrite = result == 0;
            }

            return overwrite;
        }

        private async Task<bool> DefaultCreatePrompt(string projectPath)
        {
            var createResponse = await _popupHandler.GetChoiceAsync("Create file", "Create a new file '{0}'?".Fmt(projectPath), 0, 1, "Create", "Cancel");
            return createResponse == 0;
        }

        /// <summary>
        /// Raises CancelClicked before pushing the Cancelled result.
        /// </summary>
        private void CancelButtonMouseClick(MgMouseClickArgs args)
        {
            if (!args.IsUsed)
            {
                args.Use();
                CancelClicked(this);
                _resultStream.OnNext(new Result(Choices.Cancelled));
            }
        }

        private void CreateFolderButtonMouseClick(MgMouseClickArgs args)
        {
            if (args.IsUsed || _isAwaitingTask)
            {
                return;
            }
            args.Use();
            _asyncProcessor.Process(CreateDirectory());
        }

        /// <summary>
        /// Runs on every text change, but only while the field has focus, so text changed elsewhere
        /// leaves the rows and dropdown alone. Typing clears the row selection, so a later submit
        /// goes by the typed name and not by a highlighted row.
        /// </summary>
        private void RepopulateAutocompleteDropdown(string filename)
        {
            if (_view.FileName.HasFocus())
            {
                Deselect();
                _view.AutocompleteDropdown.Hide();

                if (!string.IsNullOrWhiteSpace(filename))
                {
                    PopulateAutocompleteDropdown(filename);
                    if (_view.AutocompleteDropdown.options.Count > 0)
                    {
                        _view.AutocompleteDropdown.Show();
                    }
                }
            }
        }

        /// <summary>
        /// Enter hides the dropdown but is not marked used, so other handlers can still act on it.
        /// </summary>
        private void FileNameFieldKeyDown(MgKeyDownArgs args)
        {
            if (args.KeyCode == KeyCode.UpArrow)
            {
                args.Use();
                _view.AutocompleteDropdown.SelectPrevious();
            }
            else if (args.KeyCode == KeyCode.DownArrow)
            {
                _view.AutocompleteDropdown.SelectNext();
                args.Use();
            }
            else if (args.KeyCode == KeyCode.KeypadEnter || args.KeyCode == KeyCode.Return)
            {
                _view.AutocompleteDropdown.Hide();
            }
        }

        /// <summary>
        /// A chosen option is written into the field through SetFileNameText. The dropdown is not
        /// refiltered, so the user can keep stepping through it with the arrow keys.
        /// </summary>
        private void AutocompleteValueChanged(int value)
        {
            if (value == -1)
            {
                return;
            }

            SetFileNameText(_view.AutocompleteDropdown.SelectedOption.text);
        }

        /// <summary>
        /// The listener is detached around the write, so text set by code neither clears the row
        /// selection nor rebuilds the dropdown. UpdateFileNameText depends on this to keep the rows
        /// it has just selected.
        /// </summary>
        private void SetFileNameText(string newText)
        {
            _view.FileName.onValueChanged.RemoveListener(RepopulateAutocompleteDropdown);
            _view.FileName.text = newText;
            _view.FileName.onValueChanged.AddListener(RepopulateAutocompleteDropdown);
        }

        /// <summary>
        /// The dropdown options are refilled from the current text without being shown.
        /// </summary>
        private void FileNameFieldFocusGained()
        {
            if (!_highlightFileNameField)
            {
                _view.FileName.SelectionAnchorPosition = _view.FileName.text.Length;
            }
            _view.FileName.SelectionFocusPosition = _view.FileName.text.Length;
            PopulateAutocompleteDropdown(FileName);
        }

        /// <summary>
        /// Matches a case-insensitive prefix of each row's file name, in row order. Setting value
        /// to -1 leaves no option chosen.
        /// </summary>
        private void PopulateAutocompleteDropdown(string autofillFilter)
        {
            var options = new List<MgDropdown.OptionData>();
            foreach (var row in _view.FileList.Rows)
            {
                var row_cont = ((RowController)row.Tags.MainTag);
                if (row_cont.FileEntry.FileName.CaseInsensitiveStartsWith(autofillFilter))
                {
                    options.Add(new MgDropdown.OptionData(row_cont.FileEntry.FileName));
                }
            }
            _view.AutocompleteDropdown.options = options;
            _view.AutocompleteDropdown.value = -1;
        }

        /// <summary>
        /// Only selected rows are touched, and each redraws through its IsSelected setter.
        /// </summary>
        private void Deselect()
        {
            foreach (var entry in GetSelectedEntries())
            {
                entry.IsSelected = false;
            }
        }

        /// <summary>
        /// Ctrl toggles a single row when multiselect is on, and any other click makes the row the
        /// only selection. An unselectable row consumes the click and leaves the current selection
        /// as it is.
        /// </summary>
        private void RowMouseClick(MgMouseClickArgs args, IMgListRowModel model)
        {
            if (!args.IsUsed && !_isAwaitingTask)
            {
                args.Use();
                _lastSelectedEntry = (RowController)model.Tags.MainTag;

                if (!CanEntryBeSelected(_lastSelectedEntry.FileEntry))
                {
                    return;
                }

                if (AllowMultiselect && args.IsControlDown)
                {
                    _lastSelectedEntry.IsSelected = !_lastSelectedEntry.IsSelected;
                }
                else
                {
                    Deselect();
                    _lastSelectedEntry.IsSelected = true;
                }

                _lastSelectedEntry.ForceUpdateView();

                UpdateFileNameText();
            }
        }

        /// <summary>
        /// A folder is entered whenever directories may change, even if folders are also
        /// selectable. Otherwise an unselectable folder shows the cannot-change message. Anything
        /// else selectable is submitted directly, bypassing the folder check in the parameterless
        /// TrySubmit.
        /// </summary>
        private void RowMouseDoubleClick(IMgPointerClickArgs args, IMgListRowModel model)
        {
            if (!args.IsUsed && !_isAwaitingTask)
            {
                args.Use();

                var entry = ((RowController)model.Tags.MainTag);

                if (entry.FileEntry.IsFolder && AllowChangeDirectory)
                {
                    CurrentDirectory = entry.FileEntry.ProjectPath;
                    _asyncProcessor.Process(RefreshViewRows());
                }
                else if (entry.FileEntry.IsFolder && !AllowSelectFolders)
                {
                    DisplayCannotChangeDirectoryMessage();
                }
                else
                {
                    if (CanEntryBeSelected(entry.FileEntry))
                    {
                        TrySubmit(entry.FileEntry);
                    }
                }
            }
        }

        /// <summary>
        /// One selected row gives its bare name. Several rows give each name in quotes followed by
        /// a space, so "a.txt" and "b.txt" become "a.txt" "b.txt" with a trailing space.
        /// </summary>
        private void UpdateFileNameText()
        {
            string selectedString = "";

            var selection = GetSelectedEntries();
            if (selection.Count == 1)
            {
                selectedString = selection.First().FileEntry.FileName;
            }
            else if (selection.Count > 1)
            {
                var sb = new StringBuilder();
                foreach (var entry in selection)
                {
                    sb.AppendFormat("\"{0}\" ", entry.FileEntry.FileName);
                }
                selectedString = sb.ToString();
            }

            SetFileNameText(selectedString);
        }

        /// <summary>
        /// The noun follows the Allow flags. For example, with only AllowSelectFolders set the
        /// title reads "No folder selected".
        /// </summary>
        private void DisplayMissingEntryMessage()
        {
            var entryName = "";
            if (AllowSelectFolders && AllowSelectFiles)
            {
                entryName = "file or folder";
            }
            else if (AllowSelectFolders)
            {
                entryName = "folder";
            }
            else if (AllowSelectFiles)
            {
                entryName = "file";
            }

            var title = "No {0} selected".Fmt(entryName);
            var message = "No {0} name was given. Select or enter the name of a {0}".Fmt(entryName);
            _popupHandler.DisplayMessage(title, message);
        }

        private void DisplayCannotSelectEntryMessage()
        {
            var entryName = "";
            if (AllowSelectFolders && AllowSelectFiles)
            {
                entryName = "file or folder";
            }
            else if (AllowSelectFolders)
            {
                entryName = "folder";
            }
            else if (AllowSelectFiles)
            {
                entryName = "file";
            }

            var title = "Invalid selection".Fmt(entryName);
            var message = "Select or enter the name of a {0}".Fmt(entryName);
            _popupHandler.DisplayMessage(title, message);
        }

        private void DisplayCannotChangeDirectoryMessage()
        {
            var title = "Cannot change directory";
            var message = "Cannot change the current directory";
            _popupHandler.DisplayMessage(title, message);
        }

        /// <summary>
        /// The trimmed name is checked one character at a time. Both slash kinds are refused, so
        /// the name cannot reach into a subfolder.
        /// </summary>
        private static readonly string _invalidCharacters = @"\*""?:<>|/";
        /// <summary>
        /// On success the out value is the trimmed text. On failure it holds the raw or trimmed
        /// text and is not meant to be used.
        /// </summary>
        private bool TryGetValidFileNameFromInput(out string validName)
        {
            validName = _view.FileName.text;

            if (string.IsNullOrEmpty(validName))
            {
                return false;
            }

            validName = validName.Trim();

            foreach (var invalid in _invalidCharacters)
            {
                if (validName.Contains(invalid))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first row whose file name equals the text ignoring case, so "README.md"
        /// finds a listed "readme.md".
        /// </summary>
        private RowController GetEntryFromString(string filename)
        {
            foreach (var row in _view.FileList.Rows)
            {
                var entry = ((RowController)row.Tags.MainTag);
                if (filename.CaseInsensitiveEquals(entry.FileEntry.FileName))
                {
                    return entry;
                }
            }
            return null;
        }

        public enum Choices
        {
            SelectedPath,
            Cancelled,
        }

        /// <summary>
        /// FilePath is null for Cancelled and holds the submitted project path for SelectedPath.
        /// </summary>
        public class Result
        {
            public Result(Choices choice)
            {
                Choice = choice;
                FilePath = null;
            }

            public Result(Choices choice, string filePath)
            {
                Choice = choice;
                FilePath = filePath;
            }

            public Choices Choice { get; private set; }
            public string FilePath { get; private set; }
        }

        /// <summary>
        /// Highlighted rows win and are returned without being checked again; only the fallbacks
        /// pass through CanEntryBeSelected. For example, in "Docs" with no row selected and an
        /// empty field, the result is a folder entry for "Docs" when folders are selectable, and an
        /// empty list otherwise. An empty list sends a submit down the new-entry path.
        /// </summary>
        private List<FileBrowserEntry> GetUserSelection()
        {
            var selectedEntries = GetSelectedEntries();
            var results = new List<FileBrowserEntry>();

            if (selectedEntries.Count == 0)
            {
                var partialFileName = _view.FileName.text.Trim();
                FileBrowserEntry retEntry;
                if (partialFileName == "")
                {
                    // If nothing is selected, and the 'FileName' text box is empty, treat this as if the current directory is selected
                    retEntry = new FileBrowserEntry(_currentDirectory, true);
                }
                else
                {
                    retEntry = GetEntryFromString(partialFileName)?.FileEntry;
                }

                if (retEntry != null && CanEntryBeSelected(retEntry))
                {
                    results.Add(retEntry);
                }
            }
            else
            {
                foreach (var entry in selectedEntries)
                {
                    results.Add(entry.FileEntry);
                }
            }
            return results;
        }

        private List<RowController> GetSelectedEntries()
        {
            var results = new List<RowController>();
            foreach (var row in _view.FileList.Rows)
            {
                if (((RowController)row.Tags.MainTag).IsSelected)
                {
                    results.Add((RowController)row.Tags.MainTag);
                }
            }
            return results;
        }

        /// <summary>
        /// The host SelectionFilter can only narrow the choice: it runs first, and the Allow flags
        /// still apply to whatever it accepts.
        /// </summary>
        private bool CanEntryBeSelected(FileBrowserEntry entry)
        {
            if (Events.SelectionFilter != null)
            {
                if (!Events.SelectionFilter(this, entry.IsFolder, entry.ProjectPath))
                {
                    // User filter disqualified this entry
                    return false;
                }
            }

            if (!AllowSelectFolders && entry.IsFolder)
            {
                return false;
            }

            if (!AllowSelectFiles && !entry.IsFolder)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the typed name when there is one and otherwise asks for it. A null answer ends
        /// quietly, while an empty answer shows the invalid-name message.
        /// </summary>
        private async Task CreateDirectory()
        {
            var folderName = _view.FileName.text;
            if (String.IsNullOrEmpty(folderName))
            {
                folderName = await _popupHandler.PromptForInputAsync("Create New Folder", "Please Enter Folder Name", "Create", "Cancel");
                if (folderName == null)
                {
                    return;
                }
            }

            if (String.IsNullOrEmpty(folderName))
            {
                _popupHandler.DisplayMessage("Invalid Name", "Cannot create a folder without a name");
                return;
            }

            if (!String.IsNullOrEmpty(CurrentDirectory))
            {
                folderName = PathUtil.Combine(CurrentDirectory, folderName);
            }

            await CreateDirectoryInternal(folderName);
        }

        /// <summary>
        /// Splits the path back into a parent and a name for the callback; at the root the parent
        /// is an empty string. The list is refreshed even when creation fails, which also resets
        /// the field and the selection.
        /// </summary>
        private async Task CreateDirectoryInternal(string path)
        {
            IsAwaitingTask = true;
            if (await Events.DoesEntryExist(path))
            {
                _popupHandler.DisplayMessage("File Already Exists", "File already exists with the name '{0}'.".Fmt(path));
                IsAwaitingTask = false;
                return;
            }

            if (!await Events.CreateDirectory(Path.GetDirectoryName(path), Path.GetFileName(path)))
            {
                _popupHandler.DisplayMessage("Failed to Create Folder", "Failed to create folder with the name '{0}'.".Fmt(path));
            }

            await RefreshViewRows();
            IsAwaitingTask = false;
        }

        private static int ViewRowSortComparer(FileBrowserEntry lhs, FileBrowserEntry rhs)
        {
            // Folders first
            if (lhs.IsFolder && !rhs.IsFolder)
            {
                return -1;
            }

            if (!lhs.IsFolder && rhs.IsFolder)
            {
                return 1;
            }

            return StringComparer.CurrentCultureIgnoreCase.Compare(lhs.FileName, rhs.FileName);
        }
    }
}
