using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Util
{
    public static class CancellationTokenExtensions
    {
        /// <summary>
        /// Whether the work the token belongs to was called off.
        /// </summary>
        public static bool IsInterrupted(this CancellationToken token) => token.IsCancellationRequested;

        /// <summary>
        /// A task that runs until the token is cancelled and then completes normally, so a
        /// progress shown for it ends without an error.
        /// </summary>
        public static Task AsTask(this CancellationToken token)
        {
            var completion = new TaskCompletionSource<bool>();
            token.Register(() => completion.TrySetResult(true));
            return completion.Task;
        }
    }
}
