/*
 * Enumerates two kinds of reactive factory: undoable and not undoable.
 */
using ModestTree.Util;
using ModestTree;
using UniRx;
using Zenject;

namespace ModestTree.Util
{
    public enum RxFactoryTypes
    {
        Undoable,
        NonUndoable,
    }
}
