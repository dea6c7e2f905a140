/*
 * Presents merge conflicts: project name, a conflicts list with select-all checkbox, and a
 * resolved-count text. Buttons keep all local changes, overwrite them all, merge or abort.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class GitProjectMergeConflictsView : UiView
    {
        public MgControl Root;
        public MgText ProjectNameText;
        public MgList ConflictsList;
        public MgText ResolvedConflictsText;
        public MgButton KeepAllLocalChangesButton;
        public MgButton OverwriteAllLocalChangesButton;
        public MgButton MergeButton;
        public MgButton AbortConflictsButton;
        public MgToggle SelectAllCheckbox;

        /// <summary>
        /// This class does not switch between these two colors.
        /// </summary>
        public Color NormalTextColor;
        public Color UnresolvedTextColor;
    }
}
