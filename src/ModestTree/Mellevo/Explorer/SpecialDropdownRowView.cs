/*
 * Holds one dropdown option row: the root button, its option text tagged TemplateLabel, and color
 * blocks for the selected and unselected states.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;
using UnityEngine.UI;

namespace ModestTree.Mellevo.Explorer
{
    public class SpecialDropdownRowView : UiView
    {
        [UiTagRootAttribute]
        public MgButton OptionRowButton;
        [UiTag("TemplateLabel")]
        public MgText OptionText;

        public ColorBlock SelectedColors;
        public ColorBlock UnselectedColors;
    }
}
