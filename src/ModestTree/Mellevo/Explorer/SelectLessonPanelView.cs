using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Opened for one project, whose name is shown in ProjectName.
    /// </summary>
    public class SelectLessonPanelView : UiView
    {
        //Title text for lesson panel
        public MgText ProjectName;

        //download languages button
        public MgButton LanguagesButton;

        public MgButton DeleteProjectButton;

        public MgList LessonList;

        public MgButton CancelButton;

        /// <summary>
        /// Shows or hides the project name title above the lesson list.
        /// </summary>
        public bool ShowHeaderText
        {
            get { return ProjectName.gameObject.activeSelf; }
            set { ProjectName.gameObject.SetActive(value); }
        }

        public string HeaderText
        {
            get { return ProjectName.text; }
            set { ProjectName.text = value; }
        }
    }
}
