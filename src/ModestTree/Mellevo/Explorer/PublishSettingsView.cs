/*
 * Holds the controls of a publish settings popup: a root panel, a tab control, preview, add, done,
 * save and cancel buttons, and two text colors. Each tag has a prefix for its kind: btn_ for
 * buttons, clr_ for colors and tab_ for the tab.
 */
using System.Drawing;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class PublishSettingsView : UiView
    {
        [UiTagRoot]
        public MgControl PopupPanel;

        [UiTag("tab_selection")]
        public MgTab PublishSettingsTabs;

		[UiTag("btn_PreviewScreen")]
        public MgButton PreviewScreenButton;

		[UiTag("btn_Add")]
		public MgButton AddButton;
		[UiTag("btn_Done")]
		public MgButton DoneButton;
        [UiTag("btn_Save")]
        public MgButton SaveButon;
        [UiTag("btn_Cancel")]
        public MgButton CancelButton;

        [UiTag("clr_textnormalcolor")]
        public Color NormalTextColor;

        [UiTag("clr_texthighlightcolor")]
        public Color HighlightTextColor;
    }
}
