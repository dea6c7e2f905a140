/*
 * Declares the parts of a profile header: a profile image or fallback text, and an options
 * dropdown whose offline, sign-out, settings and update entries are each a button, icon and text.
 * It also has a task queue button with a progress count and user name and id texts. The sprites
 * those items use are held as plain values.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Frontend
{
    public class ProfileHeaderView : UiView
    {
        [UiTagRoot]
        public MgControl Root;
        public MgImage ProfileImage;
        public MgText DefaultProfileText;
        public MgButton ProfileOptionsButton;
        /// <summary>
        /// This is the second field marked UiTagRoot in this view, and it is a plain Transform
        /// rather than an Mg control.
        /// </summary>
        [UiTagRoot]
        public Transform ProfileOptionsListParent;
        public MgControl ProfileOptionsList;
        public MgButton TaskQueueButton;
        public MgImage TaskQueueButtonImage;
        public Sprite TaskQueueSpriteOff;
        /// <summary>
        /// An array of frames, held beside the single TaskQueueSpriteOff sprite; its size is not
        /// fixed in this class.
        /// </summary>
        public Sprite[] TaskQueueAnimationSprites;
        public Sprite SignoutSprite;
        public Sprite SettingsSprite;
        public Sprite OfflineSprite;
        public Sprite UpdateSprite;
        public Sprite RefreshUpdateSprite;
        public MgControl ProgressCountPanel;
        public MgText ProgressCountText;
        public MgText UserNameBigText;
        public MgText UserNameText;
        public MgText UserIdText;
        public MgText UserProfileImageText;
        public MgImage UserProfileImage;
        public MgControl UserInfo;
        public MgButton OfflineButton;
        public MgImage OfflineIcon;
        public MgText OfflineText;
        public MgButton SignoutButton;
        public MgImage SignoutIcon;
        public MgText SignoutText;
        public MgButton SettingsButton;
        public MgImage SettingsIcon;
        public MgText SettingsText;
        public MgButton UpdateButton;
        public MgImage UpdateIcon;
        public MgText UpdateText;
        [UiTag("DropdownBackground")]
        public MgImage BackgroundImage;
        public MgText VersionInfoText;
    }
}
