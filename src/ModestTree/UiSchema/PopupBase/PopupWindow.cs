/*
 * Names the parts of a base popup window: the window, a title with its background, the body, a
 * background and Clickblocker. Popups.PopupWindow uses the same six child names.
 */
namespace ModestTree.UiSchema.PopupBase
{
    public static class PopupWindow
    {
        public const string  GlobalId =  "PopupWindow";
        public const string  UiKey =  "PopupBase@PopupWindow";
        public const string  Window =  "Window";
        public const string  Title =  "Title";
        public const string  TitleBackground =  "TitleBackground";
        public const string  Body =  "Body";
        public const string  Background =  "Background";
        public const string  Clickblocker =  "Clickblocker";

    }
}
