/*
 * Holds one asset list row's widgets, each field marked by attribute with the root or an element
 * tag.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class AssetListRowView : UiView
    {
        [UiTagRoot]
        public MgButton RootButton;

        [UiTag("txt_label")]
        public MgText Label;

        [UiTag("clrs_selectedcolors")]
        public MgColorBlock SelectedColors;

        [UiTag("clrs_unselectedcolors")]
        public MgColorBlock UnselectedColors;
    }
}
