/*
 * Makes UniRx observables awaitable. The awaiter completes with the first emitted value and faults
 * with the stream's error. It faults with InvalidOperationException if the stream completes
 * without a value. Each path disposes the subscription.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using UniRx;

public static class UnirxAwaitExtensions
{
    public static TaskAwaiter<T> GetAwaiter<T>(this UniRx.IObservableRx<T> stream)
    {
        var tcs = new TaskCompletionSource<T>();

        IDisposable subscription = null;

        subscription = stream.Subscribe(
            x =>
            {
                // Here subscription is still null if the stream signals during Subscribe itself;
                // disposal is then left to the check after subscribing.
                if (subscription != null)
                {
                    subscription.Dispose();
                }
                // TrySetResult ignores signals after the task has completed, e.g. a completion
                // that follows the first value.
                tcs.TrySetResult(x);
            },
            ex =>
            {
                if (subscription != null)
                {
                    subscription.Dispose();
                }
                tcs.TrySetException(ex);
            },
            () =>
            {
                if (subscription != null)
                {
                    subscription.Dispose();
                }
                tcs.TrySetException(new InvalidOperationException("Sequence contains no elements."));
            });

        // The stream may have fired synchronously while subscribing
        if (tcs.Task.IsCompleted)
        {
            subscription.Dispose();
        }

        return tcs.Task.GetAwaiter();
    }
}
