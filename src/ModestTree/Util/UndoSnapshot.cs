using System;

namespace ModestTree.Util
{
    /// <summary>
    /// For undoables that keep whole contents per command: before the first change a command makes
    /// to one, what it held is kept as the command's undo target (the contents the previous command
    /// left, when that command touched it too).
    /// </summary>
    static class UndoSnapshot
    {
        public static void Mark<TState>(UndoManager manager, IUndoableInternal owner, Func<TState> capture)
            where TState : class
        {
            if (!manager.IsEnabled)
            {
                return;
            }

            manager.AssertHasCommand();

            if (manager.CurrentCommand.Contains(owner))
            {
                return;
            }

            var previous = manager.PreviousCommand?.TryGetChanges(owner) as Change<TState>;
            manager.CurrentCommand.Add(owner, new Change<TState> { OldState = previous?.NewState ?? capture() });
        }
    }
}
