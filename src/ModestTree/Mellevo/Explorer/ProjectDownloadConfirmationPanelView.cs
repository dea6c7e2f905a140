/*
 * Holds the widgets of a prompt: a message, confirm and cancel buttons, and the cancel label.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ProjectDownloadConfirmationPanelView : UiView
    {
        public MgText MessageText;
        public MgButton ConfirmButton;
        public MgButton CancelButton;
        public MgText CancelButtonText;
    }
}
