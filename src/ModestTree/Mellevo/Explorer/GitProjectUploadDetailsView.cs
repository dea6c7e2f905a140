/*
 * Backs the upload details form: a project name input, a workspace dropdown, and upload and cancel
 * buttons.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class GitProjectUploadDetailsView : UiView
    {
        public MgControl Root;
        public MgInputField ProjectNameInputField;
        public MgDropdown WorkspaceDropdown;
        public MgButton UploadButton;
        public MgButton CancelButton;
    }
}
