/*
 * Names the comment state row's toggle and text label, plus two color entries, GreyColors and
 * DefaultColors, as string constants.
 */
namespace ModestTree.UiSchema.PlayerUiComments
{
    public static class StateListRow
    {
        public const string  GlobalId =  "StateListRow";
        public const string  UiKey =  "PlayerUiComments@StateListRow";
        public const string  Toggle =  "Toggle";
        public const string  TextLabel =  "TextLabel";
        public const string  GreyColors =  "GreyColors";
        public const string  DefaultColors =  "DefaultColors";

    }
}
