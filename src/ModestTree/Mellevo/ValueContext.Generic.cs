/*
 * Holds a TValue in memory as an edit context. Both the typed and untyped setters store the value
 * and publish it on the change stream. The read-only flag is fixed at construction and checked on
 * every write. The value can always be read, and BeginChange does no undo grouping.
 */
using System;
using Zenject;
using ModestTree;
using ModestTree.Util;
using UniRx;

namespace ModestTree.Mellevo
{
    public class ValueContext<TValue> : IEditContext
    {
        /// <summary>
        /// Emits the stored value after each write, whichever setter made it.
        /// </summary>
        readonly Subject<object> _valueChangeStream = new Subject<object>();
        readonly bool _isReadOnly;
        TValue _value;

        public ValueContext(TValue value, bool isReadOnly)
        {
            _isReadOnly = isReadOnly;
            _value = value;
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
                return typeof(TValue);
            }
        }

        public object DefaultValue
        {
            get
            {
                return ValueType.GetDefaultValue();
            }
        }

        void IDisposable.Dispose()
        {
            Despawn();
        }

        object IEditContext.Value
        {
            get
            {
                return _value;
            }
            set
            {
                Assert.That(!IsReadOnly);
                // An object that is not a TValue makes this cast throw before anything is stored
                // or published.
                _value = (TValue)value;
                _valueChangeStream.OnNext(_value);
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
                Assert.That(!IsReadOnly);
                _value = value;
                _valueChangeStream.OnNext(_value);
            }
        }

        public IDisposable BeginChange()
        {
            return Disposable.Empty;
        }

        public void Despawn()
        {
            throw Assert.CreateException("TODO");
        }
    }
}
