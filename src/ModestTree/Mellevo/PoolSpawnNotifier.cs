/*
 * Tracks whether a pooled object is spawned and passes each spawn or despawn on to the injected
 * PoolableManager. Construct must run through injection before either trigger is called. The
 * triggers assert strict alternation, while Dispose despawns only when still spawned, so a second
 * Dispose or a Dispose after a despawn does nothing. The generic variant also fills a shared Ref
 * with the spawn argument and resets it on despawn.
 */
using System;
using ModestTree;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public class PoolSpawnNotifier : IDisposable
    {
        PoolableManager _poolManager;
        bool _isSpawned;

        [Inject]
        public void Construct(PoolableManager poolManager)
        {
            _poolManager = poolManager;
        }

        public bool IsSpawned
        {
            get
            {
                return _isSpawned;
            }
        }

        public virtual void Dispose()
        {
            if (_isSpawned)
            {
                TriggerDespawn();
            }
        }

        public void TriggerDespawn()
        {
            Assert.That(_isSpawned);

            _isSpawned = false;
            _poolManager.TriggerOnDespawned();
        }

        public void TriggerSpawn()
        {
            Assert.That(!_isSpawned);

            _isSpawned = true;
            _poolManager.TriggerOnSpawned();
        }
    }

    public class PoolSpawnNotifier<TRef1> : IDisposable
        where TRef1 : class
    {
        PoolableManager _poolManager;
        ModestTree.Ref<TRef1> _r1;
        bool _isSpawned;

        [Inject]
        public void Construct(ModestTree.Ref<TRef1> r1, PoolableManager poolManager)
        {
            _poolManager = poolManager;
            _r1 = r1;
        }

        public bool IsSpawned
        {
            get
            {
                return _isSpawned;
            }
        }

        public virtual void Dispose()
        {
            if (_isSpawned)
            {
                TriggerDespawn();
            }
        }

        public void TriggerDespawn()
        {
            Assert.That(_isSpawned);

            _isSpawned = false;
            _poolManager.TriggerOnDespawned();
            // The Ref is reset only after TriggerOnDespawned returns, so it still holds the
            // spawned value while that call runs.
            _r1.Value = default(TRef1);
        }

        public void TriggerSpawn(TRef1 r1)
        {
            Assert.That(!_isSpawned);
            Assert.IsNotNull(r1);

            _isSpawned = true;
            // Set before TriggerOnSpawned so the value is already in place during that call.
            _r1.Value = r1;
            _poolManager.TriggerOnSpawned();
        }
    }
}
