/*
 * Identifier, key, and the button, label and button background names for a ContextRow.
 */
namespace ModestTree.UiSchema.Popups
{
    public static class ContextRow
    {
        public const string  GlobalId =  "ContextRow";
        public const string  UiKey =  "Popups@ContextRow";
        public const string  Button =  "Button";
        public const string  Label =  "Label";
        public const string  ButtonBackground =  "ButtonBackground";

    }
}
