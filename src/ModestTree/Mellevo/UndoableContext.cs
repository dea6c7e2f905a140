/*
 * Pooled edit context that reads and writes its value through an IUndoable and reports that
 * undoable's changes as its own. BeginChange opens a named undo command so edits can be grouped.
 * The spawn arguments set the name, value type, read-only flag and readability. OnDespawned resets
 * every field, so the asserts in the next OnSpawned pass.
 */
using System;
using ModestTree.Util;
using Zenject;
using UniRx;

namespace ModestTree.Mellevo
{
    public class UndoableContext : IEditContext
    {
        readonly Pool _pool;
        readonly UndoWrapper _undoWrapper;

        Type _valueType;
        IUndoable _undoable;
        string _name;
        bool _isReadOnly;
        bool _canGetValue;

        public UndoableContext(
            UndoWrapper undoWrapper, Pool pool)
        {
            _pool = pool;
            _undoWrapper = undoWrapper;

            // Sets fields to their cleared state so the null asserts in the first OnSpawned pass.
            SetDefaults();
        }

        void IDisposable.Dispose()
        {
            Despawn();
        }

        void OnSpawned(
            string name, IUndoable undoable,
            Type valueType, bool isReadOnly, bool canGetValue)
        {
            // Fails if the instance is spawned again without being despawned first.
            Assert.IsNull(_name);
            Assert.IsNull(_undoable);
            Assert.IsNull(_valueType);
            Assert.IsNotNull(undoable);

            _valueType = valueType;
            _undoable = undoable;
            _name = name;
            _isReadOnly = isReadOnly;
            _canGetValue = canGetValue;
        }

        void OnDespawned()
        {
            SetDefaults();
        }

        void SetDefaults()
        {
            _name = null;
            _undoable = null;
            _valueType = null;
            _isReadOnly = false;
            _canGetValue = false;
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        public IObservableRx<object> ValueChangeStream
        {
            get
            {
                // Changes come from the undoable itself, so undo and redo also reach subscribers.
                return _undoable.ChangedStream;
            }
        }

        public IObservableRx<bool> CanGetValueChangeStream
        {
            get
            {
                return Observable.Empty<bool>();
            }
        }

        public bool CanGetValue
        {
            get
            {
                return _canGetValue;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return _isReadOnly;
            }
        }

        public Type ValueType
        {
            get
            {
                return _valueType;
            }
        }

        public object Value
        {
            get
            {
                return _undoable.Value;
            }
            set
            {
                Assert.That(!IsReadOnly);
                _undoable.Value = value;
            }
        }

        public object DefaultValue
        {
            get
            {
                return ValueType.GetDefaultValue();
            }
        }

        public IDisposable BeginChange()
        {
            // Must not nest
            if (_undoWrapper.IsCommandStarted)
            {
                return null;
            }

            // The command is labelled with the context name; a name "Speed" gives "Changed Speed".
            return _undoWrapper.Start("Changed {0}".Fmt(_name));
        }

        public class Pool : MemoryPool<string, IUndoable, Type, bool, bool, UndoableContext>
        {
            protected override void OnDespawned(UndoableContext item)
            {
                item.OnDespawned();
            }

            protected override void Reinitialize(
                string name, IUndoable undoable, Type valueType, bool isReadOnly, bool canGetValue, UndoableContext item)
            {
                item.OnSpawned(name, undoable, valueType, isReadOnly, canGetValue);
            }
        }
    }
}
