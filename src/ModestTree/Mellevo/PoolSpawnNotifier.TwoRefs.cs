/*
 * Tracks whether a pooled object is spawned and keeps two injected Ref holders in step with that
 * state. TriggerSpawn fills both holders and then notifies the PoolableManager. TriggerDespawn
 * notifies first and then clears them, and Dispose despawns only when the object is still spawned.
 * Construct must run before either trigger.
 */
using Zenject;
using ModestTree;

namespace ModestTree.Mellevo
{
    // This is meant to be used with Zenject PoolableMemoryPool classes
    public class PoolSpawnNotifier<TRef1, TRef2> : System.IDisposable
        where TRef1 : class
        where TRef2 : class
    {
        PoolableManager _poolManager;
        Ref<TRef1> _r1;
        Ref<TRef2> _r2;
        bool _isSpawned;

        [Inject]
        public void Construct(Ref<TRef1> r1, Ref<TRef2> r2, PoolableManager poolManager)
        {
            _poolManager = poolManager;
            _r1 = r1;
            _r2 = r2;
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
            // Despawn listeners notified here can still read both references, because they are
            // nulled only afterwards.
            _poolManager.TriggerOnDespawned();

            _r1.Value = null;
            _r2.Value = null;
        }

        public void TriggerSpawn(TRef1 r1, TRef2 r2)
        {
            Assert.That(!_isSpawned);
            Assert.IsNotNull(r1);
            Assert.IsNotNull(r2);

            _isSpawned = true;

            _r1.Value = r1;
            _r2.Value = r2;

            // Notification comes last, so spawn listeners already see the new values in both Refs.
            _poolManager.TriggerOnSpawned();
        }
    }
}
