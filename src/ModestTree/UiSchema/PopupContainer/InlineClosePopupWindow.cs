/*
 * Names a popup window that has CloseButton in place of the Title and TitleBackground entries the
 * other popups have.
 */
namespace ModestTree.UiSchema.PopupContainer
{
    public static class InlineClosePopupWindow
    {
        public const string  GlobalId =  "InlineClosePopupWindow";
        public const string  UiKey =  "PopupContainer@InlineClosePopupWindow";
        public const string  Window =  "Window";
        /// <summary>
        /// Holds the same text as the sibling CloseButton class's GlobalId and hides that class
        /// inside this one.
        /// </summary>
        public const string  CloseButton =  "CloseButton";
        public const string  Body =  "Body";
        public const string  Background =  "Background";
        public const string  Clickblocker =  "Clickblocker";

    }
}
