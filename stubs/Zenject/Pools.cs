// Replacement of the DI container the program was written for: memory pools. A pool keeps the
// items it made; Spawn takes an inactive one (or makes one) and Despawn gives it back.
// MemoryPool, PoolableMemoryPool (items told through IPoolable), MonoMemoryPool (components whose
// game objects are switched off while pooled) and StaticMemoryPool (a pool outside containers).
// Generated for every parameter count the callers use.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zenject
{
    public interface IMemoryPool
    {
        int NumTotal { get; }
        int NumInactive { get; }
        void Clear();
        void Despawn(object item);
    }

    public interface IDespawnableMemoryPool<TValue> : IMemoryPool
    {
        void Despawn(TValue item);
    }

    public interface IPoolable
    {
        void OnSpawned();
        void OnDespawned();
    }

    /// <summary>
    /// Tells every IPoolable of its container that the owning facade was spawned or despawned.
    /// </summary>
    public class PoolableManager
    {
        [Inject]
        readonly DiContainer _container = null;

        List<IPoolable> _poolables;

        List<IPoolable> Poolables
        {
            get
            {
                // The list is resolved on the first trigger and then kept, so an IPoolable bound
                // after that is never told; Zenject takes the list when the manager is
                // constructed.
                return _poolables ?? (_poolables = ExecutionOrder.ResolveLocal<IPoolable>(_container));
            }
        }

        /// <summary>
        /// This stub keeps no spawned state, so two spawns in a row notify every poolable twice;
        /// Zenject asserts that spawn and despawn triggers alternate.
        /// </summary>
        public void TriggerOnSpawned()
        {
            foreach (var poolable in Poolables)
            {
                poolable.OnSpawned();
            }
        }

        public void TriggerOnDespawned()
        {
            // reverse order, so the last spawned is the first despawned
            for (var i = Poolables.Count - 1; i >= 0; i--)
            {
                Poolables[i].OnDespawned();
            }
        }
    }

    /// <summary>
    /// The part of every pool that does not depend on the spawn parameters.
    /// </summary>
    internal interface IPoolSetup
    {
        void Setup(DiContainer container, FactoryInfo info);
        void Prefill();
    }

    public abstract class MemoryPoolBase<TValue> : IDespawnableMemoryPool<TValue>, IValidatable, IPoolSetup
    {
        readonly Stack<TValue> _inactive = new Stack<TValue>();
        DiContainer _container;
        FactoryInfo _info;
        int _numActive;

        void IPoolSetup.Setup(DiContainer container, FactoryInfo info)
        {
            _container = container;
            _info = info;
        }

        void IPoolSetup.Prefill()
        {
            for (var i = 0; i < _info.InitialSize; i++)
            {
                var item = CreateItem();
                OnDespawned(item);
                _inactive.Push(item);
            }
        }

        public int NumTotal
        {
            get { return _numActive + _inactive.Count; }
        }

        public int NumInactive
        {
            get { return _inactive.Count; }
        }

        public IEnumerable<TValue> InactiveItems
        {
            get { return _inactive; }
        }

        TValue CreateItem()
        {
            if (_info == null)
            {
                throw new ZenjectException("The pool '" + GetType() + "' was not bound with BindMemoryPool");
            }
            var item = (TValue)_info.Create(_container, new InjectContext(_container, typeof(TValue)) { ObjectType = GetType() },
                new List<TypeValuePair>());
            OnCreated(item);
            return item;
        }

        protected TValue GetInternal()
        {
            // An empty pool always makes exactly one new item here. This stub has no expand
            // method, so the pool never doubles and never throws for being fixed-size.
            var item = _inactive.Count > 0 ? _inactive.Pop() : CreateItem();
            _numActive++;
            OnSpawned(item);
            return item;
        }

        /// <summary>
        /// The inactive stack is never trimmed after a despawn, unlike Zenject, which shrinks a
        /// pool back to its maximum size. Every item made here stays in the pool until Clear.
        /// </summary>
        public void Despawn(TValue item)
        {
            if (_inactive.Contains(item))
            {
                throw new ZenjectException("Tried to return an item to the pool '" + GetType() + "' twice");
            }
            _numActive--;
            _inactive.Push(item);
            OnDespawned(item);
        }

        void IMemoryPool.Despawn(object item)
        {
            Despawn((TValue)item);
        }

        public void Clear()
        {
            while (_inactive.Count > 0)
            {
                OnDestroyed(_inactive.Pop());
            }
        }

        protected virtual void OnCreated(TValue item)
        {
        }

        protected virtual void OnDestroyed(TValue item)
        {
        }

        protected virtual void OnSpawned(TValue item)
        {
        }

        protected virtual void OnDespawned(TValue item)
        {
        }

        /// <summary>
        /// This body is empty in this stub, so validation never builds a test item; Zenject's pool
        /// validates by creating one through its factory.
        /// </summary>
        public virtual void Validate()
        {
        }
    }


    public interface IMemoryPool<TValue> : IDespawnableMemoryPool<TValue>
    {
        TValue Spawn();
    }

    public class MemoryPool<TValue> : MemoryPoolBase<TValue>, IMemoryPool<TValue>
    {
        public TValue Spawn()
        {
            var item = GetInternal();
            Reinitialize(item);
            return item;
        }

        protected virtual void Reinitialize(TValue item)
        {
        }
    }

    public class PoolableMemoryPool<TValue> : MemoryPool<TValue>
        where TValue : IPoolable
    {
        protected override void OnDespawned(TValue item)
        {
            item.OnDespawned();
        }

        protected override void Reinitialize(TValue item)
        {
            item.OnSpawned();
        }
    }


    public interface IPoolable<TParam1>
    {
        void OnSpawned(TParam1 param1);
        void OnDespawned();
    }

    public interface IMemoryPool<TParam1, TValue> : IDespawnableMemoryPool<TValue>
    {
        TValue Spawn(TParam1 param1);
    }

    public class MemoryPool<TParam1, TValue> : MemoryPoolBase<TValue>, IMemoryPool<TParam1, TValue>
    {
        public TValue Spawn(TParam1 param1)
        {
            var item = GetInternal();
            Reinitialize(param1, item);
            return item;
        }

        protected virtual void Reinitialize(TParam1 param1, TValue item)
        {
        }
    }

    public class PoolableMemoryPool<TParam1, TValue> : MemoryPool<TParam1, TValue>
        where TValue : IPoolable<TParam1>
    {
        protected override void OnDespawned(TValue item)
        {
            item.OnDespawned();
        }

        protected override void Reinitialize(TParam1 param1, TValue item)
        {
            item.OnSpawned(param1);
        }
    }


    public interface IPoolable<TParam1, TParam2>
    {
        void OnSpawned(TParam1 param1, TParam2 param2);
        void OnDespawned();
    }

    public interface IMemoryPool<TParam1, TParam2, TValue> : IDespawnableMemoryPool<TValue>
    {
        TValue Spawn(TParam1 param1, TParam2 param2);
    }

    public class MemoryPool<TParam1, TParam2, TValue> : MemoryPoolBase<TValue>, IMemoryPool<TParam1, TParam2, TValue>
    {
        public TValue Spawn(TParam1 param1, TParam2 param2)
        {
            var item = GetInternal();
            Reinitialize(param1, param2, item);
            return item;
        }

        protected virtual void Reinitialize(TParam1 param1, TParam2 param2, TValue item)
        {
        }
    }

    public class PoolableMemoryPool<TParam1, TParam2, TValue> : MemoryPool<TParam1, TParam2, TValue>
        where TValue : IPoolable<TParam1, TParam2>
    {
        protected override void OnDespawned(TValue item)
        {
            item.OnDespawned();
        }

        protected override void Reinitialize(TParam1 param1, TParam2 param2, TValue item)
        {
            item.OnSpawned(param1, param2);
        }
    }


    public interface IPoolable<TParam1, TParam2, TParam3>
    {
        void OnSpawned(TParam1 param1, TParam2 param2, TParam3 param3);
        void OnDespawned();
    }

    public interface IMemoryPool<TParam1, TParam2, TParam3, TValue> : IDespawnableMemoryPool<TValue>
    {
        TValue Spawn(TParam1 param1, TParam2 param2, TParam3 param3);
    }

    public class MemoryPool<TParam1, TParam2, TParam3, TValue> : MemoryPoolBase<TValue>, IMemoryPool<TParam1, TParam2, TParam3, TValue>
    {
        public TValue Spawn(TParam1 param1, TParam2 param2, TParam3 param3)
        {
            var item = GetInternal();
            Reinitialize(param1, param2, param3, item);
            return item;
        }

        protected virtual void Reinitialize(TParam1 param1, TParam2 param2, TParam3 param3, TValue item)
        {
        }
    }

    public class PoolableMemoryPool<TParam1, TParam2, TParam3, TValue> : MemoryPool<TParam1, TParam2, TParam3, TValue>
        where TValue : IPoolable<TParam1, TParam2, TParam3>
    {
        protected override void OnDespawned(TValue item)
        {
            item.OnDespawned();
        }

        protected override void Reinitialize(TParam1 param1, TParam2 param2, TParam3 param3, TValue item)
        {
            item.OnSpawned(param1, param2, param3);
        }
    }


    public interface IPoolable<TParam1, TParam2, TParam3, TParam4>
    {
        void OnSpawned(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4);
        void OnDespawned();
    }

    public interface IMemoryPool<TParam1, TParam2, TParam3, TParam4, TValue> : IDespawnableMemoryPool<TValue>
    {
        TValue Spawn(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4);
    }

    public class MemoryPool<TParam1, TParam2, TParam3, TParam4, TValue> : MemoryPoolBase<TValue>, IMemoryPool<TParam1, TParam2, TParam3, TParam4, TValue>
    {
        public TValue Spawn(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4)
        {
            var item = GetInternal();
            Reinitialize(param1, param2, param3, param4, item);
            return item;
        }

        protected virtual void Reinitialize(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TValue item)
        {
        }
    }

    public class PoolableMemoryPool<TParam1, TParam2, TParam3, TParam4, TValue> : MemoryPool<TParam1, TParam2, TParam3, TParam4, TValue>
        where TValue : IPoolable<TParam1, TParam2, TParam3, TParam4>
    {
        protected override void OnDespawned(TValue item)
        {
            item.OnDespawned();
        }

        protected override void Reinitialize(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TValue item)
        {
            item.OnSpawned(param1, param2, param3, param4);
        }
    }


    public interface IPoolable<TParam1, TParam2, TParam3, TParam4, TParam5>
    {
        void OnSpawned(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5);
        void OnDespawned();
    }

    public interface IMemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TValue> : IDespawnableMemoryPool<TValue>
    {
        TValue Spawn(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5);
    }

    public class MemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TValue> : MemoryPoolBase<TValue>, IMemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TValue>
    {
        public TValue Spawn(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5)
        {
            var item = GetInternal();
            Reinitialize(param1, param2, param3, param4, param5, item);
            return item;
        }

        protected virtual void Reinitialize(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TValue item)
        {
        }
    }

    public class PoolableMemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TValue> : MemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TValue>
        where TValue : IPoolable<TParam1, TParam2, TParam3, TParam4, TParam5>
    {
        protected override void OnDespawned(TValue item)
        {
            item.OnDespawned();
        }

        protected override void Reinitialize(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TValue item)
        {
            item.OnSpawned(param1, param2, param3, param4, param5);
        }
    }


    public interface IPoolable<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6>
    {
        void OnSpawned(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6);
        void OnDespawned();
    }

    public interface IMemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue> : IDespawnableMemoryPool<TValue>
    {
        TValue Spawn(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6);
    }

    public class MemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue> : MemoryPoolBase<TValue>, IMemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue>
    {
        public TValue Spawn(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6)
        {
            var item = GetInternal();
            Reinitialize(param1, param2, param3, param4, param5, param6, item);
            return item;
        }

        protected virtual void Reinitialize(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6, TValue item)
        {
        }
    }

    public class PoolableMemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue> : MemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue>
        where TValue : IPoolable<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6>
    {
        protected override void OnDespawned(TValue item)
        {
            item.OnDespawned();
        }

        protected override void Reinitialize(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6, TValue item)
        {
            item.OnSpawned(param1, param2, param3, param4, param5, param6);
        }
    }


    public interface IPoolable<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TParam7>
    {
        void OnSpawned(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6, TParam7 param7);
        void OnDespawned();
    }

    public interface IMemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TParam7, TValue> : IDespawnableMemoryPool<TValue>
    {
        TValue Spawn(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6, TParam7 param7);
    }

    public class MemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TParam7, TValue> : MemoryPoolBase<TValue>, IMemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TParam7, TValue>
    {
        public TValue Spawn(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6, TParam7 param7)
        {
            var item = GetInternal();
            Reinitialize(param1, param2, param3, param4, param5, param6, param7, item);
            return item;
        }

        protected virtual void Reinitialize(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6, TParam7 param7, TValue item)
        {
        }
    }

    public class PoolableMemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TParam7, TValue> : MemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TParam7, TValue>
        where TValue : IPoolable<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TParam7>
    {
        protected override void OnDespawned(TValue item)
        {
            item.OnDespawned();
        }

        protected override void Reinitialize(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6, TParam7 param7, TValue item)
        {
            item.OnSpawned(param1, param2, param3, param4, param5, param6, param7);
        }
    }


    public interface IPoolable<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TParam7, TParam8>
    {
        void OnSpawned(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6, TParam7 param7, TParam8 param8);
        void OnDespawned();
    }

    public interface IMemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TParam7, TParam8, TValue> : IDespawnableMemoryPool<TValue>
    {
        TValue Spawn(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6, TParam7 param7, TParam8 param8);
    }

    public class MemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TParam7, TParam8, TValue> : MemoryPoolBase<TValue>, IMemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TParam7, TParam8, TValue>
    {
        public TValue Spawn(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6, TParam7 param7, TParam8 param8)
        {
            var item = GetInternal();
            Reinitialize(param1, param2, param3, param4, param5, param6, param7, param8, item);
            return item;
        }

        protected virtual void Reinitialize(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6, TParam7 param7, TParam8 param8, TValue item)
        {
        }
    }

    public class PoolableMemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TParam7, TParam8, TValue> : MemoryPool<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TParam7, TParam8, TValue>
        where TValue : IPoolable<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TParam7, TParam8>
    {
        protected override void OnDespawned(TValue item)
        {
            item.OnDespawned();
        }

        protected override void Reinitialize(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6, TParam7 param7, TParam8 param8, TValue item)
        {
            item.OnSpawned(param1, param2, param3, param4, param5, param6, param7, param8);
        }
    }


    public class MonoMemoryPool<TValue> : MemoryPool<TValue>
        where TValue : Component
    {
        Transform _originalParent;

        protected override void OnCreated(TValue item)
        {
            item.gameObject.SetActive(false);
            _originalParent = item.transform.parent;
        }

        protected override void OnDestroyed(TValue item)
        {
            UnityEngine.Object.Destroy(item.gameObject);
        }

        protected override void OnSpawned(TValue item)
        {
            item.gameObject.SetActive(true);
        }

        protected override void OnDespawned(TValue item)
        {
            item.gameObject.SetActive(false);
            if (item.transform.parent != _originalParent)
            {
                item.transform.SetParent(_originalParent, false);
            }
        }
    }


    public class MonoMemoryPool<TParam1, TValue> : MemoryPool<TParam1, TValue>
        where TValue : Component
    {
        Transform _originalParent;

        protected override void OnCreated(TValue item)
        {
            item.gameObject.SetActive(false);
            _originalParent = item.transform.parent;
        }

        protected override void OnDestroyed(TValue item)
        {
            UnityEngine.Object.Destroy(item.gameObject);
        }

        protected override void OnSpawned(TValue item)
        {
            item.gameObject.SetActive(true);
        }

        protected override void OnDespawned(TValue item)
        {
            item.gameObject.SetActive(false);
            if (item.transform.parent != _originalParent)
            {
                item.transform.SetParent(_originalParent, false);
            }
        }
    }


    public class StaticMemoryPool<TValue>
        where TValue : class, new()
    {
        readonly Stack<TValue> _inactive = new Stack<TValue>();
        readonly Action<TValue> _onSpawnMethod;
        readonly Action<TValue> _onDespawnedMethod;

        public StaticMemoryPool(Action<TValue> onSpawnMethod = null, Action<TValue> onDespawnedMethod = null)
        {
            _onSpawnMethod = onSpawnMethod;
            _onDespawnedMethod = onDespawnedMethod;
        }

        public TValue Spawn()
        {
            var item = _inactive.Count > 0 ? _inactive.Pop() : new TValue();
            _onSpawnMethod?.Invoke(item);
            return item;
        }

        public void Despawn(TValue item)
        {
            if (_inactive.Contains(item))
            {
                throw new ZenjectException("Tried to return an item to the static pool of '" + typeof(TValue) + "' twice");
            }
            _onDespawnedMethod?.Invoke(item);
            _inactive.Push(item);
        }
    }


    public class StaticMemoryPool<TParam1, TValue>
        where TValue : class, new()
    {
        readonly Stack<TValue> _inactive = new Stack<TValue>();
        readonly Action<TParam1, TValue> _onSpawnMethod;
        readonly Action<TValue> _onDespawnedMethod;

        public StaticMemoryPool(Action<TParam1, TValue> onSpawnMethod = null, Action<TValue> onDespawnedMethod = null)
        {
            _onSpawnMethod = onSpawnMethod;
            _onDespawnedMethod = onDespawnedMethod;
        }

        public TValue Spawn(TParam1 param1)
        {
            var item = _inactive.Count > 0 ? _inactive.Pop() : new TValue();
            _onSpawnMethod?.Invoke(param1, item);
            return item;
        }

        public void Despawn(TValue item)
        {
            if (_inactive.Contains(item))
            {
                throw new ZenjectException("Tried to return an item to the static pool of '" + typeof(TValue) + "' twice");
            }
            _onDespawnedMethod?.Invoke(item);
            _inactive.Push(item);
        }
    }


    public class StaticMemoryPool<TParam1, TParam2, TValue>
        where TValue : class, new()
    {
        readonly Stack<TValue> _inactive = new Stack<TValue>();
        readonly Action<TParam1, TParam2, TValue> _onSpawnMethod;
        readonly Action<TValue> _onDespawnedMethod;

        public StaticMemoryPool(Action<TParam1, TParam2, TValue> onSpawnMethod = null, Action<TValue> onDespawnedMethod = null)
        {
            _onSpawnMethod = onSpawnMethod;
            _onDespawnedMethod = onDespawnedMethod;
        }

        public TValue Spawn(TParam1 param1, TParam2 param2)
        {
            var item = _inactive.Count > 0 ? _inactive.Pop() : new TValue();
            _onSpawnMethod?.Invoke(param1, param2, item);
            return item;
        }

        public void Despawn(TValue item)
        {
            if (_inactive.Contains(item))
            {
                throw new ZenjectException("Tried to return an item to the static pool of '" + typeof(TValue) + "' twice");
            }
            _onDespawnedMethod?.Invoke(item);
            _inactive.Push(item);
        }
    }


    public class StaticMemoryPool<TParam1, TParam2, TParam3, TValue>
        where TValue : class, new()
    {
        readonly Stack<TValue> _inactive = new Stack<TValue>();
        readonly Action<TParam1, TParam2, TParam3, TValue> _onSpawnMethod;
        readonly Action<TValue> _onDespawnedMethod;

        public StaticMemoryPool(Action<TParam1, TParam2, TParam3, TValue> onSpawnMethod = null, Action<TValue> onDespawnedMethod = null)
        {
            _onSpawnMethod = onSpawnMethod;
            _onDespawnedMethod = onDespawnedMethod;
        }

        public TValue Spawn(TParam1 param1, TParam2 param2, TParam3 param3)
        {
            var item = _inactive.Count > 0 ? _inactive.Pop() : new TValue();
            _onSpawnMethod?.Invoke(param1, param2, param3, item);
            return item;
        }

        public void Despawn(TValue item)
        {
            if (_inactive.Contains(item))
            {
                throw new ZenjectException("Tried to return an item to the static pool of '" + typeof(TValue) + "' twice");
            }
            _onDespawnedMethod?.Invoke(item);
            _inactive.Push(item);
        }
    }


    public class MemoryPoolBinder<TContract> : FactoryFromBinder<TContract>
    {
        internal MemoryPoolBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public MemoryPoolBinder<TContract> WithId(object identifier)
        {
            Binding.Id = identifier;
            return this;
        }

        /// <summary>
        /// This is the only size setting in this stub. Zenject's pool binder also offers a maximum
        /// size, a fixed size and a choice of expand method.
        /// </summary>
        public MemoryPoolBinder<TContract> WithInitialSize(int size)
        {
            Info.InitialSize = size;
            return this;
        }

        public MemoryPoolBinder<TContract> WithFactoryArguments(params object[] args)
        {
            Info.FactoryArguments.AddRange(InjectUtil.CreateArgList(args));
            return this;
        }

        public FactoryFromBinder<TConcrete> To<TConcrete>()
            where TConcrete : TContract
        {
            Info.ConcreteType = typeof(TConcrete);
            return new FactoryFromBinder<TConcrete>(Binding, Info);
        }

        public FactoryFromBinder<TContract> To(Type concreteType)
        {
            Info.ConcreteType = concreteType;
            return this;
        }
    }

    public partial class DiContainer
    {
        public MemoryPoolBinder<TItemContract> BindMemoryPool<TItemContract, TPool>()
            where TPool : IMemoryPool
        {
            return BindMemoryPoolCustomInterface<TItemContract, TPool, TPool>(false);
        }

        public MemoryPoolBinder<TItemContract> BindMemoryPoolCustomInterface<TItemContract, TPoolConcrete, TPoolContract>(
            bool includeConcreteType = false)
            where TPoolConcrete : TPoolContract, IMemoryPool
        {
            var info = new FactoryInfo { ValueType = typeof(TItemContract) };
            // The pool is bound only under its contract, plus the concrete type when asked for.
            // Zenject also binds every pool as IMemoryPool, so a request for all IMemoryPool
            // instances does not find pools bound here.
            var contracts = new List<Type> { typeof(TPoolContract) };
            if (includeConcreteType && typeof(TPoolConcrete) != typeof(TPoolContract))
            {
                contracts.Add(typeof(TPoolConcrete));
            }
            var binding = AddBinding(contracts);
            binding.Scope = ScopeTypes.Cached;
            binding.Creator = (container, context, concrete) =>
            {
                var pool = (IPoolSetup)container.InstantiateInternal(typeof(TPoolConcrete),
                    new List<TypeValuePair>(info.FactoryArguments), context,
                    o => ((IPoolSetup)o).Setup(container, info));
                pool.Prefill();
                return pool;
            };
            return new MemoryPoolBinder<TItemContract>(binding, info);
        }
    }
}
