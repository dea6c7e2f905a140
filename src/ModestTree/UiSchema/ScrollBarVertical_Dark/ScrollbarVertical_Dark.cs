/*
 * Id and key for ScrollbarVertical_Dark; the key prefix keeps the namespace's capital B.
 */
namespace ModestTree.UiSchema.ScrollBarVertical_Dark
{
    public static class ScrollbarVertical_Dark
    {
        public const string GlobalId = "ScrollbarVertical_Dark";
        public const string UiKey = "ScrollBarVertical_Dark@ScrollbarVertical_Dark";
    }
}
