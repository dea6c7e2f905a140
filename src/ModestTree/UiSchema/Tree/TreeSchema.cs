/*
 * Two classes under the Tree key prefix: Tree, with one background image name, and TreeRow, with
 * icon, sprite, label and color-set names.
 */
namespace ModestTree.UiSchema.Tree
{
    public static class Tree
    {
        public const string GlobalId = "Tree";
        public const string UiKey = "Tree@Tree";
        public const string img_background = "img_background";
    }

    public static class TreeRow
    {
        public const string GlobalId = "TreeRow";
        public const string UiKey = "Tree@TreeRow";
        public const string img_IconButton = "img_IconButton";
        public const string img_Icon = "img_Icon";
        /// <summary>
        /// Three sprite names cover expanded, collapsed and leaf; the dark row classes repeat them
        /// with equal values.
        /// </summary>
        public const string spr_Expanded = "spr_Expanded";
        public const string spr_Collapsed = "spr_Collapsed";
        public const string spr_Leaf = "spr_Leaf";
        public const string txt_Label = "txt_Label";
        public const string clrs_SelectedColors = "clrs_SelectedColors";
        public const string clrs_UnselectedColors = "clrs_UnselectedColors";
    }
}
