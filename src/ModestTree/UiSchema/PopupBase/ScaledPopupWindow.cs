/*
 * Names for the scaled popup window. Its six child names match PopupWindow's, so only GlobalId and
 * UiKey separate the two.
 */
namespace ModestTree.UiSchema.PopupBase
{
    public static class ScaledPopupWindow
    {
        public const string  GlobalId =  "ScaledPopupWindow";
        public const string  UiKey =  "PopupBase@ScaledPopupWindow";
        public const string  Window =  "Window";
        public const string  Title =  "Title";
        public const string  TitleBackground =  "TitleBackground";
        public const string  Body =  "Body";
        public const string  Background =  "Background";
        public const string  Clickblocker =  "Clickblocker";

    }
}
