/*
 * Dark tree row constants with a kebab_ group added; apart from that group, the names match
 * TreeRow_Dark plus img_IconButton.
 */
namespace ModestTree.UiSchema.Tree_Dark
{
    public static class TreeRow_Dark_Kebab
    {
        public const string GlobalId = "TreeRow_Dark_Kebab";
        public const string UiKey = "Tree_Dark@TreeRow_Dark_Kebab";
        public const string img_IconButton = "img_IconButton";
        public const string img_Icon = "img_Icon";
        public const string spr_Expanded = "spr_Expanded";
        public const string spr_Collapsed = "spr_Collapsed";
        public const string spr_Leaf = "spr_Leaf";
        /// <summary>
        /// kebab_button is lower case after the prefix, while kebab_Text and kebab_Background are
        /// capitalized.
        /// </summary>
        public const string kebab_button = "kebab_button";
        public const string kebab_Text = "kebab_Text";
        public const string kebab_Background = "kebab_Background";
        public const string txt_Label = "txt_Label";
        public const string clrs_SelectedColors = "clrs_SelectedColors";
    }
}
