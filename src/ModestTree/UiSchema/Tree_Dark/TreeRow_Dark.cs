/*
 * Dark tree row constants. Compared with TreeRow it lacks img_IconButton and
 * clrs_UnselectedColors, and its other names are equal in value.
 */
namespace ModestTree.UiSchema.Tree_Dark
{
    public static class TreeRow_Dark
    {
        public const string GlobalId = "TreeRow_Dark";
        public const string UiKey = "Tree_Dark@TreeRow_Dark";
        public const string img_Icon = "img_Icon";
        public const string spr_Expanded = "spr_Expanded";
        public const string spr_Collapsed = "spr_Collapsed";
        public const string spr_Leaf = "spr_Leaf";
        public const string txt_Label = "txt_Label";
        public const string clrs_SelectedColors = "clrs_SelectedColors";
    }
}
