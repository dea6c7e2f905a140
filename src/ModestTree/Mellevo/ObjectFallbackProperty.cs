/*
 * Holds a reference-type value that resolves through a chain: its own undoable value, else the
 * parent's resolved value, else a default, else null. The resolved value lives in a reactive
 * property. It is recomputed when the own value changes, when the parent's resolved value changes,
 * and when the parent or the default is replaced, so a change flows from a parent down to its
 * children. Construct must run through container injection before any value is read, and Dispose
 * releases both subscriptions.
 */
using System;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Util;
using Zenject;
using UniRx;

namespace ModestTree.Mellevo
{
    public class ObjectFallbackProperty<T> : IFallbackProperty, IDisposable
        where T : class
    {
        ObjectFallbackProperty<T> _parent;
        Undoable<T> _undoable;
        readonly ReactiveProperty<T> _fallback = new ReactiveProperty<T>();
        /// <summary>
        /// True only when the resolved value comes from an own value set on this node or on some
        /// ancestor; a default never counts as defined.
        /// </summary>
        bool _isValueDefined;
        T _defaultValue;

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
                // Checks only this node's own value, so a node that inherits a value from its
                // parent still reports empty.
                return _undoable.Value == null;
            }
        }

        public T UndoableValue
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
                // Null clears the own value, so the resolved value falls back to the parent or the
                // default.
                if (value == null)
                {
                    Assert.That(!typeof(T).IsPrimitive);
                    _undoable.Value = default(T);
                    return;
                }

                Assert.That(value is T);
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
                // Boxes each resolved value so that callers can observe it without knowing T.
                return _fallback.Select(x => (object)x);
            }
        }

        [Inject]
        public void Construct(UndoableFactory undoableFactory)
        {
            _undoable = undoableFactory.Create<T>();
            // Every change to the own value recomputes the resolved value through this
            // subscription.
            _undoableSubscription = _undoable.ChangedStream.Subscribe(UpdateFallback);
        }

        public void Dispose()
        {
            _undoableSubscription?.Dispose();
            _parentSubscription?.Dispose();
        }

        public void SetParent(ObjectFallbackProperty<T> parent)
        {
            // The old subscription is dropped first so that a node given a new parent stops
            // following the previous one.
            _parentSubscription?.Dispose();

            _parent = parent;
            // Following the parent's reactive property lets the parent's updates reach this node;
            // a null parent leaves no subscription.
            _parentSubscription = (_parent != null) ?
                _parent._fallback.Subscribe(UpdateFallback) : null;
            UpdateFallback();
        }

        public void SetDefault(T defaultValue)
        {
            _defaultValue = defaultValue;
            UpdateFallback();
        }

        void UpdateFallback()
        {
            // The order of these branches sets precedence. Example: with no own value, a parent
            // resolving to "A" and a default of "B", the result is "A", and IsValueDefined is
            // copied from the parent.
            if (_undoable.Value != null)
            {
                _isValueDefined = true;
                _fallback.Value = _undoable.Value;
            }
            else if (_parent != null)
            {
                _isValueDefined = _parent.IsValueDefined;
                _fallback.Value = _parent._fallback.Value;
            }
            else if (_defaultValue != null)
            {
                _isValueDefined = false;
                _fallback.Value = _defaultValue;
            }
            else
            {
                _isValueDefined = false;
                _fallback.Value = null;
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
            // Meeting a node twice means the parent chain loops back on itself; without this check
            // the recursion would not end.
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
