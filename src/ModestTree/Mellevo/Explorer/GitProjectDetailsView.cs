/*
 * Wires up the project details screen. It has a header with title, thumbnail and description, rows
 * of action buttons, and change counters. A lesson and history tab follows, whose lesson list has
 * sortable headers, filters and a no-data panel. Only fields are declared, so no method here lays
 * out, sorts or counts anything.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class GitProjectDetailsView : UiView
    {
        public MgControl Root;
        public MgText ProjectTitleText;
        public MgButton ProjectTitleContextButton;
        public MgText DescriptionText;

        public MgButton PreviousScreenButton;

        public MgButton SyncButton;
        public MgButton UploadButton;
        public MgButton PullButton;
        public MgButton ManageButton;
        public MgButton ShowChangesButton;
        public MgButton DeleteProjectButton;
        public MgButton ViewLessInfoButton;
        /// <summary>
        /// The label is a separate text field, so it can change independently of its button.
        /// </summary>
        public MgText ViewLessInfoButtonText;
        public MgButton NewLessonButton;

        public MgControl HeaderPanel;
        public MgControl BodyPanel;
        public MgControl CollapsiblePanel;
        public MgImage ProjectThumbnailImage;

        public MgTab LessonHistoryTab;

        public MgControl CommitCountPanel;

        public MgControl ServerChangesCountPanel;
        public MgControl LocalChangesCountPanel;
        public MgText ServerChangesCountText;
        public MgText LocalChangesCountText;
        public MgText ModifiedDateText;
        public MgText WorkspaceNameText;
        public MgText ServerNameText;
        public MgControl LessonNameHeader;
	    public MgImage LessonNameHeaderImage;
	    /// <summary>
	    /// Lesson filtering offers both a dropdown and a free-text input.
	    /// </summary>
	    public MgDropdown LessonFilterDropdown;
        public MgInputField LessonFilterInputField;
        public MgControl DateModifiedHeader;
	    public MgImage DateModifiedHeaderImage;

	    public MgControl LessonNoDataPanel;
	    public MgControl LessonContentsPanel;
	    public MgControl LessonListHeader;
        public MgList LessonList;

	    public MgControl HistoryNoDataPanel;
	    public MgControl HistoryContentsPanel;

        public Sprite DefaultProjectThumbnailSprite;
        /// <summary>
        /// Three sort sprites sit beside the lesson-name and date-modified header images; no code
        /// here picks one.
        /// </summary>
        public Sprite SpriteSortUp;
        public Sprite SpriteSortDown;
        public Sprite SpriteSortNeutral;

        /// <summary>
        /// Plain int heights, zero until assigned; this class never reads them.
        /// </summary>
        public int HeaderPanelHeight;
        public int MoreDetailsPanelHeight;

        public MgSimpleHorizontalLayoutHandler ButtonsSortHandler;
    }
}
