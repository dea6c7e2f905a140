/*
 * Names for the transparent popup window. The child list equals PopupWindow's and
 * ScaledPopupWindow's; for example, Title holds the text Title in all three.
 */
namespace ModestTree.UiSchema.PopupBase
{
    public static class TransparentPopupWindow
    {
        public const string  GlobalId =  "TransparentPopupWindow";
        public const string  UiKey =  "PopupBase@TransparentPopupWindow";
        public const string  Window =  "Window";
        public const string  Title =  "Title";
        public const string  TitleBackground =  "TitleBackground";
        public const string  Body =  "Body";
        public const string  Background =  "Background";
        public const string  Clickblocker =  "Clickblocker";

    }
}
