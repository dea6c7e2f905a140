/*
 * Icon and selection names for a portrait tool detail row. Unlike ToolDetailRow, it has no
 * txt_label.
 */
namespace ModestTree.UiSchema.PlayerToolList
{
    public static class PortraitToolDetailRow
    {
        public const string  GlobalId =  "PortraitToolDetailRow";
        public const string  UiKey =  "PlayerToolList@PortraitToolDetailRow";
        public const string  ToolIcon =  "ToolIcon";
        public const string  RowSelected =  "RowSelected";

    }
}
