/*
 * Casts a tree-list row view's Registry to UiObjectRegistry; a Registry of any other type makes
 * the cast throw.
 */
using ModestTree.Dalrelor;

namespace ModestTree.Util
{
    public static class MgTreeListRowViewObjectRegistryExtension
    {
        public static UiObjectRegistry ObjectRegistry(this IMgTreeListRowView view)
        {
            return (UiObjectRegistry)view.Registry;
        }
    }
}
