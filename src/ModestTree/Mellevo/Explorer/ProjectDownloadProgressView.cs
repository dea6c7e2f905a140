/*
 * Groups the sub-views of the project download flow under one root: two prompts, a language picker
 * and a progress panel.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ProjectDownloadProgressView : UiView
    {
        [UiTagRoot]
        public MgControl Root;

        //Custom view is used to display each button panel seperately.
        public ProjectDownloadConfirmationPanelView PromptUpdateConfirmationPanel;

        /// <summary>
        /// Shares its view type with the update prompt above.
        /// </summary>
        public ProjectDownloadConfirmationPanelView PromptDownloadConfirmationPanel;

        public DownloadLanguagesPanelView DownloadLanguagesListPanel;

        public DownloadProjectProgressView DownloadProjectProgressPanel;
    }
}
