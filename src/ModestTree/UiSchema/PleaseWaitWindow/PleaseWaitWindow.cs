/*
 * Names the please-wait window, its body and body text, background and Clickblocker. It lacks the
 * title entries of the popup windows.
 */
namespace ModestTree.UiSchema.PleaseWaitWindow
{
    public static class PleaseWaitWindow
    {
        public const string  GlobalId =  "PleaseWaitWindow";
        public const string  UiKey =  "PleaseWaitWindow@PleaseWaitWindow";
        public const string  Window =  "Window";
        public const string  Body =  "Body";
        public const string  BodyText =  "BodyText";
        public const string  Background =  "Background";
        public const string  Clickblocker =  "Clickblocker";

    }
}
