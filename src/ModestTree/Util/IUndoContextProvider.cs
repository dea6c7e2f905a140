/*
 * Declares a source of UndoContext objects created from a description.
 */
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Util
{
    public interface IUndoContextProvider
    {
        UndoContext CreateContext(string description);
    }
}
