/*
 * Names the context window, its body with a body background, and Clickblocker. It has no Title or
 * plain Background entry.
 */
namespace ModestTree.UiSchema.Popups
{
    public static class ContextWindow
    {
        public const string  GlobalId =  "ContextWindow";
        public const string  UiKey =  "Popups@ContextWindow";
        public const string  Window =  "Window";
        public const string  Body =  "Body";
        public const string  BodyBackground =  "BodyBackground";
        public const string  Clickblocker =  "Clickblocker";

    }
}
