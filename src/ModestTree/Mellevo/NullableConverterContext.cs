/*
 * Presents a context of type Nullable<X> as a context of type X, reading null as default(X). For
 * example, an int? that holds null reads as 0. The context is pooled and spawned around the
 * sub-context. Writes pass straight through, and change notifications are mapped to the unwrapped
 * value. DefaultValue can be set explicitly and otherwise falls back to default(X).
 */
using System;
using UniRx;
using ModestTree;
using Zenject;

namespace ModestTree.Mellevo
{
    public class NullableConverterContext : IEditContext, IDisposable
    {
        readonly Pool _pool;

        IEditContext _subContext;
        Type _valueType;
        object _defaultValue;

        public NullableConverterContext(Pool pool)
        {
            _pool = pool;

            SetDefaults();
        }

        void SetDefaults()
        {
            _subContext = null;
            _valueType = null;
        }

        void IDisposable.Dispose()
        {
            Despawn();
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        public class Pool : MemoryPool<IEditContext, NullableConverterContext>
        {
            protected override void OnDespawned(NullableConverterContext item)
            {
                item.OnDespawned();
            }

            protected override void Reinitialize(IEditContext subContext, NullableConverterContext item)
            {
                item.OnSpawned(subContext);
            }
        }

        void OnSpawned(IEditContext subContext)
        {
            Assert.That(subContext.ValueType.IsGenericType);
            // The sub-context must be declared as Nullable<X>, and X, the single type argument,
            // becomes this context's ValueType.
            Assert.That(subContext.ValueType.GetGenericTypeDefinition() == typeof(Nullable<>));

            var valueTypes = subContext.ValueType.GetGenericArguments();
            Assert.IsEqual(valueTypes.Length, 1);

            _valueType = valueTypes[0];
            Assert.That(_valueType.IsValueType);

            _subContext = subContext;
        }

        void OnDespawned()
        {
            SetDefaults();
        }

        public IObservableRx<bool> CanGetValueChangeStream
        {
            get
            {
                return _subContext.CanGetValueChangeStream;
            }
        }

        public IObservableRx<object> ValueChangeStream
        {
            get
            {
                // Each notification is replaced by a fresh read of Value, not by the item the
                // sub-context emitted. A new mapped stream is built each time this property is
                // accessed.
                return _subContext.ValueChangeStream.Select(x => Value);
            }
        }

        public bool CanGetValue
        {
            get
            {
                return _subContext.CanGetValue;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return _subContext.IsReadOnly;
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
                var value = _subContext.Value;

                if (value == null)
                {
                    // Null maps to the default of the unwrapped type, so readers never see null
                    // from this context.
                    return _valueType.GetDefaultValue();
                }

                return value;
            }
            set
            {
                // The value is written unchanged, so assigning null stores null in the
                // sub-context.
                _subContext.Value = value;
            }
        }

        public object DefaultValue
        {
            get
            {
                if (_defaultValue == null)
                {
                    // A stored default of null means no default was set, so default(X) is
                    // returned, for example 0 for int.
                    return ValueType.GetDefaultValue();
                }

                return _defaultValue;
            }
            set
            {
                _defaultValue = value;
            }
        }

        public IDisposable BeginChange()
        {
            return _subContext.BeginChange();
        }
    }
}
