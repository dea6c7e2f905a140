/*
 * Names for the container popup window: the common popup children plus TitlebarTextPanel and
 * CloseButton. Its GlobalId equals those of the PopupBase and Popups PopupWindow classes, so only
 * UiKey, with its PopupContainer@ prefix, tells them apart.
 */
namespace ModestTree.UiSchema.PopupContainer
{
    public static class PopupWindow
    {
        public const string  GlobalId =  "PopupWindow";
        public const string  UiKey =  "PopupContainer@PopupWindow";
        public const string  Window =  "Window";
        public const string  TitlebarTextPanel =  "TitlebarTextPanel";
        public const string  Title =  "Title";
        public const string  CloseButton =  "CloseButton";
        public const string  TitleBackground =  "TitleBackground";
        public const string  Body =  "Body";
        public const string  Background =  "Background";
        public const string  Clickblocker =  "Clickblocker";

    }
}
