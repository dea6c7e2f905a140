/*
 * Identifier, key, and the okay button, OkeyLabel and Content names for a single-button dialog.
 */
namespace ModestTree.UiSchema.Popups
{
    public static class OkayDialog
    {
        public const string  GlobalId =  "OkayDialog";
        public const string  UiKey =  "Popups@OkayDialog";
        public const string  OkayButton =  "OkayButton";
        public const string  OkeyLabel =  "OkeyLabel";
        public const string  Content =  "Content";

    }
}
