/*
 * Represents one project list row whose root is itself a button. It carries name, date, version
 * and server name texts, and thumbnail, state and server-link images. A context menu button,
 * download progress with text, and two control groups complete it, one group for server projects
 * and one for local ones.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class GitProjectsListRowView : UiView
    {
        public MgButton Root;
        public MgText ProjectNameText;
        public MgText ModifiedDateText;
        public MgText VersionText;
        public MgImage ProjectThumbnailImage;
        public MgImage StateImage;
        public MgImage ServerLinkImage;
        public MgText ServerProjectNameText;
        public MgButton ContextMenuButton;

        public MgSlider DownloadProgress;
        public MgText ProgressText;

        public MgControl ServerProjectControls;
        public MgButton DownloadProjectButton;

        public MgControl LocalProjectControls;
        public MgButton UploadProjectButton;
        public MgButton SyncProjectButton;

        /// <summary>
        /// Three colors and five sprites; nothing in this class maps a project to any of them.
        /// </summary>
        public Color RemoteProjectColor;
        public Color LocalProjectColor;
        public Color OtherServerProjectColor;

        public Sprite DefaultProjectThumbnailSprite;
        public Sprite RemoteProjectSprite;
        public Sprite LocalLinkedProjectSprite;
        public Sprite LocalUnlinkedProjectSprite;
        public Sprite OtherServerProjectSprite;
    }
}
