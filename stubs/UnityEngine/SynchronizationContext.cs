// Stand-in of the game engine's main-thread synchronization context: the player loop installs it on
// the thread that runs frames, so `await` continuations come back to that thread and run in the frame.
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine
{
    internal sealed class PlayerLoopSynchronizationContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> _posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => _posted.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (PlayerLoop.OnLoopThread)
            {
                d(state);
                return;
            }
            using var done = new ManualResetEventSlim();
            _posted.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        // Runs what was posted before this call; what those post in turn waits for the next frame.
        internal void RunPosted()
        {
            for (var count = _posted.Count; count > 0 && _posted.TryDequeue(out var item); count--)
            {
                try
                {
                    item.callback(item.state);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
