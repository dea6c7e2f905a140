/*
 * Lists the popup's controls, which CreateView fills by tag from a freshly created UI object. The
 * popup then wires its buttons, file name field, autocomplete dropdown and file list through these
 * properties.
 */
using UnityEngine;
using ModestTree.Util;
using ModestTree.DorriZa;
using Zenject;
using ModestTree.Dalrelor;
using UniRx;

namespace ModestTree.Mellevo
{
    public partial class FileBrowserPopup
    {
        private class View
        {
            [UiTagRoot]
            public MgMonoControl PopupPanel { get; private set; }

            [UiTag("NewFolderButton")]
            public MgButton NewFolderButton { get; private set; }

            [UiTag("SaveButton")]
            public MgButton SaveButton { get; private set; }

            [UiTag("SaveLabel")]
            public MgText SaveLabel { get; private set; }

            [UiTag("CancelButton")]
            public MgButton CancelButton { get; private set; }

            [UiTag("CancelLabel")]
            public MgText CancelLabel { get; private set; }

            [UiTag("ContainingFolderButton", "ContainingFolderButtonPH")]
            public MgButton UpFolderButton { get; private set; }

            [UiTag("CurrentFolder")]
            public MgText CurrentFolder { get; private set; }

            [UiTag("Filename")]
            public MgText FilenameLabel { get; private set; }

            /// <summary>
            /// Holds the typed or picked name. The popup caps it at 180 characters and trims and
            /// checks it before creating anything.
            /// </summary>
            [UiTag("InputField_Input", "FilenameInput")]
            public MgInputField FileName { get; private set; }

            /// <summary>
            /// Refilled with the names of current rows that start with the typed text.
            /// </summary>
            [UiTag("AutocompleteDropdown")]
            public MgDropdown AutocompleteDropdown { get; private set; }

            [UiTag("List_SingleFileSelection", "FileList")]
            public MgList FileList { get; private set; }

            /// <summary>
            /// Active exactly while IsAwaitingTask is true, at the same moments the Save, Cancel
            /// and new-folder buttons are disabled.
            /// </summary>
            [UiTag("FileListClickBlockerPanel")]
            public MgMonoControl FileListClickBlocker { get; private set; }
        }
    }
}
