/*
 * Records edits to undoable values as a linear history of commands and replays that history
 * backward and forward. A caller opens a command with Start or TryStart. While it is open, each
 * changed value stores its old state in it, and Commit adds it to the history after discarding any
 * redo tail. Undo and Redo move a position index through that list and call the command's own Undo
 * or Redo. Subjects notify subscribers before and after each undo or redo, on commit, on clear,
 * and whenever the position changes, while StartSilent suspends recording until its handle is
 * committed or disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ModestTree;
using UniRx;
using Zenject;

namespace ModestTree.Util
{
    public class UndoManager
    {
        readonly Subject<UndoContext> _preUndoTriggeredStream = new Subject<UndoContext>();
        readonly Subject<UndoContext> _preRedoTriggeredStream = new Subject<UndoContext>();
        readonly Subject<UndoContext> _undoTriggeredStream = new Subject<UndoContext>();
        readonly Subject<UndoContext> _redoTriggeredStream = new Subject<UndoContext>();
        readonly Subject<UndoContext> _commandCommittedStream = new Subject<UndoContext>();
        readonly Subject<Unit> _historyClearedStream = new Subject<Unit>();
        readonly Subject<int> _undoPositionChangeStream = new Subject<int>();

        /// <summary>
        /// Zero means no limit, because TruncateHistory only trims when this is positive; it stays
        /// zero until MaxHistorySize is set.
        /// </summary>
        int _maxHistorySize;
        List<UndoCommand> _history = new List<UndoCommand>();
        /// <summary>
        /// Index of the most recently applied command in _history, with -1 meaning nothing can be
        /// undone; entries after it form the redo tail. With three entries and position 1, entries
        /// 0 and 1 can be undone and entry 2 can be redone.
        /// </summary>
        int _currentPosition = -1;
        /// <summary>
        /// Non-null only between Start and Commit, Cancel or ClearHistory; Undoable instances add
        /// their changes to it.
        /// </summary>
        UndoCommand _currentCommand;
        /// <summary>
        /// Set by StartSilent while recording is suspended and cleared again by
        /// TemporaryDisabler.Commit.
        /// </summary>
        TemporaryDisabler _currentDisabler;

        /// <summary>
        /// Optional injection, so the field keeps its true initializer when nothing is bound under
        /// this id.
        /// </summary>
        [Inject(Optional = true, Id = "Enabled")]
        bool _isEnabled = true;

        [Inject]
        public UndoManager()
        {
        }

        public IObservableRx<UndoContext> PreUndoTriggeredStream
        {
            get { return _preUndoTriggeredStream; }
        }

        public IObservableRx<UndoContext> PreRedoTriggeredStream
        {
            get { return _preRedoTriggeredStream; }
        }

        public IObservableRx<UndoContext> UndoTriggeredStream
        {
            get { return _undoTriggeredStream; }
        }

        public IObservableRx<UndoContext> RedoTriggeredStream
        {
            get { return _redoTriggeredStream; }
        }

        public IObservableRx<UndoContext> CommandCommittedStream
        {
            get { return _commandCommittedStream; }
        }

        public IObservableRx<Unit> HistoryClearedStream
        {
            get { return _historyClearedStream; }
        }

        public IObservableRx<int> UndoPositionChangeStream
        {
            get { return _undoPositionChangeStream; }
        }

        public int UndoPosition
        {
            get { return _currentPosition; }
        }

        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                _isEnabled = value;
            }
        }

        public int MaxHistorySize
        {
            get
            {
                return _maxHistorySize;
            }
            set
            {
                // The new limit takes effect at once: the oldest entries are dropped if the
                // history is already longer.
                Assert.That(!IsCommandStarted);
                Assert.That(value >= 0);
                _maxHistorySize = value;
                TruncateHistory();
            }
        }

        public bool IsCommandStarted
        {
            get { return _currentCommand != null; }
        }

        internal UndoCommand PreviousCommand
        {
            // Returns the command that the next Undo would reverse, or null at position -1.
            get
            {
                if (_currentPosition < 0)
                    return null;

                return _history[_currentPosition];
            }
        }

        internal UndoCommand CurrentCommand
        {
            get { return _currentCommand; }
        }

        public int NumChanges
        {
            get { return _history.Count; }
        }

        public bool CanUndo
        {
            get { return _currentPosition >= 0; }
        }

        public bool CanRedo
        {
            // With Count 3 and position 1 this is 1 < 2, so true; right after a Commit the
            // position is Count - 1, so it is false.
            get { return _currentPosition < _history.Count - 1; }
        }

        public IEnumerable<UndoContext> UndoCommands
        {
            get
            {
                // Walks from the newest applied command to the oldest, which is the order
                // successive Undo calls would reverse them in.
                for (int i = _currentPosition; i >= 0; i--)
                {
                    yield return _history[i].Context;
                }
            }
        }

        public IEnumerable<UndoContext> RedoCommands
        {
            get
            {
                for (int i = _currentPosition + 1; i < _history.Count; i++)
                {
                    yield return _history[i].Context;
                }
            }
        }

        public void Undo()
        {
            // Throws while a command or a silent handle is open; this check comes before the
            // enabled check.
            AssertNoCommand();

            if (!_isEnabled)
            {
                // Do nothing.
                return;
            }

            if (CanUndo)
            {
                // Post-decrement reads the entry at the current position and then steps back, so
                // that entry becomes the first redo candidate. From position 2 this undoes entry 2
                // and leaves position 1.
                var cmd = _history[_currentPosition--];
                // The pre event fires before any state is restored, and the done event fires after
                // it; the position event follows both.
                RaisePreCommandEvent(cmd, CommandDoneType.Undo);
                cmd.Undo();
                RaiseCommandDoneEvent(cmd, CommandDoneType.Undo);

                _undoPositionChangeStream.OnNext(_currentPosition);
            }
        }

        public void Redo()
        {
            AssertNoCommand();

            if (!_isEnabled)
            {
                // Do nothing.
                return;
            }

            if (CanRedo)
            {
                // Pre-increment moves onto the first redo entry before reapplying it. From
                // position 1 with three entries, this redoes entry 2 and leaves position 2.
                var cmd = _history[++_currentPosition];
                RaisePreCommandEvent(cmd, CommandDoneType.Redo);
                cmd.Redo();
                RaiseCommandDoneEvent(cmd, CommandDoneType.Redo);

                _undoPositionChangeStream.OnNext(_currentPosition);
            }
        }

        public IUndoCommand TryStart(UndoContext context)
        {
            // A caller that starts while a command is open gets a null command instead of an
            // exception, so its value changes fall into the open command.
            if (IsCommandStarted)
            {
                // There is already a top level command that is handling history
                // So just do nothing
                return new UndoCommandNull(context);
            }

            return Start(context);
        }

        // This is useful when you want changes to be applied to undoables using
        // the regular Undoable.Value and Undoable.Set methods but don't want
        // those changes to be recorded in the undo history
        public IUndoCommand StartSilent()
        {
            var context = new UndoContext("");

            // This also applies under an outer silent handle, whose disabled flag stays untouched
            // and remains the only one that restores recording.
            if (!_isEnabled)
            {
                // Do nothing - already disabled
                return new UndoCommandNull(context);
            }

            AssertNoCommand();
            // The disabler's constructor switches recording off, and it stays off until its Commit
            // or Dispose runs.
            _currentDisabler = new TemporaryDisabler(this, context);
            return _currentDisabler;
        }

        public IUndoCommand Start(UndoContext context)
        {
            // While disabled, a null command is returned and values change without being recorded,
            // because Undoable checks IsEnabled.
            if (!_isEnabled)
            {
                return new UndoCommandNull(context);
            }

            AssertNoCommand();
            _currentCommand = new UndoCommand(context);
            return new CommandWrapper(this, _currentCommand);
        }

        internal void Commit()
        {
            // When disabled, this returns without clearing an open command.
            if (!_isEnabled)
            {
                return;
            }

            AssertHasCommand();

            // A command that recorded nothing is dropped, so empty entries never reach the history
            // and no events fire.
            if (_currentCommand.HasChanges)
            {
                _currentCommand.Commit();

                // Trim tail of undo history when a transaction commits.
                _history.RemoveRange(_currentPosition + 1, _history.Count - _currentPosition - 1);
                _history.Add(_currentCommand);
                _currentPosition++;

                // Truncation can shift the position and publish its own position event, so one
                // commit may publish the position twice.
                TruncateHistory();

                var committedCommand = _currentCommand;
                // Cleared before the events so subscribers see no open command and can start a new
                // one without hitting AssertNoCommand.
                _currentCommand = null;

                RaiseCommandDoneEvent(committedCommand, CommandDoneType.Commit);
                _undoPositionChangeStream.OnNext(_currentPosition);
            }
            else
            {
                _currentCommand = null;
            }
        }

        /// <summary>
        /// Reverts the changes recorded so far through the command's own Undo and discards it; the
        /// history is unchanged and no events fire.
        /// </summary>
        internal void Cancel()
        {
            AssertHasCommand();
            Assert.That(_isEnabled);
            _currentCommand.Undo();
            _currentCommand = null;
        }

        public void ClearHistory()
        {
            // The open command is dropped without reverting its changes, and a silent handle, if
            // any, stays in effect.
            _currentCommand = null;

            _currentPosition = -1;
            _history.Clear();
            _historyClearedStream.OnNext(Unit.Default);
            _undoPositionChangeStream.OnNext(_currentPosition);
        }

        internal void AssertNoCommand()
        {
            // An open silent handle is checked before an open command.
            if (_currentDisabler != null)
            {
                throw Assert.CreateException(
                    "Expected UndoManager.StartForInitialization to have completed but it was not");
            }

            if (_currentCommand != null)
            {
                throw Assert.CreateException(
                    "Previous undo command '{0}' is not completed. Use UndoManager.Commit() to complete current command.",
                    _currentCommand.Context.Description);
            }
        }

        internal void AssertHasCommand()
        {
            Assert.That(HasCommand(), "Command is not started. Use method UndoManager.Start().");
        }

        internal bool HasCommand()
        {
            return _currentCommand != null;
        }

        void TruncateHistory()
        {
            // Removes the oldest entries. With limit 3, Count 5 and position 4, two entries go and
            // the position becomes 2; from position 0, Math.Max turns -2 into -1.
            if (_maxHistorySize > 0 && _history.Count > _maxHistorySize)
            {
                var truncatedLength = _history.Count - _maxHistorySize;
                _history.RemoveRange(0, truncatedLength);
                _currentPosition = Math.Max(_currentPosition - truncatedLength, -1);

                _undoPositionChangeStream.OnNext(_currentPosition);
            }
        }

        void RaisePreCommandEvent(UndoCommand command, CommandDoneType type)
        {
            Assert.That(_isEnabled);

            // Only Undo and Redo have pre streams; a commit raises nothing here.
            if (type == CommandDoneType.Undo)
            {
                _preUndoTriggeredStream.OnNext(command.Context);
            }
            else if (type == CommandDoneType.Redo)
            {
                _preRedoTriggeredStream.OnNext(command.Context);
            }
        }

        void RaiseCommandDoneEvent(UndoCommand command, CommandDoneType type)
        {
            Assert.That(_isEnabled);

            // The typed stream fires first, then the CommandDone event for any of the three types.
            if (type == CommandDoneType.Undo)
            {
                _undoTriggeredStream.OnNext(command.Context);
            }
            else if (type == CommandDoneType.Redo)
            {
                _redoTriggeredStream.OnNext(command.Context);
            }
            else if (type == CommandDoneType.Commit)
            {
                _commandCommittedStream.OnNext(command.Context);
            }

            if (CommandDone != null)
            {
                CommandDone(type);
            }
        }

        public event Action<CommandDoneType> CommandDone;

        /// <summary>
        /// Handle returned by StartSilent: recording is off from construction until Commit or
        /// Dispose.
        /// </summary>
        class TemporaryDisabler : IUndoCommand, IDisposable
        {
            private readonly UndoManager _undoManager;
            private readonly UndoContext _context;

            public TemporaryDisabler(UndoManager undoManager, UndoContext context)
            {
                _undoManager = undoManager;
                _context = context;

                Assert.That(undoManager._isEnabled);
                undoManager._isEnabled = false;
            }

            public void Dispose()
            {
                Commit();
            }

            public void Commit()
            {
                // After the first Commit the manager no longer points at this handle, so a second
                // Commit or Dispose fails this assertion.
                Assert.That(_undoManager._currentDisabler == this);
                Assert.That(!_undoManager._isEnabled);
                _undoManager._currentDisabler = null;
                _undoManager._isEnabled = true;
            }

            public void Cancel()
            {
                throw Assert.CreateException("Cannot cancel undo commands that were started with StartSilent");
            }

            public UndoContext Context
            {
                get
                {
                    return _context;
                }
            }
        }
    }
}
