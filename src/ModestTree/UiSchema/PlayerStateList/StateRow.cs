/*
 * Identifier, key, label and RowSelected names for one row of the state list.
 */
namespace ModestTree.UiSchema.PlayerStateList
{
    public static class StateRow
    {
        public const string  GlobalId =  "StateRow";
        public const string  UiKey =  "PlayerStateList@StateRow";
        public const string  txt_label =  "txt_label";
        public const string  RowSelected =  "RowSelected";

    }
}
