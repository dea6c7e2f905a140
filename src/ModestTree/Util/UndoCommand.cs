/*
 * Defines how a command ended, and a disposable command that commits or cancels within an
 * UndoContext.
 */
using System;

namespace ModestTree.Util
{
    public enum CommandDoneType
    {
        Commit,
        Undo,
        Redo
    }

    public interface IUndoCommand : IDisposable
    {
        void Commit();
        void Cancel();

        UndoContext Context { get; }
    }
}
