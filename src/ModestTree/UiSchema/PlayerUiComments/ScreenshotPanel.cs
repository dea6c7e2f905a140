/*
 * Identifier, key, and back and take-picture button names for the comment screenshot panel.
 */
namespace ModestTree.UiSchema.PlayerUiComments
{
    public static class ScreenshotPanel
    {
        public const string  GlobalId =  "ScreenshotPanel";
        public const string  UiKey =  "PlayerUiComments@ScreenshotPanel";
        public const string  BackButton =  "BackButton";
        public const string  TakePictureButton =  "TakePictureButton";

    }
}
