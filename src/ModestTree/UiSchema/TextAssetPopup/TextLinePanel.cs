/*
 * Id, TextAssetPopup-prefixed key and one txt_label name for TextLinePanel.
 */
namespace ModestTree.UiSchema.TextAssetPopup
{
    public static class TextLinePanel
    {
        public const string GlobalId = "TextLinePanel";
        public const string UiKey = "TextAssetPopup@TextLinePanel";
        public const string txt_label = "txt_label";
    }
}
