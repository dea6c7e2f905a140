/*
 * Tree_Dark id and key only, with no entry names.
 */
namespace ModestTree.UiSchema.Tree_Dark
{
    public static class Tree_Dark
    {
        public const string GlobalId = "Tree_Dark";
        public const string UiKey = "Tree_Dark@Tree_Dark";
    }
}
