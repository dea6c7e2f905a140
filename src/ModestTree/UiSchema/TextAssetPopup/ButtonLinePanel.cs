/*
 * Button and txt_label names for ButtonLinePanel, keyed under TextAssetPopup; txt_label also
 * appears in TextLinePanel.
 */
namespace ModestTree.UiSchema.TextAssetPopup
{
    public static class ButtonLinePanel
    {
        public const string GlobalId = "ButtonLinePanel";
        public const string UiKey = "TextAssetPopup@ButtonLinePanel";
        public const string Button = "Button";
        public const string txt_label = "txt_label";
    }
}
