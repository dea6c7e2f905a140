/*
 * Presents an untyped edit context as one whose value is TValue. Reads cast the inner value to
 * TValue, and writes pass through to the inner context. Change notifications are cast to TValue
 * the same way.
 */
using System;
using UniRx;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    // Creates a typed context from a non-typed context.
    // The only reason to use this instead of the other just using untyped context
    // is for type safety
    public class TypedContext<TValue> : IEditContext
    {
        readonly IEditContext _subContext;
        readonly bool _isReadOnly;

        public TypedContext(IEditContext subContext, bool isReadOnly)
        {
            // The inner value type must derive from or equal TValue, so the casts in the getters
            // hold.
            Assert.DerivesFromOrEqual<TValue>(subContext.ValueType);
            _subContext = subContext;
            _isReadOnly = isReadOnly;
        }

        public TypedContext(IEditContext subContext)
            : this(subContext, false)
        {
        }

        void IDisposable.Dispose()
        {
            Despawn();
        }

        IObservableRx<object> IEditContext.ValueChangeStream
        {
            get
            {
                return _subContext.ValueChangeStream;
            }
        }

        public IObservableRx<TValue> ValueChangeStream
        {
            get
            {
                // A new cast stream is built on every access; each emitted object is cast to
                // TValue.
                return _subContext.ValueChangeStream.Select(x => (TValue)x);
            }
        }

        public IObservableRx<bool> CanGetValueChangeStream
        {
            get
            {
                return _subContext.CanGetValueChangeStream;
            }
        }

        public bool CanGetValue
        {
            get
            {
                return _subContext.CanGetValue;
            }
        }

        public void Despawn()
        {
            throw Assert.CreateException("TODO");
        }

        public bool IsReadOnly
        {
            get
            {
                // Read-only if either this wrapper or the inner context says so.
                return _isReadOnly || _subContext.IsReadOnly;
            }
        }

        public Type ValueType
        {
            get
            {
                // Reports TValue, which can be a base of the inner context's own value type.
                return typeof(TValue);
            }
        }

        object IEditContext.Value
        {
            get
            {
                return _subContext.Value;
            }
            set
            {
                Assert.That(!_isReadOnly);
                _subContext.Value = value;
            }
        }

        public object DefaultValue
        {
            get
            {
                return ValueType.GetDefaultValue();
            }
        }

        public TValue Value
        {
            get
            {
                return (TValue)_subContext.Value;
            }
            set
            {
                Assert.That(!_isReadOnly);
                _subContext.Value = value;
            }
        }

        public IDisposable BeginChange()
        {
            // Undo grouping is left entirely to the inner context.
            return _subContext.BeginChange();
        }
    }
}
