/*
 * Gathers the controls of one player row: a root-tagged button, username text, a highlight image,
 * and mute, mute-all, kick and set-presenter controls, each with its icons or label. It has no
 * logic; untagged colors and color blocks sit beside the tagged fields.
 */
using ModestTree.Util;
using ModestTree.Dalrelor;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerRowView : UiView
    {
        [UiTagRoot]
        public MgButton Button;

        [UiTag("txt_label")]
        public MgText Username;

        [UiTag("RowSelected")]
        public MgImage Highlight;

        [UiTag("Mute")]
        public MgToggle MuteToggle;

        /// <summary>
        /// Muted and unmuted states use separate images for both the per-player toggle and the
        /// mute-all toggle.
        /// </summary>
        [UiTag("MutedIcon")]
        public MgImage MutedIcon;

        [UiTag("UnmutedIcon")]
        public MgImage UnmutedIcon;

        [UiTag("muteLabelText")]
        public MgText MuteLabel;

        [UiTag("MuteAll")]
        public MgToggle MuteAllToggle;

        [UiTag("MutedAllIcon")]
        public MgImage MutedAllIcon;

        [UiTag("UnmutedAllIcon")]
        public MgImage UnmutedAllIcon;

        [UiTag("SelfMutedImage")]
        public MgImage SelfMutedIcon;

        [UiTag("UnmutedImage")]
        public MgImage NoMuteIcon;

        [UiTag("Kick")]
        public MgButton KickButton;

        [UiTag("KickIcon")]
        public MgImage KickIcon;

        [UiTag("kickLabelText")]
        public MgText KickLabel;

        [UiTag("ChangePresenter")]
        public MgToggle SetPresenterToggle;

        [UiTag("PresenterIcon")]
        public MgImage PresenterIcon;

        [UiTag("ChangePresenterLabelText")]
        public MgText SetPresenterLabel;

        /// <summary>
        /// These colors and color blocks carry no UiTag attribute, unlike every field above them.
        /// </summary>
        public Color DefaultTextColor;
        public Color DefaultIconColor;

        public Color CheckedTextColor;
        public Color CheckedIconColor;

        public MgColorBlock ToggleDefaultColorBlock;
        public MgColorBlock ToggleCheckedColorBlock;
    }
}
