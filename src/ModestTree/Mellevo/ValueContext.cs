/*
 * Pooled, untyped edit context that stores a value in memory along with a declared value type.
 * Spawning checks that the value fits the type. Every write stores the value and publishes it on
 * the change stream. Despawning clears the fields, so the asserts on the next spawn hold.
 */
using System;
using Zenject;
using ModestTree;
using ModestTree.Util;
using UniRx;

namespace ModestTree.Mellevo
{
    public class ValueContext : IEditContext
    {
        /// <summary>
        /// Created once per instance and kept across pool reuse, so subscribers stay attached after
        /// despawn.
        /// </summary>
        readonly Subject<object> _valueChangeStream = new Subject<object>();

        readonly Pool _pool;
        Type _valueType;
        bool _isReadOnly;
        object _value;

        public ValueContext(Pool pool)
        {
            _pool = pool;
        }

        void IDisposable.Dispose()
        {
            Despawn();
        }

        void OnSpawned(Type valueType, object value, bool isReadOnly)
        {
            // These asserts rely on OnDespawned having cleared the fields; a fresh instance starts
            // with the same default values.
            Assert.IsNull(_valueType);
            Assert.IsNull(_value);
            Assert.That(!_isReadOnly);

            // Null is accepted only for reference types: with valueType typeof(string) it passes,
            // but with typeof(int) it fails. typeof(int?) also fails, since Nullable is a value
            // type.
            if (value == null)
            {
                Assert.That(!valueType.IsValueType);
            }
            else
            {
                // A non-null value must be assignable to the declared type: "x" passes for
                // typeof(object) and fails for typeof(int).
                Assert.That(valueType.IsAssignableFrom(value.GetType()), "Expected type '{0}' to derive from '{1}'", value.GetType(), valueType);
            }

            _valueType = valueType;
            _value = value;
            _isReadOnly = isReadOnly;
        }

        void OnDespawned()
        {
            _valueType = null;
            _value = null;
            _isReadOnly = false;
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        public IObservableRx<object> ValueChangeStream
        {
            get
            {
                return _valueChangeStream;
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
                return true;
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
                return _value;
            }
            set
            {
                _value = value;
                // Every assignment is published, including one that stores the same value again.
                _valueChangeStream.OnNext(_value);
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
            // Values held in memory have no undo grouping, so the returned disposable does
            // nothing.
            return Disposable.Empty;
        }

        public class Pool : MemoryPool<Type, object, bool, ValueContext>
        {
            protected override void OnDespawned(ValueContext item)
            {
                item.OnDespawned();
            }

            protected override void Reinitialize(Type valueType, object value, bool isReadOnly, ValueContext item)
            {
                item.OnSpawned(valueType, value, isReadOnly);
            }
        }
    }
}
