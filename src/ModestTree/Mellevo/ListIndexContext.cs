/*
 * Edit context for a single index of a list held by another context, taken from a pool with the
 * list context and the index. The element type is the list type's only generic argument, and
 * readability, read-only state and BeginChange all come from the list context. Changes to the list
 * are re-published as this item's value while the index is still in range. A write replaces the
 * whole list value with a copy instead of changing the list in place. Aggregate list contexts are
 * rejected on both read and write.
 */
using System;
using System.Collections;
using System.Linq;
using UniRx;
using ModestTree;
using Zenject;
using System.Collections.Generic;

namespace ModestTree.Mellevo
{
    public class ListIndexContext : IEditContext, IDisposable
    {
        readonly Pool _pool;

        readonly DisposeGroup _spawnSubs = new DisposeGroup();

        readonly Subject<object> _valueChangeStream = new Subject<object>();

        IEditContext _listContext;
        int _index;
        Type _elementType;

        public ListIndexContext(Pool pool)
        {
            _pool = pool;
        }

        void IDisposable.Dispose()
        {
            Despawn();
        }

        void OnSpawned(IEditContext listContext, int index)
        {
            Assert.IsNull(_listContext);
            // Zero is the cleared value for the index, so this check also requires a despawned or
            // newly built instance.
            Assert.IsEqual(_index, 0);
            Assert.IsNull(_elementType);
            Assert.That(_spawnSubs.IsEmpty);

            _listContext = listContext;
            _index = index;

            Assert.IsNotNull(listContext.Value);

            var listType = listContext.ValueType;

            Assert.That(listType.IsGenericType);

            // The list's declared type must have exactly one generic argument, and that argument
            // becomes the element type. For example, List<string> gives string.
            Assert.IsEqual(listType.GenericArguments().Length, 1);

            _elementType = listType.GenericArguments()[0];

            _listContext.ValueChangeStream.Subscribe(OnListContextChanged).AddTo(_spawnSubs);
        }

        void OnDespawned()
        {
            // The subscription to the list context is dropped before the list context is cleared,
            // so no notification can arrive on a cleared instance.
            _spawnSubs.Flush();

            _listContext = null;
            _index = 0;
            _elementType = null;
        }

        public IObservableRx<object> ValueChangeStream
        {
            get
            {
                return _valueChangeStream;
            }
        }

        void OnListContextChanged()
        {
            var list = (IList)_listContext.Value;

            // If the list has shrunk so that this index is out of range, nothing is published.
            if (_index < list.Count)
            {
                _valueChangeStream.OnNext(list[_index]);
            }
        }

        public Type ValueType
        {
            get
            {
                return _elementType;
            }
        }

        public IObservableRx<bool> CanGetValueChangeStream
        {
            get
            {
                return _listContext.CanGetValueChangeStream;
            }
        }

        public bool CanGetValue
        {
            get
            {
                return _listContext.CanGetValue;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return _listContext.IsReadOnly;
            }
        }

        public object Value
        {
            get
            {
                Assert.That(!(_listContext is AggregateContext), "TODO");

                var list = (IList)_listContext.Value;

                // The index must be in range. Reading index 3 of a list with 3 items fails here.
                Assert.That(list.Count > _index);

                return list[_index];
            }
            set
            {
                Assert.That(!IsReadOnly);
                Assert.That(!(_listContext is AggregateContext), "TODO");

                var list = (IList)_listContext.Value;

                // To avoid issues with exposing internals of editable and things getting
                // out of sync, we always push the updates back to editable after
                // this context has gotten an update from that
                var newList = (IList)Activator.CreateInstance(list.GetType());

                for (int i = 0; i < list.Count; i++)
                {
                    if (i == _index)
                    {
                        newList.Add(value);
                    }
                    else
                    {
                        newList.Add(list[i]);
                    }
                }

                _listContext.Value = newList;
            }
        }

        public object DefaultValue
        {
            get
            {
                return ValueType.GetDefaultValue();
            }
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        public IDisposable BeginChange()
        {
            return _listContext.BeginChange();
        }

        public class Pool : MemoryPool<IEditContext, int, ListIndexContext>
        {
            protected override void OnDespawned(ListIndexContext item)
            {
                item.OnDespawned();
            }

            protected override void Reinitialize(IEditContext listContext, int index, ListIndexContext item)
            {
                item.OnSpawned(listContext, index);
            }
        }
    }
}
