/*
 * Lays out an app update flow under two roots. One is a prompt with release title, version, notes
 * and update now or later buttons. The other is a download panel with progress and a cancel
 * button.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerUpdateView : UiView
    {
        public MgControl Root;

        public MgControl PromptPopupRoot;
        public MgControl DownloadUpdateRoot;

        public MgText ReleaseTitleText;
        public MgText VersionText;
        public MgText ReleaseNotesText;        
        public MgButton ReleaseNotesButton;
        public MgButton UpdateNowButton;
        public MgButton UpdateLaterButton;

        /// <summary>
        /// The slider and ProgressText are separate controls, and nothing here keeps them in step.
        /// </summary>
        public MgSlider ProgressSlider;
        public MgText DownloadingText;
        public MgText ProgressText;
        public MgButton CancelDownloadButton;
    }
}
