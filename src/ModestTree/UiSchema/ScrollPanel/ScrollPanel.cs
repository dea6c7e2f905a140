/*
 * Constants for ScrollPanel: id, key and three entry names, with background in lower case unlike
 * Viewport and Content.
 */
namespace ModestTree.UiSchema.ScrollPanel
{
    public static class ScrollPanel
    {
        public const string GlobalId = "ScrollPanel";
        public const string UiKey = "ScrollPanel@ScrollPanel";
        public const string Viewport = "Viewport";
        public const string Content = "Content";
        public const string background = "background";
    }
}
