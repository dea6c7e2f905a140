/*
 * Names the file browser popup's parts: a current folder panel with ContainingFolderButtonPH and
 * CurrentFolder, new folder, save and cancel buttons with labels, a filename field and its input,
 * an autocomplete dropdown, and the file list with its click blocker panel.
 */
namespace ModestTree.UiSchema.Popups
{
    public static class FileBrowserPopup
    {
        public const string  GlobalId =  "FileBrowserPopup";
        public const string  UiKey =  "Popups@FileBrowserPopup";
        public const string  CurrentFolderPanel =  "CurrentFolderPanel";
        /// <summary>
        /// Ends in PH, so its text differs from the GlobalId of the ContainingFolderButton class.
        /// </summary>
        public const string  ContainingFolderButtonPH =  "ContainingFolderButtonPH";
        public const string  CurrentFolder =  "CurrentFolder";
        public const string  NewFolderButton =  "NewFolderButton";
        public const string  NewFolderLabel =  "NewFolderLabel";
        public const string  SaveButton =  "SaveButton";
        public const string  SaveLabel =  "SaveLabel";
        public const string  CancelButton =  "CancelButton";
        public const string  CancelLabel =  "CancelLabel";
        public const string  Filename =  "Filename";
        public const string  FilenameInput =  "FilenameInput";
        public const string  AutocompleteDropdown =  "AutocompleteDropdown";
        public const string  FileList =  "FileList";
        public const string  FileListClickBlockerPanel =  "FileListClickBlockerPanel";

    }
}
