using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    // Modifies PoolableMemoryPool so that objects are always grouped under the inactive root when not
    // being used
    public class GameObjectMemoryPool<TValue> : PoolableMemoryPool<TValue>
        where TValue : Component, IPoolable
    {
        /// <summary>
        /// Idle items are kept under this transform; a live item must be moved elsewhere by whoever
        /// spawns it.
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

            // Fresh instances start parented under the inactive root, just as despawned ones are.
            item.transform.SetParent(_inactiveRoot);
        }

        protected override void Reinitialize(TValue item)
        {
            base.Reinitialize(item);

            // This assert saves a lot of debugging time by forcing the user to do this themselves
            // The alternative would be to add the item back to the _inactiveRoot, but that seems
            // to not be what the user wants, and could be unexpected behaviour
            Assert.IsNotEqual(item.transform.parent, _inactiveRoot);
        }

        protected override void OnDespawned(TValue item)
        {
            // A despawned item must still be outside the inactive root; the check runs before the
            // base despawn so the failure is reported on the call that caused it.
            Assert.IsNotEqual(item.transform.parent, _inactiveRoot);

            base.OnDespawned(item);
            // Reparenting after the base despawn returns the item to the inactive group.
            item.transform.SetParent(_inactiveRoot);
        }
    }

    public class GameObjectMemoryPool<TParam1, TValue> : PoolableMemoryPool<TParam1, TValue>
        where TValue : Component, IPoolable<TParam1>
    {
        /// <summary>
        /// Same rules as the parameterless pool, with one spawn parameter.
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

            item.transform.SetParent(_inactiveRoot);
        }

        protected override void Reinitialize(TParam1 param1, TValue item)
        {
            base.Reinitialize(param1, item);

            // This assert saves a lot of debugging time by forcing the user to do this themselves
            // The alternative would be to add the item back to the _inactiveRoot, but that seems
            // to not be what the user wants, and could be unexpected behaviour
            Assert.IsNotEqual(item.transform.parent, _inactiveRoot);
        }

        protected override void OnDespawned(TValue item)
        {
            // Checked before the base despawn so the failing call is reported.
            Assert.IsNotEqual(item.transform.parent, _inactiveRoot);

            base.OnDespawned(item);
            item.transform.SetParent(_inactiveRoot);
        }
    }

    public class GameObjectMemoryPool<TParam1, TParam2, TValue> 
        : PoolableMemoryPool<TParam1, TParam2, TValue> where TValue : Component, IPoolable<TParam1, TParam2>
    {
        /// <summary>
        /// Same rules as the parameterless pool, with two spawn parameters.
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

            item.transform.SetParent(_inactiveRoot);
        }

        protected override void Reinitialize(TParam1 param1, TParam2 param2, TValue item)
        {
            base.Reinitialize(param1, param2, item);

            // This assert saves a lot of debugging time by forcing the user to do this themselves
            // The alternative would be to add the item back to the _inactiveRoot, but that seems
            // to not be what the user wants, and could be unexpected behaviour
            Assert.IsNotEqual(item.transform.parent, _inactiveRoot);
        }

        protected override void OnDespawned(TValue item)
        {
            // Checked before the base despawn so the failing call is reported.
            Assert.IsNotEqual(item.transform.parent, _inactiveRoot);

            base.OnDespawned(item);
            item.transform.SetParent(_inactiveRoot);
        }
    }
}
