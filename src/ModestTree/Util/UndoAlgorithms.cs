/*
 * Holds the records the undo system builds for each command. UndoCommand maps each undoable to an
 * opaque change object and numbers the entries in the order they were registered. Commit and Redo
 * visit the entries in that order, while Undo visits them in reverse. CommandWrapper is the handle
 * for a live command: commit, cancel, or dispose without either is forwarded once to UndoManager
 * after checking that its command is still the current one. UndoCommandNull has the same surface
 * but does nothing.
 */
using System;
using System.Linq;
using ModestTree;
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Util
{
    /// <summary>
    /// For UndoableReactiveSet this holds two snapshots of the contents, and NewState stays null
    /// until commit.
    /// </summary>
    class Change<TState>
    {
        public TState OldState;
        public TState NewState;
    }

    /// <summary>
    /// Each entry stores the undo action as OldState and the do action as NewState.
    /// </summary>
    class ChangesList : List<Change<Action>>
    {
        public void Add(Action doChange, Action undoChange)
        {
            Add(new Change<Action>()
            {
                OldState = undoChange,
                NewState = doChange
            });
        }
    }

    /// <summary>
    /// Holds only a context; Commit, Cancel and Dispose all do nothing.
    /// </summary>
    public class UndoCommandNull : IUndoCommand, IDisposable
    {
        readonly UndoContext _context;

        public UndoCommandNull(UndoContext context)
        {
            _context = context;
        }

        public UndoContext Context
        {
            get
            {
                return _context;
            }
        }

        public void Dispose()
        {
        }

        public void Commit()
        {
        }

        public void Cancel()
        {
        }
    }

    class CommandWrapper : IUndoCommand, IDisposable
    {
        readonly UndoManager _manager;
        readonly UndoCommand _command;

        /// <summary>
        /// Together these flags allow exactly one of Commit or Cancel per wrapper; a second call to
        /// either fails the asserts.
        /// </summary>
        bool _hasCommitted;
        bool _hasCancelled;

        public CommandWrapper(UndoManager manager, UndoCommand command)
        {
            _manager = manager;
            _command = command;
        }

        public UndoContext Context
        {
            get
            {
                return _command.Context;
            }
        }

        public void Commit()
        {
            Assert.That(!_hasCommitted);
            Assert.That(!_hasCancelled);

            _hasCommitted = true;

            _manager.AssertHasCommand();
            // If an inner command was begun and is still open, the manager's current command
            // differs from this one and the assert fails.
            Assert.That(_manager.CurrentCommand == _command, "There was another command within disposed command");
            _manager.Commit();
        }

        /// <summary>
        /// After an explicit Commit or Cancel, Dispose does nothing; otherwise it commits, so
        /// leaving a using block commits by default.
        /// </summary>
        public void Dispose()
        {
            if (!_hasCommitted && !_hasCancelled)
            {
                Commit();
            }
        }

        public void Cancel()
        {
            Assert.That(!_hasCancelled);
            Assert.That(!_hasCommitted);

            _hasCancelled = true;

            _manager.AssertHasCommand();
            Assert.That(_manager.CurrentCommand == _command, "There was another command within disposed command");
            _manager.Cancel();
        }
    }

    class UndoCommand
    {
        /// <summary>
        /// Gives each registration a sequence number, so the order of the calls does not depend on
        /// the order the dictionary happens to keep.
        /// </summary>
        int _createCount;

        readonly UndoContext _context;
        readonly Dictionary<IUndoableInternal, ChangeInfo> _changes = new Dictionary<IUndoableInternal, ChangeInfo>();

        public UndoCommand(UndoContext context)
        {
            _context = context;
        }

        public bool HasChanges
        {
            get
            {
                return _changes.Any();
            }
        }

        public UndoContext Context
        {
            get
            {
                return _context;
            }
        }

        public void Add(IUndoableInternal undoable, object change)
        {
            var info = new ChangeInfo()
            {
                Undoable = undoable,
                ChangeList = change,
                CreateOrder = _createCount,
            };

            _createCount++;

            // Dictionary.Add throws on a duplicate key, so an undoable may register only once per
            // command; UndoableReactiveSet checks Contains first to avoid this.
            _changes.Add(undoable, info);
        }

        public object GetChanges(IUndoableInternal undoable)
        {
            // Throws when the undoable is not registered; TryGetChanges returns null in that case
            // instead.
            return _changes[undoable].ChangeList;
        }

        public bool Contains(IUndoableInternal key)
        {
            return _changes.ContainsKey(key);
        }

        public object TryGetChanges(IUndoableInternal undoable)
        {
            ChangeInfo info;

            if (_changes.TryGetValue(undoable, out info))
            {
                return info.ChangeList;
            }

            return null;
        }

        public void Undo()
        {
            // Example: A registers first with order 0 and B second with order 1; Undo calls B then
            // A, while Redo and Commit call A then B.
            foreach (var info in _changes.Values.OrderByDescending(x => x.CreateOrder))
            {
                info.Undoable.OnUndo(info.ChangeList);
            }
        }

        public void Redo()
        {
            foreach (var info in _changes.Values.OrderBy(x => x.CreateOrder))
            {
                info.Undoable.OnRedo(info.ChangeList);
            }
        }

        public void Commit()
        {
            foreach (var info in _changes.Values.OrderBy(x => x.CreateOrder))
            {
                info.Undoable.OnCommit(info.ChangeList);
            }
        }

        class ChangeInfo
        {
            public IUndoableInternal Undoable;
            public object ChangeList;
            public int CreateOrder;
        }
    }
}
