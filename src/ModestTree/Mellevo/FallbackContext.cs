/*
 * Edit context over an IFallbackProperty, taken from a pool and initialized with a name, an
 * optional override property, a value type and flags. Reads prefer the override's fallback value
 * when the main property has no value defined. Writes always go to the main property's
 * UndoableValue, and BeginChange groups edits into one undo command labeled with the name.
 * OnSpawned requires a cleared instance, which the constructor and OnDespawned both supply through
 * SetDefaults.
 */
using System;
using UniRx;
using ModestTree;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class FallbackContext : IEditContext, IDisposable
    {
        readonly Pool _pool;
        readonly UndoWrapper _undoWrapper;

        IFallbackProperty _fallbackProperty;
        IFallbackProperty _overrideProperty;
        Type _valueType;
        string _name;
        bool _isReadOnly;
        bool _canGetValue;

        public FallbackContext(Pool pool, UndoWrapper undoWrapper)
        {
            _pool = pool;
            _undoWrapper = undoWrapper;

            SetDefaults();
        }

        public class Pool : MemoryPool<string, IFallbackProperty, IFallbackProperty, Type, bool, bool, FallbackContext>
        {
            protected override void OnDespawned(FallbackContext item)
            {
                item.OnDespawned();
            }

            protected override void Reinitialize(string name, IFallbackProperty fallbackProperty, IFallbackProperty overrideProperty, Type valueType, bool isReadOnly, bool canGetValue, FallbackContext item)
            {
                item.OnSpawned(name, fallbackProperty, overrideProperty, valueType, isReadOnly, canGetValue);
            }
        }

        public IObservableRx<bool> CanGetValueChangeStream
        {
            get
            {
                // CanGetValue is fixed when the context is spawned, so there are never changes to
                // report.
                return Observable.Empty<bool>();
            }
        }

        public IObservableRx<object> ValueChangeStream
        {
            get
            {
                // Changes are taken only from the main property's stream, so a change to the
                // override property is not reported here.
                return _fallbackProperty.FallbackStream;
            }
        }

        public IFallbackProperty FallbackProperty
        {
            get
            {
                return _fallbackProperty;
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
                // Example: if the main property has no value defined and an override property is
                // present, the override's fallback value is shown. If the main property has a
                // value defined, its own FallbackValue is returned even when an override exists.
                if (_overrideProperty != null && !_fallbackProperty.IsValueDefined)
                {
                    return _overrideProperty.FallbackValue;
                }

                return _fallbackProperty.FallbackValue;
            }
            set
            {
                Assert.That(!IsReadOnly);
                // The override property is never written, so editing always sets a value on the
                // main property.
                _fallbackProperty.UndoableValue = value;
            }
        }

        public object DefaultValue
        {
            get
            {
                // The main property's fallback value is always used here, even when an override is
                // present.
                return _fallbackProperty.FallbackValue;
            }
        }

        void SetDefaults()
        {
            _name = null;
            _valueType = null;
            _fallbackProperty = null;
            _overrideProperty = null;
            _isReadOnly = false;
            _canGetValue = false;
        }

        public void OnSpawned(string name, IFallbackProperty fallbackProperty, IFallbackProperty overrideProperty, Type valueType, bool isReadOnly, bool canGetValue)
        {
            // These checks require a despawned or newly built instance. The name is one of the
            // fields checked, so a context spawned with a null name cannot be detected by them.
            Assert.IsNull(_name);
            Assert.IsNull(_valueType);
            Assert.IsNull(_fallbackProperty);
            _name = name;
            _valueType = valueType;
            _fallbackProperty = fallbackProperty;
            _overrideProperty = overrideProperty;
            _isReadOnly = isReadOnly;
            _canGetValue = canGetValue;
        }

        void OnDespawned()
        {
            SetDefaults();
        }

        public IDisposable BeginChange()
        {
            // When a command is already open, this returns null instead of a disposable, so
            // callers must accept null. A using block does accept it.
            if (_undoWrapper.IsCommandStarted)
            {
                // Don't double nest changes
                return null;
            }

            // The command label is "Changed " followed by the name, for example "Changed Speed".
            return _undoWrapper.Start("Changed " + _name);
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        void IDisposable.Dispose()
        {
            Despawn();
        }
    }
}
