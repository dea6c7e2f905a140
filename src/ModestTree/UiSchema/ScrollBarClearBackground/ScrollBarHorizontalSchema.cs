/*
 * Two classes share this file and the ScrollBarClearBackground key prefix. Each declares only an
 * id and a key, and the keys differ only in the part after @.
 */
namespace ModestTree.UiSchema.ScrollBarClearBackground
{
    public static class ScrollBarHorizontal
    {
        public const string GlobalId = "ScrollBarHorizontal";
        public const string UiKey = "ScrollBarClearBackground@ScrollBarHorizontal";
    }

    public static class ScrollBarVertical
    {
        public const string GlobalId = "ScrollBarVertical";
        public const string UiKey = "ScrollBarClearBackground@ScrollBarVertical";
    }
}
