/*
 * Groups the references for a language settings popup and for one row of its language list, with
 * no behavior of its own. LanguageSettingsView marks its fields with tag attributes carrying
 * strings, while LanguageRowView leaves its controls untagged.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class LanguageRowView : UiView
    {
        public MgToggle Toggle;
        public MgInputField Name;
        public MgDropdown LanguageCodeDropdown;

        public MgButton ImportButton;
        public MgButton ExportButton;
        public MgButton DeleteButton;
    }

    public class LanguageSettingsView : UiView
    {
        [UiTagRootAttribute]
        public MgControl PopupPanel;

        [UiTagAttribute("LanguagesList")]
        public MgList LanguagesList;
        
        [UiTagAttribute("btn_Add")]
        public MgButton AddLanguageButton;

        [UiTagAttribute("btn_Done")]
        public MgButton DoneButton;
    }
}
