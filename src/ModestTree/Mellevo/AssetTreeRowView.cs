/*
 * Extends the list row's widgets with a selection toggle and a second label, both tied by tag.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class AssetTreeRowView : AssetListRowView
    {
        [UiTag("toggle_Selected")]
        public MgToggle ToggleSelected;

        [UiTag("txt_label2")]
        public MgText LabelNoToggle;
    }
}
