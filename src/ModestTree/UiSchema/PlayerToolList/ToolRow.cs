/*
 * ToolRow has the same three child names as ToolDetailRow, and only its GlobalId and UiKey differ.
 */
namespace ModestTree.UiSchema.PlayerToolList
{
    public static class ToolRow
    {
        public const string  GlobalId =  "ToolRow";
        public const string  UiKey =  "PlayerToolList@ToolRow";
        public const string  txt_label =  "txt_label";
        public const string  ToolIcon =  "ToolIcon";
        public const string  RowSelected =  "RowSelected";

    }
}
