/*
 * Exposes one reflected property of an owner object as a pooled edit context. Reads and writes go
 * through PropertyInfo with optional index parameters. After each successful write it publishes
 * the value read back from the property. The context is read-only when forced by the spawner or
 * when the property has no setter.
 */
using System;
using System.Reflection;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo
{
    public class PropertyContext : IEditContext, IDisposable
    {
        /// <summary>
        /// Created once per instance and kept across pool reuse, so subscribers from an earlier
        /// spawn stay attached.
        /// </summary>
        readonly Subject<object> _valueChangeStream = new Subject<object>();

        readonly Pool _pool;
        object _owner;
        PropertyInfo _info;
        /// <summary>
        /// Passed to GetValue and SetValue for indexed properties.
        /// </summary>
        object[] _indexParameters;
        bool _forceReadOnly;

        public PropertyContext(Pool pool)
        {
            _pool = pool;
        }

        void IDisposable.Dispose()
        {
            Despawn();
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        public void OnSpawned(object owner, PropertyInfo info, object[] indexParameters, bool forceReadOnly)
        {
            _owner = owner;
            _info = info;
            _indexParameters = indexParameters;
            _forceReadOnly = forceReadOnly;
        }

        public void OnDespawned()
        {
            // Note that we don't remove listeners here in case one of them are still held
            _owner = null;
            _info = null;
            _indexParameters = null;
            _forceReadOnly = false;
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
                // Never emits, because CanGetValue is always true.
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
                // Either condition makes the context read-only; a property without a setter cannot
                // be made writable by passing forceReadOnly false.
                return _forceReadOnly || !_info.CanWrite;
            }
        }

        public Type ValueType
        {
            get
            {
                return _info.PropertyType;
            }
        }

        public object Value
        {
            get
            {
                try
                {
                    return _info.GetValue(_owner, _indexParameters);
                }
                catch (Exception e)
                {
                    // Logs the declaring type and property name before the exception is passed on,
                    // so failures inside getters can be traced.
                    Log.ErrorException(
                        "Error while attempting to access property {0}.{1}".Fmt(_info.DeclaringType.PrettyName(), _info.Name), e);
                    e.Rethrow();
                    throw;
                }
            }
            set
            {
                Assert.That(!IsReadOnly, "Expected property '{0}.{1}' to not be readonly", _info.DeclaringType.PrettyName(), _info.Name);
                _info.SetValue(_owner, value, _indexParameters);
                // Publishes the value read back through the getter rather than the assigned
                // object, so subscribers see whatever the property actually stored.
                _valueChangeStream.OnNext(Value);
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
            // Reflection writes have no undo grouping, so the returned disposable does nothing.
            return Disposable.Empty;
        }

        public class Pool : MemoryPool<object, PropertyInfo, object[], bool, PropertyContext>
        {
            protected override void OnDespawned(PropertyContext item)
            {
                item.OnDespawned();
            }

            protected override void Reinitialize(object owner, PropertyInfo info, object[] indexParameters, bool forceReadOnly, PropertyContext item)
            {
                item.OnSpawned(owner, info, indexParameters, forceReadOnly);
            }
        }
    }
}
