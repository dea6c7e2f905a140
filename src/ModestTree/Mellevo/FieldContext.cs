using System;
using System.Reflection;
using UniRx;
using ModestTree;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Edit context over one field of one object, read and written through FieldInfo reflection and
    /// spawned from a pool with an owner, the field and a forceReadOnly flag. It can always be
    /// read, and it is read-only when forced or when the field is readonly. Each write re-reads the
    /// field and publishes the result on its own change stream. BeginChange is a no-op, so edits
    /// are not grouped into undo commands.
    /// </summary>
    public class FieldContext : IEditContext, IDisposable
    {
        readonly Pool _pool;
        readonly Subject<object> _valueChangeStream = new Subject<object>();

        object _owner;
        FieldInfo _info;
        bool _forceReadOnly;

        public FieldContext(Pool pool)
        {
            _pool = pool;
        }

        void IDisposable.Dispose()
        {
            Despawn();
        }

        void OnSpawned(object owner, FieldInfo info, bool forceReadOnly)
        {
            // The owner is one of the fields checked, so a context spawned with a null owner
            // cannot be detected by this check.
            Assert.IsNull(_owner);
            Assert.IsNull(_info);
            _owner = owner;
            _info = info;
            _forceReadOnly = forceReadOnly;
        }

        void OnDespawned()
        {
            _owner = null;
            _info = null;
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
                // IsInitOnly is true for readonly fields, and FieldInfo.SetValue on such a field
                // is blocked by this flag.
                return _forceReadOnly || _info.IsInitOnly;
            }
        }

        public Type ValueType
        {
            get
            {
                return _info.FieldType;
            }
        }

        public object Value
        {
            get
            {
                return _info.GetValue(_owner);
            }
            set
            {
                Assert.That(!IsReadOnly);
                _info.SetValue(_owner, value);
                // The value published is read back from the field, not the value that was passed
                // in. This stream reports only writes made through this context.
                _valueChangeStream.OnNext(_info.GetValue(_owner));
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
            return Disposable.Empty;
        }

        public class Pool : MemoryPool<object, FieldInfo, bool, FieldContext>
        {
            protected override void OnDespawned(FieldContext item)
            {
                item.OnDespawned();
            }

            protected override void Reinitialize(object owner, FieldInfo info, bool forceReadOnly, FieldContext item)
            {
                item.OnSpawned(owner, info, forceReadOnly);
            }
        }
    }
}
