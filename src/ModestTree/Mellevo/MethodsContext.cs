/*
 * Edit context backed by a getter, an optional setter and an optional BeginChange delegate,
 * spawned from a static pool that sets and clears the three delegates. It can always be read, so
 * the getter must be set, and it is read-only when no setter is given. Every write through either
 * Value property calls the setter and then publishes the getter's result. TriggerChangeEvent lets
 * outside code publish when the backing value changed without going through this context.
 */
using System;
using UniRx;
using ModestTree;
using Zenject;

namespace ModestTree.Mellevo
{
    public class MethodsContext<T> : IEditContext, IDisposable
    {
        /// <summary>
        /// A static pool is used, so instances are shared for each T and not owned by any
        /// container.
        /// </summary>
        public static readonly StaticMemoryPool<Func<T>, Action<T>, Func<IDisposable>, MethodsContext<T>> Pool =
            new StaticMemoryPool<Func<T>, Action<T>, Func<IDisposable>, MethodsContext<T>>(OnSpawned, OnDespawned);

        readonly Subject<object> _valueChangeStream = new Subject<object>();

        Func<T> _getter;
        Action<T> _setter;
        Func<IDisposable> _beginChange;

        static void OnSpawned(
            Func<T> getter, Action<T> setter, Func<IDisposable> beginChange, MethodsContext<T> that)
        {
            that._getter = getter;
            that._setter = setter;
            that._beginChange = beginChange;
        }

        static void OnDespawned(MethodsContext<T> that)
        {
            that._getter = null;
            that._setter = null;
            that._beginChange = null;
        }

        public IObservableRx<object> ValueChangeStream
        {
            get
            {
                return _valueChangeStream;
            }
        }

        void IDisposable.Dispose()
        {
            Despawn();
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
                return _setter == null;
            }
        }

        public Type ValueType
        {
            get
            {
                return typeof(T);
            }
        }

        public void Despawn()
        {
            Pool.Despawn(this);
        }

        object IEditContext.Value
        {
            get
            {
                return _getter();
            }
            set
            {
                Assert.That(!IsReadOnly);
                // The boxed value is cast to T, so a value of the wrong type throws
                // InvalidCastException before the setter runs.
                _setter((T)value);
                // The value is re-read through the getter, so if the setter adjusts the value, for
                // example by clamping it, the adjusted value is published.
                _valueChangeStream.OnNext(_getter());
            }
        }

        public T Value
        {
            get
            {
                return _getter();
            }
            set
            {
                Assert.That(!IsReadOnly);
                _setter(value);
                _valueChangeStream.OnNext(_getter());
            }
        }

        public object DefaultValue
        {
            get
            {
                return ValueType.GetDefaultValue();
            }
        }

        /// <summary>
        /// This publishes the getter's current value even when nothing has changed.
        /// </summary>
        public void TriggerChangeEvent()
        {
            _valueChangeStream.OnNext(_getter());
        }

        public IDisposable BeginChange()
        {
            if (_beginChange == null)
            {
                // An empty disposable is returned instead of null, so callers can always dispose
                // the result.
                return Disposable.Empty;
            }

            return _beginChange();
        }
    }
}
