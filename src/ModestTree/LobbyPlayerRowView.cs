/*
 * Holds the controls of one lobby player row, each field marked with the UI tag it is tied to; all
 * but the root button are flagged optional, so a row may lack them.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree
{
    public class LobbyPlayerRowView : UiView
    {
        [UiTagRoot]
        public MgButton Root;

        [UiTag("txt_label", IsOptional = true)]
        public MgText SeparatorText;

        [UiTag("Mute", IsOptional = true)]
        public MgToggle MuteToggle;

        [UiTag("MuteAll", IsOptional = true)]
        public MgToggle MuteAllToggle;

        [UiTag("Kick", IsOptional = true)]
        public MgButton KickButton;

        [UiTag("ChangePresenter", IsOptional = true)]
        public MgToggle ChangePresenterToggle;
    }
}
