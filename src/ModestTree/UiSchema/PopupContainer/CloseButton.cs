/*
 * Identifier and group-prefixed key for the popup container close button.
 */
namespace ModestTree.UiSchema.PopupContainer
{
    public static class CloseButton
    {
        public const string  GlobalId =  "CloseButton";
        public const string  UiKey =  "PopupContainer@CloseButton";

    }
}
