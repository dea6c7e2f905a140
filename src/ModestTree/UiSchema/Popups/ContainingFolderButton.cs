/*
 * Identifier and group-prefixed key for the containing folder button.
 */
namespace ModestTree.UiSchema.Popups
{
    public static class ContainingFolderButton
    {
        public const string  GlobalId =  "ContainingFolderButton";
        public const string  UiKey =  "Popups@ContainingFolderButton";

    }
}
