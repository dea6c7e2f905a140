/*
 * Untyped view of an undoable value and its change stream, plus internal commit, undo and redo
 * callbacks.
 */
using System;
using UniRx;

namespace ModestTree.Util
{
    public interface IUndoable
    {
        IObservableRx<object> ChangedStream { get; }

        Type ValueType { get; }

        object Value { get; set; }
    }

    internal interface IUndoableInternal
    {
        void OnCommit(object change);
        void OnUndo(object change);
        void OnRedo(object change);
    }
}
