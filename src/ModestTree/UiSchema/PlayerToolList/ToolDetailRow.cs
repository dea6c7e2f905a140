/*
 * Identifier, key, and the label, icon and selection names for one tool detail row.
 */
namespace ModestTree.UiSchema.PlayerToolList
{
    public static class ToolDetailRow
    {
        public const string  GlobalId =  "ToolDetailRow";
        public const string  UiKey =  "PlayerToolList@ToolDetailRow";
        public const string  txt_label =  "txt_label";
        public const string  ToolIcon =  "ToolIcon";
        public const string  RowSelected =  "RowSelected";

    }
}
