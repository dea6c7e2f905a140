/*
 * Holds the widgets of one row in a language list: a clickable row, name and support-level labels,
 * a toggle and a delete button.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class LanguageRowView : UiView
    {
        [UiTagRoot]
        public MgButton LanguageRowButton;

        [UiTag("txt_label")]
        public MgText LanguageName;

        [UiTag("txt_supportlabel")]
        public MgText SupportLevelText;

        [UiTag("LanguageToggleBox")]
        public MgToggle Toggle;

        public MgButton DeleteLanguageButton;
    }
}
