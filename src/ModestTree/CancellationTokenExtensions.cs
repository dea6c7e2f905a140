/*
 * Cancels a CancellationTokenSource and then disposes it in one extension call; cancelling after
 * disposal would throw.
 */
using System.Threading;

namespace ModestTree
{
    public static class CancellationTokenExtensions
    {
        public static void CancelAndDispose(this CancellationTokenSource cancellationTokenSource)
        {
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
        }
    }
}
