/*
 * Identifier and group-prefixed key for the loading settings toggle tab, with no child names.
 */
namespace ModestTree.UiSchema.PreviewScreenPopup
{
    public static class LoadingSettings_Toggle_Tab
    {
        public const string  GlobalId =  "LoadingSettings_Toggle_Tab";
        public const string  UiKey =  "PreviewScreenPopup@LoadingSettings_Toggle_Tab";

    }
}
