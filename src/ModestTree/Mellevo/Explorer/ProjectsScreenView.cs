using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Both projects and lessons panels are shown within this one screen view.
    /// </summary>
    public class ProjectsScreenView : UiView
    {
        [UiTagRoot]
        public MgControl Root;

        //ProjectsScreen contains two different panels: the main project selection panel and the lesson selection panel.
        public MgControl ProjectsPanel;

        public MgList ProjectList;

        public MgText NoProjectsText;

        //Add local file button and text.
        public MgButton AddLocalProjectButton;

        public MgText AddLocalProjectText;

        [UiTag("AddProjectIcon")]
        public MgImage AddLocalProjectIcon;


        /// <summary>
        /// Small variant of the add local project button, kept alongside the large one with its own
        /// text and icon.
        /// </summary>
        public MgButton AddLocalProjectSmallButton;

        public MgText AddLocalProjectTextSmall;

        [UiTag("AddProjectIconSmall")]
        public MgImage AddLocalProjectIconSmall;    


        /// <summary>
        /// The tag name differs from the field name, so renaming the child object breaks the
        /// binding.
        /// </summary>
        [UiTag("RefreshProjectButton")]
        public MgButton RefreshProjectsButton;

        [UiTag("RefreshText")]
        public MgText RefreshProjectsText;

        [UiTag("RefreshIcon")]
        public MgImage RefreshProjectsIcon;


        /// <summary>
        /// Nested view for lesson selection, shown over the projects panel together with the click
        /// blocker.
        /// </summary>
        public SelectLessonPanelView LessonsPanel;


        //This clickblocker object allows to unselectable all options on current panel
        //completely visually and functionally so that user can only select on select lesson panel.
        public MgButton LessonsClickBlocker;

        //Prefab: SearchFilter. This prefab contains search field,Filter dropdown, 
        //and sort dropdown on top of projectScreenView.
        public MgInputField SearchField;

        public MgDropdown FilterDropdown;

        public MgDropdown SortDropdown;

        //default button colors.
        public static Color NormalButtonColor = new Color(0.84f, 0.84f, 0.84f, 1f);
        /// <summary>
        /// Same grey as the normal colour but at 30% alpha, so disabled buttons look faded.
        /// </summary>
        public static Color DisabledButtonColor = new Color(0.8f, 0.8f, 0.8f, 0.3f);
    }
}
