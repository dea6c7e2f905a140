/*
 * Lists the string names for one row of the part tree, each value equal to its identifier.
 */
namespace ModestTree.UiSchema.PartsList
{
    public static class PartTreeRow
    {
        public const string  GlobalId =  "PartTreeRow";
        public const string  UiKey =  "PartsList@PartTreeRow";
        public const string  img_Icon =  "img_Icon";
        /// <summary>
        /// spr_Expanded, spr_Collapsed and spr_Leaf are distinct constants, and nothing here
        /// chooses between them.
        /// </summary>
        public const string  spr_Expanded =  "spr_Expanded";
        public const string  spr_Collapsed =  "spr_Collapsed";
        public const string  spr_Leaf =  "spr_Leaf";
        public const string  txt_Label =  "txt_Label";
        public const string  clrs_SelectedColors =  "clrs_SelectedColors";
        public const string  ButtonHighlight =  "ButtonHighlight";

    }
}
