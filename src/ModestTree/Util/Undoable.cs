/*
 * Holds one value whose first change inside an open command stores the prior value in that
 * command, so the command can later restore the old value or reapply the new one. Assigning a
 * value equal to the current one does nothing. Any other value passes through the optional
 * PreValueChanged hook, then raises Changed and pushes the value onto ChangedStream. Through the
 * reactive property interface, each new subscriber receives the current value immediately.
 */
using System;
using Zenject;
using UniRx;
using ModestTree;
using System.Diagnostics;

namespace ModestTree.Util
{
    [DebuggerDisplay("{Value}")]
    public class Undoable<TValue> : IUndoableInternal, IUndoable, IReactiveProperty<TValue>
    {
        readonly UndoManager _manager;
        TValue _value;

        readonly Subject<TValue> _changedStream = new Subject<TValue>();

        [Inject]
        public Undoable(UndoManager manager)
        {
            _value = default(TValue);
            _manager = manager;
        }

        bool IReadOnlyReactiveProperty<TValue>.HasValue
        {
            get { return true; }
        }

        IDisposable IObservableRx<TValue>.Subscribe(IObserverRx<TValue> observer)
        {
            var sub = _changedStream.Subscribe(observer);
            // The current value is sent right after subscribing, so an observer starts with a
            // value and then sees every later change.
            observer.OnNext(_value);
            return sub;
        }

        public Undoable(UndoManager manager, TValue value)
        {
            _value = value;
            _manager = manager;
        }

        public Func<TValue, TValue> PreValueChanged
        {
            get;
            set;
        }

        IObservableRx<object> IUndoable.ChangedStream
        {
            // Boxed projection of the typed stream for callers that only know the non-generic
            // interface.
            get { return _changedStream.Select(x => (object)x); }
        }

        Type IUndoable.ValueType
        {
            get { return typeof(TValue); }
        }

        public IObservableRx<TValue> ChangedStream
        {
            get { return _changedStream; }
        }

        object IUndoable.Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Null is accepted only for a non-primitive TValue; any other value must already
                // be a TValue.
                if (value == null)
                {
                    Assert.That(!typeof(TValue).IsPrimitive);
                }
                else
                {
                    Assert.That(value is TValue);
                }

                SetValue((TValue)value);
            }
        }

        public TValue Value
        {
            get
            {
                return _value;
            }
            set
            {
                SetValue(value);
            }
        }

        void SetValue(TValue value)
        {
            // The comparison uses the value before the hook runs, so a hook that returns the
            // current value still counts as a change.
            if (!NonBoxingOperatorUtil<TValue>.IsEqual(_value, value))
            {
                if (PreValueChanged != null)
                {
                    value = PreValueChanged(value);
                }

                // When recording is off, for example under a silent handle, the value changes
                // without being recorded; when it is on, a command must be open or the assertion
                // fails.
                if (_manager.IsEnabled)
                {
                    _manager.AssertHasCommand();

                    // Only the first change in a command stores OldState. Setting 1 to 2 and then
                    // to 3 inside one command keeps OldState 1, so undo returns to 1.
                    if (!_manager.CurrentCommand.Contains(this))
                    {
                        var change = new Change<TValue>();
                        change.OldState = _value;
                        _manager.CurrentCommand.Add(this, change);
                    }
                }

                _value = value;
                Changed();
                _changedStream.OnNext(value);
            }
        }

        void IUndoableInternal.OnCommit(object change)
        {
            Assert.That(change != null);
            ((Change<TValue>)change).NewState = _value;
        }

        void IUndoableInternal.OnUndo(object change)
        {
            Assert.That(change != null);
            var state = ((Change<TValue>)change).OldState;
            // The restore writes the field directly, bypassing SetValue, so nothing is recorded
            // and neither the hook nor the equality check runs, but Changed and the stream still
            // fire.
            _value = state;
            Changed();
            _changedStream.OnNext(state);
        }

        void IUndoableInternal.OnRedo(object change)
        {
            Assert.That(change != null);
            var state = ((Change<TValue>)change).NewState;
            _value = state;
            Changed();
            _changedStream.OnNext(state);
        }

        /// <summary>
        /// Starts with an empty handler so Changed can be invoked without a null check.
        /// </summary>
        public event Action Changed = () => {};
    }
}
