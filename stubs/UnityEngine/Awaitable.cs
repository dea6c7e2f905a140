// Stand-in of the game engine's Awaitable: waits that async code awaits. The wait is real time;
// the awaiting code resumes on its own synchronization context (the player loop's, when it has one).
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Awaitable
    {
        public static Task WaitForSecondsAsync(float seconds, CancellationToken cancellationToken = default)
        {
            return Task.Delay(System.TimeSpan.FromSeconds(seconds), cancellationToken);
        }
    }
}
