/*
 * Icon and selection names for a portrait tool row. ToolRow adds txt_label to the same pair.
 */
namespace ModestTree.UiSchema.PlayerToolList
{
    public static class PortraitToolRow
    {
        public const string  GlobalId =  "PortraitToolRow";
        public const string  UiKey =  "PlayerToolList@PortraitToolRow";
        public const string  ToolIcon =  "ToolIcon";
        public const string  RowSelected =  "RowSelected";

    }
}
