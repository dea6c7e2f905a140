/*
 * Id, key, and the Viewport and Content names for the dark scroll panel, which has no background
 * entry.
 */
namespace ModestTree.UiSchema.ScrollPanel_Dark
{
    public static class ScrollPanel_Dark
    {
        public const string GlobalId = "ScrollPanel_Dark";
        public const string UiKey = "ScrollPanel_Dark@ScrollPanel_Dark";
        public const string Viewport = "Viewport";
        public const string Content = "Content";
    }
}
