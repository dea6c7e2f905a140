/*
 * Constants for the TextAssetPopup entry: sample text, line list, loading and close-button names.
 * SampleTextLine is a different value from the separate TextLinePanel class, whose key also uses
 * the TextAssetPopup prefix.
 */
namespace ModestTree.UiSchema.TextAssetPopup
{
    public static class TextAssetPopup
    {
        public const string GlobalId = "TextAssetPopup";
        public const string UiKey = "TextAssetPopup@TextAssetPopup";
        public const string SampleTextPanel = "SampleTextPanel";
        public const string SampleTextLine = "SampleTextLine";
        public const string TextLineList = "TextLineList";
        public const string LoadingPanel = "LoadingPanel";
        public const string LoadingText = "LoadingText";
        public const string CloseButton = "CloseButton";
        public const string CloseButtonLabel = "CloseButtonLabel";
    }
}
