/*
 * Holds references to the widgets of a panel for picking languages to download: a title, a
 * select-all toggle, the language list, a disclaimer, and confirm and cancel buttons.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class DownloadLanguagesPanelView : UiView
    {
        public MgControl Root;
        public MgImage Background;
        public MgText Title;
        public MgControl SelectAllRoot;
        public MgToggle SelectAllToggle;
        public MgList LanguagesList;
        public MgControl PartialLanguageDisclaimer;
        public MgText ConfirmButtonText;
        public MgButton ConfirmButton;
        public MgText CancelButtonText;
        public MgButton CancelButton;
    }
}
