/*
 * Frames the projects screen: separate local and remote lists, each with a no-data panel, under a
 * tab. New and refresh buttons, search, workspace and sort controls, and a header layout handler
 * complete it.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class GitProjectsListView : UiView
    {
        public MgControl Root;
        public MgList LocalProjectsList;
        public MgList RemoteProjectsList;

        public MgControl LocalNoDataPanel;
        public MgControl RemoteNoDataPanel;

        public MgTab ProjectsTab;

        public MgButton NewProjectButton;
        /// <summary>
        /// Two icon images on one button; nothing here toggles between them.
        /// </summary>
        public MgImage NewProjectButtonArrowImage;
        public MgImage NewProjectButtonCloseImage;

        public MgButton RefreshProjectsButton;

        public MgInputField SearchInputField;
        public MgDropdown WorkspacesDropdown;
        public MgDropdown SortDropdown;
        public MgSimpleHorizontalLayoutHandler HeaderLayoutHandler;
    }
}
