/*
 * Holds label and selection names for a portrait state row. They match StateRow's members, while
 * GlobalId and UiKey differ.
 */
namespace ModestTree.UiSchema.PlayerStateList
{
    public static class PortraitStateRow
    {
        public const string  GlobalId =  "PortraitStateRow";
        public const string  UiKey =  "PlayerStateList@PortraitStateRow";
        public const string  txt_label =  "txt_label";
        public const string  RowSelected =  "RowSelected";

    }
}
