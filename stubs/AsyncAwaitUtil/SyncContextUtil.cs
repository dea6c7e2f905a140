// Stand-in of the engine add-on for async/await, namespace
// UnityAsyncAwaitUtil: the player loop's synchronization context. Where the engine's player loop
// thread has a synchronization context when Install runs, that one is used; else work posted to it
// runs in the next update of the add-on's runner object (AsyncCoroutineRunner).
using System.Threading;
using UnityEngine;

namespace UnityAsyncAwaitUtil
{
    public static class SyncContextUtil
    {
        static SynchronizationContext _context;

        /// <summary>
        /// Runs on the player loop's thread before the first scene loads (else on the first use of
        /// the context, which then has to be on that thread).
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Install()
        {
            _context = SynchronizationContext.Current ?? new PlayerLoopSynchronizationContext();
            AsyncCoroutineRunner.EnsureCreated();
        }

        public static SynchronizationContext UnitySynchronizationContext
        {
            get
            {
                if (_context == null)
                {
                    Install();
                }
                return _context;
            }
        }

        public static void PostToUnity(SendOrPostCallback callback, object state)
        {
            UnitySynchronizationContext.Post(callback, state);
        }

        class PlayerLoopSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                AsyncCoroutineRunner.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (AsyncCoroutineRunner.OnPlayerLoopThread)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    AsyncCoroutineRunner.Post(() =>
                    {
                        try
                        {
                            d(state);
                        }
                        finally
                        {
                            done.Set();
                        }
                    });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}
