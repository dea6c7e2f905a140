/*
 * Zenject memory pools for Component items that keep idle items under one shared transform,
 * injected with the id MemoryPoolInactiveRoot. A freshly created item and every despawned item are
 * parented to that root. On spawn, after the base pool has reinitialized the item, an assert
 * requires it to have left the root. The three classes differ only in how many spawn parameters
 * they pass through to the base pool.
 */
using UnityEngine;
using Zenject;
using ModestTree;

namespace ModestTree.Mellevo
{
    public class GameObjectMemoryPool<TValue> : PoolableMemoryPool<TValue>
        where TValue : Component, IPoolable
    {
        /// <summary>
        /// Parent for every item not currently spawned; set once by injection before the pool
        /// creates items.
        /// </summary>
        Transform _inactiveRoot;

        [Inject]
        public void Construct([Inject(Id = "MemoryPoolInactiveRoot")] Transform inactiveRoot)
        {
            _inactiveRoot = inactiveRoot;
        }

        protected override void OnCreated(TValue item)
        {
            base.OnCreated(item);
            // New items start out parked under the inactive root, like despawned ones.
            item.transform.SetParent(_inactiveRoot);
        }

        protected override void Reinitialize(TValue item)
        {
            base.Reinitialize(item);
            // By this point the base reinitialization must have moved the item out from under the
            // inactive root; if it is still there the assert fails.
            Assert.IsNotEqual(item.transform.parent, _inactiveRoot);
        }

        protected override void OnDespawned(TValue item)
        {
            // An item being despawned must not already sit under the inactive root, otherwise the
            // assert fails.
            Assert.IsNotEqual(item.transform.parent, _inactiveRoot);
            base.OnDespawned(item);
            // Reparenting comes after the base despawn handling, so the item stays under the root
            // until it is spawned again.
            item.transform.SetParent(_inactiveRoot);
        }
    }

    /// <summary>
    /// Same parenting rules as the parameterless pool, with one spawn parameter forwarded to the
    /// base Reinitialize.
    /// </summary>
    public class GameObjectMemoryPool<TParam1, TValue> : PoolableMemoryPool<TParam1, TValue>
        where TValue : Component, IPoolable<TParam1>
    {
        Transform _inactiveRoot;

        [Inject]
        public void Construct([Inject(Id = "MemoryPoolInactiveRoot")] Transform inactiveRoot)
        {
            _inactiveRoot = inactiveRoot;
        }

        protected override void OnCreated(TValue item)
        {
            base.OnCreated(item);
            item.transform.SetParent(_inactiveRoot);
        }

        protected override void Reinitialize(TParam1 param1, TValue item)
        {
            base.Reinitialize(param1, item);
            Assert.IsNotEqual(item.transform.parent, _inactiveRoot);
        }

        protected override void OnDespawned(TValue item)
        {
            Assert.IsNotEqual(item.transform.parent, _inactiveRoot);
            base.OnDespawned(item);
            item.transform.SetParent(_inactiveRoot);
        }
    }

    /// <summary>
    /// Same parenting rules again, with two spawn parameters forwarded.
    /// </summary>
    public class GameObjectMemoryPool<TParam1, TParam2, TValue> : PoolableMemoryPool<TParam1, TParam2, TValue>
        where TValue : Component, IPoolable<TParam1, TParam2>
    {
        Transform _inactiveRoot;

        [Inject]
        public void Construct([Inject(Id = "MemoryPoolInactiveRoot")] Transform inactiveRoot)
        {
            _inactiveRoot = inactiveRoot;
        }

        protected override void OnCreated(TValue item)
        {
            base.OnCreated(item);
            item.transform.SetParent(_inactiveRoot);
        }

        protected override void Reinitialize(TParam1 param1, TParam2 param2, TValue item)
        {
            base.Reinitialize(param1, param2, item);
            Assert.IsNotEqual(item.transform.parent, _inactiveRoot);
        }

        protected override void OnDespawned(TValue item)
        {
            Assert.IsNotEqual(item.transform.parent, _inactiveRoot);
            base.OnDespawned(item);
            item.transform.SetParent(_inactiveRoot);
        }
    }
}
