/*
 * Holds the parts of a tree row that UiTag attributes bind: the label, the selection graphic, the
 * expand button and its image, two color blocks and three sprites.
 */
using ModestTree.Util;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    public class MgTreeRowView : UiView
    {
        [UiTagRoot]
        public MgControl Root;

        [UiTag("txt_Label")]
        public MgText Label;

        [UiTag(IsOptional = true)]
        public UnityEngine.UI.Graphic RowSelected;

        [UiTag("img_IconButton")]
        public MgControl ExpandIconControl;

        [UiTag("img_Icon")]
        public MgImage ExpandIconImage;

        [UiTag("clrs_SelectedColors", IsOptional = true)]
        public MgColorBlock SelectedColors;

        [UiTag("clrs_UnselectedColors", IsOptional = true)]
        public MgColorBlock UnselectedColors;

        /// <summary>
        /// The expanded, collapsed and leaf sprites are only held here; this class never assigns
        /// any of them to ExpandIconImage.
        /// </summary>
        [UiTag("spr_Expanded")]
        public Sprite ExpandedSprite;

        [UiTag("spr_Collapsed")]
        public Sprite CollapsedSprite;

        [UiTag("spr_Leaf")]
        public Sprite LeafSprite;
    }
}
