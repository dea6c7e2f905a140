/*
 * Converts an observable into a Task by awaiting it, so the Task's result follows the observable's
 * awaiter.
 */
using System.Threading.Tasks;

public static class TaskExtensions
{
    public static async Task<T> AsTask<T>(this UniRx.IObservableRx<T> awaitable)
    {
        return await awaitable;
    }
}
