/*
 * Pooled edit context over an UndoableList of a given element type. It exposes the list object
 * itself as the value. Spawning checks that the list has exactly that generic type and then reads
 * its "Stream" property by reflection to forward change notifications. Assigning a new value
 * replaces the list's contents in place instead of swapping the reference. BeginChange opens a
 * named undo command, as UndoableContext does.
 */
using System;
using System.Collections;
using ModestTree.Util;
using Zenject;
using UniRx;

namespace ModestTree.Mellevo
{
    public class UndoableListContext : IEditContext
    {
        readonly Pool _pool;
        readonly UndoWrapper _undoWrapper;

        IList _undoableList;
        Type _valueType;
        string _name;
        bool _isReadOnly;
        bool _canGetValue;
        /// <summary>
        /// Built in OnSpawned from the list's Stream, with each Unit turned into an object; null
        /// while pooled.
        /// </summary>
        IObservableRx<object> _stream;

        public UndoableListContext(
            Pool pool, UndoWrapper undoWrapper)
        {
            _pool = pool;
            _undoWrapper = undoWrapper;

            // Sets fields to their cleared state so the null asserts in the first OnSpawned pass.
            SetDefaults();
        }

        public IObservableRx<bool> CanGetValueChangeStream
        {
            get
            {
                return Observable.Empty<bool>();
            }
        }

        public IObservableRx<object> ValueChangeStream
        {
            get
            {
                return _stream;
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

        // The list's own type, whose argument the list editor takes as its element type.
        public Type ValueType
        {
            get
            {
                return _undoableList.GetType();
            }
        }

        public object Value
        {
            get
            {
                return _undoableList;
            }
            set
            {
                Assert.That(!IsReadOnly);
                // Assigning the same list must not clear it, since it is also the source to copy
                // from.
                if (ReferenceEquals(value, _undoableList))
                {
                    return;
                }
                // Clearing and then adding each item keeps the same list object, so holders of the
                // reference and its stream see the edits.
                _undoableList.Clear();

                var list = (IEnumerable)value;
                foreach (var item in list)
                {
                    _undoableList.Add(item);
                }
            }
        }

        public object DefaultValue
        {
            get
            {
                // A list context has no default value to offer.
                return null;
            }
        }

        void SetDefaults()
        {
            _name = null;
            _valueType = null;
            _undoableList = null;
            _isReadOnly = false;
            _canGetValue = false;
            _stream = null;
        }

        public void OnSpawned(
            string name, IList undoableList, Type valueType, bool isReadOnly, bool canGetValue)
        {
            Assert.IsNull(_name);
            Assert.IsNull(_valueType);
            Assert.IsNull(_undoableList);
            Assert.IsNull(_stream);

            _name = name;
            _valueType = valueType;
            _undoableList = undoableList;
            _isReadOnly = isReadOnly;
            _canGetValue = canGetValue;

            // For valueType int the list must be exactly UndoableList<int>; a subclass fails the
            // equality check.
            var expectedListType = typeof(UndoableList<>).MakeGenericType(valueType);
            Assert.That(_undoableList.GetType() == expectedListType,
                "Failed to spawn undoable list context because the value provided is not an undoable list of the correct type. Expected {0}, found {1}"
                .Fmt(expectedListType, _undoableList.GetType()));

            // The stream is read by reflection because the element type is known only at run time.
            var streamProperty = expectedListType.GetProperty("Stream");
            var stream = (IObservableRx<Unit>)streamProperty.GetValue(_undoableList, null);

            _stream = stream.Select(x => (object)x);
        }

        void OnDespawned()
        {
            SetDefaults();
        }

        public IDisposable BeginChange()
        {
            // Must not nest
            if (_undoWrapper.IsCommandStarted)
            {
                return null;
            }

            return _undoWrapper.Start("Changed {0}".Fmt(_name));
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        void IDisposable.Dispose()
        {
            Despawn();
        }

        public class Pool : MemoryPool<string, IList, Type, bool, bool, UndoableListContext>
        {
            protected override void OnDespawned(UndoableListContext item)
            {
                item.OnDespawned();
            }

            protected override void Reinitialize(
                string name, IList undoableList, Type valueType, bool isReadOnly, bool canGetValue, UndoableListContext item)
            {
                item.OnSpawned(name, undoableList, valueType, isReadOnly, canGetValue);
            }
        }
    }
}
