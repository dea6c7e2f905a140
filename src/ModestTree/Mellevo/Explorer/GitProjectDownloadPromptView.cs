/*
 * Drives the download prompt: a project name input, a folder name text with browse button, and
 * submit and cancel buttons.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class GitProjectDownloadPromptView : UiView
    {
        public MgControl Root;
        public MgInputField ProjectNameInputField;
        public MgText FolderNameText;
        public MgButton BrowseFolderButton;
        public MgButton SubmitButton;
        public MgButton CancelButton;
    }
}
