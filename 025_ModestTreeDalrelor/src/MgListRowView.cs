using ModestTree.Util;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Binds prefab children by tag; Label, Icon and RowSelected may be missing from the prefab.
    /// </summary>
    public class MgListRowView : UiView
    {
        [UiTagRoot]
        public MgControl Root;

        [UiTag("txt_label", IsOptional = true)]
        public MgText Label;

        [UiTag(IsOptional = true)]
        public MgImage Icon;

        [UiTag(IsOptional = true)]
        public UnityEngine.UI.Graphic RowSelected;
    }
}
