/*
 * Base for contexts that decorate another context, passing every IEditContext member through to
 * the sub-context by default so subclasses override only what they change. The wrapper owns its
 * sub-context: despawning disposes it. OnSpawned must be called, and the previous use ended with
 * OnDespawned, before any member is used.
 */
using System;
using UniRx;

namespace ModestTree.Mellevo
{
    public abstract class ContextWrapperBase : IEditContext, IDisposable
    {
        IEditContext _subContext;

        public abstract void Dispose();

        public virtual void OnDespawned()
        {
            // The sub-context is disposed before its reference is cleared, so a wrapper owns its
            // sub-context for as long as the wrapper is spawned.
            _subContext.Dispose();
            SetDefaults();
        }

        protected virtual void SetDefaults()
        {
            _subContext = null;
        }

        public virtual void OnSpawned(IEditContext subContext)
        {
            // This guards against spawning twice, because SetDefaults leaves the field null
            // between uses.
            Assert.IsNull(_subContext);
            _subContext = subContext;
        }

        public virtual IObservableRx<bool> CanGetValueChangeStream
        {
            get
            {
                return _subContext.CanGetValueChangeStream;
            }
        }

        public virtual IObservableRx<object> ValueChangeStream
        {
            get
            {
                return _subContext.ValueChangeStream;
            }
        }

        public virtual bool CanGetValue
        {
            get
            {
                return _subContext.CanGetValue;
            }
        }

        public virtual bool IsReadOnly
        {
            get
            {
                return _subContext.IsReadOnly;
            }
        }

        public virtual Type ValueType
        {
            get
            {
                return _subContext.ValueType;
            }
        }

        public virtual object Value
        {
            get
            {
                return _subContext.Value;
            }
            set
            {
                _subContext.Value = value;
            }
        }

        public object DefaultValue
        {
            get
            {
                // This is computed from ValueType, which is virtual, so a subclass that overrides
                // ValueType also changes the default value.
                return ValueType.GetDefaultValue();
            }
        }

        public virtual IEditContext SubContext
        {
            get
            {
                return _subContext;
            }
        }

        public virtual IDisposable BeginChange()
        {
            return _subContext.BeginChange();
        }
    }
}
