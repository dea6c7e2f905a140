/*
 * Identifier, key and label name for one row of the player menu list.
 */
namespace ModestTree.UiSchema.PlayerList
{
    public static class MenuListRow
    {
        public const string  GlobalId =  "MenuListRow";
        public const string  UiKey =  "PlayerList@MenuListRow";
        public const string  txt_label =  "txt_label";

    }
}
