using System;
using System.Collections.Generic;
using ModestTree;
using Zenject;

namespace ModestTree.Util
{
    // Note: This has been replaced by the IMemoryPool response interfaces included with Zenject
    public class PoolableManagerOld : IDisposable
    {
        readonly List<IPoolable> _poolables;

        bool _isSpawned = false;

        /// <summary>
        /// Takes only the poolables bound locally in this container, not those of parent
        /// containers.
        /// </summary>
        public PoolableManagerOld([InjectLocal] List<IPoolable> poolables)
        {
            _poolables = poolables;
        }

        public bool IsSpawned
        {
            get
            {
                return _isSpawned;
            }
        }

        public void Dispose()
        {
            // A spawned item is despawned on disposal so its poolables get OnDespawned before
            // teardown.
            if (_isSpawned)
            {
                TriggerDespawn();
            }
        }

        // Called when a pool item is removed from the pool
        // This could either be a new item being created, or a despawned item becouse active
        public void TriggerSpawn()
        {
            // Spawning twice without a despawn in between fails this assertion.
            Assert.That(!_isSpawned);
            _isSpawned = true;

            for (int i = 0; i < _poolables.Count; i++)
            {
                _poolables[i].OnSpawned();
            }
        }

        // Called when a pool item is returned to the pool
        public void TriggerDespawn()
        {
            // Despawning an item that is not spawned fails this assertion.
            Assert.That(_isSpawned);
            _isSpawned = false;

            for (int i = 0; i < _poolables.Count; i++)
            {
                _poolables[i].OnDespawned();
            }
        }
    }
}
