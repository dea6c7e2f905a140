/*
 * Presents several edit contexts as one pooled context whose value is shared by all of them. The
 * pool's Reinitialize calls OnSpawned, which stores the value type and sub-contexts and subscribes
 * to each one's change stream. Dispose or Despawn returns the instance to the pool, where
 * OnDespawned drops the subscriptions and disposes every sub-context. A value can be read only
 * while all sub-contexts agree, and a write goes to every sub-context, with their change
 * notifications merged into one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    // Used to propagate SetValue/OnChanged down to multiple other contexts
    public class AggregateContext : IEditContext
    {
        readonly List<IEditContext> _subContexts = new List<IEditContext>();
        readonly DisposeGroup _subscriptions = new DisposeGroup();
        /// <summary>
        /// Emits the common value when all sub-contexts agree, otherwise the value type's default.
        /// </summary>
        readonly Subject<object> _valueChangeStream = new Subject<object>();
        readonly AggregateContext.Pool _pool;

        Type _valueType;

        /// <summary>
        /// _isSetting is true only while the Value setter loops over the sub-contexts;
        /// _changeEventQueued records that a sub-context changed during that loop.
        /// </summary>
        bool _isSetting;
        bool _changeEventQueued;

        public AggregateContext(AggregateContext.Pool pool)
        {
            _pool = pool;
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

        /// <summary>
        /// Asserts that the instance came back from the pool fully reset and that every
        /// sub-context's type is assignable to valueType.
        /// </summary>
        void OnSpawned(Type valueType, IReadOnlyList<IEditContext> subContexts)
        {
            Assert.That(_subContexts.Count == 0);
            Assert.That(subContexts.Count != 0);
            Assert.IsNull(_valueType);
            Assert.That(_subscriptions.IsEmpty);

            _valueType = valueType;

            _subContexts.AddRange(subContexts);

            for (int i = 0; i < subContexts.Count; i++)
            {
                var subContext = subContexts[i];

                subContext.ValueChangeStream
                    .Subscribe(OnSubContextChanged)
                    .AddTo(_subscriptions);

                Assert.That(valueType.IsAssignableFrom(subContext.ValueType),
                    "Expected type '{0}' to derive from '{1}'", subContext.ValueType, valueType);
            }
        }

        /// <summary>
        /// During a write, sub-context changes are only recorded. Three sub-contexts changing in
        /// one write therefore produce one aggregate event instead of three.
        /// </summary>
        void OnSubContextChanged()
        {
            if (_isSetting)
            {
                _changeEventQueued = true;
            }
            else
            {
                TriggerChangeEvent();
            }
        }

        /// <summary>
        /// Clears _valueType and empties the subscription group and the list, restoring the state
        /// that OnSpawned asserts on its next reuse. The sub-contexts belong to this instance and
        /// are disposed here.
        /// </summary>
        void OnDespawned()
        {
            Assert.IsNotNull(_valueType);

            _valueType = null;

            _subscriptions.Flush();

            for (int i = 0; i < _subContexts.Count; i++)
            {
                _subContexts[i].Dispose();
            }

            _subContexts.Clear();
        }

        public class Pool : MemoryPool<Type, IReadOnlyList<IEditContext>, AggregateContext>
        {
            protected override void OnDespawned(AggregateContext item)
            {
                item.OnDespawned();
            }

            protected override void Reinitialize(
                Type valueType, IReadOnlyList<IEditContext> subContexts, AggregateContext item)
            {
                item.OnSpawned(valueType, subContexts);
            }
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        public IReadOnlyList<IEditContext> SubContexts
        {
            get
            {
                return _subContexts;
            }
        }

        public IObservableRx<object> ValueChangeStream
        {
            get
            {
                return _valueChangeStream;
            }
        }

        public bool CanGetValue
        {
            get
            {
                return AllValuesAreEqual();
            }
        }

        /// <summary>
        /// Read-only if any single sub-context is read-only, since a write goes to all of them.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                for (int i = 0; i < _subContexts.Count; i++)
                {
                    if (_subContexts[i].IsReadOnly)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public Type ValueType
        {
            get
            {
                return _valueType;
            }
        }

        /// <summary>
        /// Reading only the first sub-context is enough, because CanGetValue has been asserted and
        /// so all sub-contexts hold equal values.
        /// </summary>
        public object Value
        {
            get
            {
                Assert.That(CanGetValue);
                return _subContexts.First().Value;
            }
            set
            {
                Assert.That(!IsReadOnly);
                Assert.That(!_changeEventQueued);

                _isSetting = true;

                for (int i = 0; i < _subContexts.Count; i++)
                {
                    _subContexts[i].Value = value;
                }

                _isSetting = false;

                // Fires at most once per write, after every sub-context has been updated, so
                // listeners see the final combined value.
                if (_changeEventQueued)
                {
                    _changeEventQueued = false;
                    TriggerChangeEvent();
                }
            }
        }

        public object DefaultValue
        {
            get
            {
                return _valueType.GetDefaultValue();
            }
        }

        /// <summary>
        /// Example: sub-contexts holding 5 and 5 emit 5. Sub-contexts holding 5 and 7 cannot give a
        /// value, so the type's default from GetDefaultValue is emitted.
        /// </summary>
        void TriggerChangeEvent()
        {
            if (CanGetValue)
            {
                _valueChangeStream.OnNext(Value);
            }
            else
            {
                _valueChangeStream.OnNext(_valueType.GetDefaultValue());
            }
        }

        /// <summary>
        /// Uses object.Equals, so boxed values compare through their Equals override rather than by
        /// reference. Any sub-context that cannot give a value makes the result false.
        /// </summary>
        bool AllValuesAreEqual()
        {
            // Index 0 must itself be able to give a value before the others are compared to it.
            var initialVal = _subContexts[0];

            if (!initialVal.CanGetValue)
            {
                return false;
            }

            for (int i = 1; i < _subContexts.Count; i++)
            {
                var cur = _subContexts[i];

                if (!cur.CanGetValue)
                {
                    return false;
                }

                if (!object.Equals(cur.Value, initialVal.Value))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Starts a change on every sub-context and bundles the returned handles, so disposing the
        /// result ends all of them together.
        /// </summary>
        public IDisposable BeginChange()
        {
            return new CompositeDisposable(
                _subContexts.Select(x => x.BeginChange()));
        }
    }
}
