/*
 * A third DefaultButton class; its UpdateDownloadProgress key prefix keeps it distinct from the
 * others.
 */
namespace ModestTree.UiSchema.UpdateDownloadProgress
{
    public static class DefaultButton
    {
        public const string GlobalId = "DefaultButton";
        public const string UiKey = "UpdateDownloadProgress@DefaultButton";
    }
}
