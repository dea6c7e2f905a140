/*
 * Only holds references for one lesson row, with no logic, so its text, toggle state and button
 * handlers are set by whatever binds it.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// One lesson with preview, edit and context actions.
    /// </summary>
    public class GitLessonListRowView : UiView
    {
        /// <summary>
        /// Selection is a toggle, kept apart from the three action buttons below.
        /// </summary>
        public MgToggle SelectedToggle;
        public MgText LessonNameText;
        public MgText ModifiedDateText;
        public MgButton PreviewButton;
        public MgButton EditButton;
        public MgButton ContextButton;
        
    }
}
