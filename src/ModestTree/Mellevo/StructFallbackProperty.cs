/*
 * Holds a value-type setting whose own value is stored as T? in an undoable store, so null means
 * unset. It resolves a non-nullable value from its own value, then the parent, then the default,
 * then default(T). The resolved value sits in a reactive property that is recomputed when the own
 * value, the parent's resolved value, the parent or the default changes, so a chain of properties
 * updates from parent to children. Construct must run through container injection before use, and
 * Dispose drops both subscriptions.
 */
using System;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Util;
using Zenject;
using UniRx;

namespace ModestTree.Mellevo
{
    public class StructFallbackProperty<T> : IFallbackProperty, IDisposable
        where T : struct
    {
        StructFallbackProperty<T> _parent;
        /// <summary>
        /// Nullable so that "not set" differs from a real zero; an own value of 0 still overrides
        /// the parent.
        /// </summary>
        Undoable<T?> _undoable;
        readonly ReactiveProperty<T> _fallback = new ReactiveProperty<T>();
        bool _isValueDefined;
        T? _defaultValue;

        IDisposable _parentSubscription;
        IDisposable _undoableSubscription;

        Type IFallbackProperty.ValueType
        {
            get { return typeof(T); }
        }

        IFallbackProperty IFallbackProperty.Parent
        {
            get { return _parent; }
        }

        public Boolean IsValueDefined
        {
            get
            {
                return _isValueDefined;
            }
        }

        public Boolean IsEmpty
        {
            get
            {
                return !_undoable.Value.HasValue;
            }
        }

        public T? UndoableValue
        {
            get
            {
                return _undoable.Value;
            }
            set
            {
                _undoable.Value = value;
            }
        }

        object IFallbackProperty.UndoableValue
        {
            get
            {
                return _undoable.Value;
            }
            set
            {
                if (value == null)
                {
                    // Null clears the own value, so resolution falls back to the parent or the
                    // default.
                    _undoable.Value = null;
                    return;
                }

                Assert.That(value is T);
                // Unboxing needs the exact type, so a boxed int given to a float property fails
                // the assertion above.
                _undoable.Value = (T)value;
            }
        }

        public T FallbackValue
        {
            get
            {
                return _fallback.Value;
            }
        }

        object IFallbackProperty.FallbackValue
        {
            get
            {
                return FallbackValue;
            }
        }

        public IReadOnlyReactiveProperty<T> FallbackStream
        {
            get
            {
                return _fallback;
            }
        }

        IObservableRx<object> IFallbackProperty.FallbackStream
        {
            get
            {
                return _fallback.Select(x => (object)x);
            }
        }

        [Inject]
        public void Construct(UndoableFactory undoableFactory)
        {
            _undoable = undoableFactory.Create<T?>();
            // Every change to the own value recomputes the resolved value through this
            // subscription.
            _undoableSubscription = _undoable.ChangedStream.Subscribe(UpdateFallback);
        }

        public void Dispose()
        {
            _undoableSubscription?.Dispose();
            _parentSubscription?.Dispose();
        }

        public void SetParent(StructFallbackProperty<T> parent)
        {
            // The previous parent's subscription is dropped before the new parent is followed.
            _parentSubscription?.Dispose();

            _parent = parent;
            _parentSubscription = (_parent != null) ?
                _parent._fallback.Subscribe(UpdateFallback) : null;
            UpdateFallback();
        }

        public void SetDefault(T? defaultValue)
        {
            _defaultValue = defaultValue;
            UpdateFallback();
        }

        void UpdateFallback()
        {
            // Example for int: with no own value, no parent and a default of 5, the result is 5
            // with IsValueDefined false; with an own value of 0, the result is 0 with
            // IsValueDefined true.
            if (_undoable.Value != null)
            {
                _isValueDefined = true;
                _fallback.Value = _undoable.Value.Value;
            }
            else if (_parent != null)
            {
                _isValueDefined = _parent.IsValueDefined;
                _fallback.Value = _parent._fallback.Value;
            }
            else if (_defaultValue != null)
            {
                _isValueDefined = false;
                _fallback.Value = _defaultValue.Value;
            }
            else
            {
                _isValueDefined = false;
                // With nothing set, the resolved value is default(T), for example 0 for int; only
                // IsValueDefined tells this apart from a value that was set.
                _fallback.Value = default(T);
            }
        }

        IFallbackProperty IFallbackProperty.FindRoot()
        {
            var set = new HashSet<Object>();
            return FindRootInternal(this, set);
        }

        IFallbackProperty FindRootInternal(
            IFallbackProperty property, HashSet<Object> set)
        {
            // Meeting a node twice means the parent chain loops; without this check the recursion
            // would not end.
            if (!set.Add(property))
            {
                throw Assert.CreateException(
                    "Cyclic hierarchy detected in fallback property.");
            }

            if (property.Parent == null)
            {
                return property;
            }

            return FindRootInternal(property.Parent, set);
        }
    }
}
