/*
 * Names for the Popups popup window. Its GlobalId matches the other two PopupWindow classes, so
 * the Popups@ prefix in UiKey is what distinguishes it.
 */
namespace ModestTree.UiSchema.Popups
{
    public static class PopupWindow
    {
        public const string  GlobalId =  "PopupWindow";
        public const string  UiKey =  "Popups@PopupWindow";
        public const string  Window =  "Window";
        public const string  Title =  "Title";
        public const string  TitleBackground =  "TitleBackground";
        public const string  Body =  "Body";
        public const string  Background =  "Background";
        public const string  Clickblocker =  "Clickblocker";

    }
}
