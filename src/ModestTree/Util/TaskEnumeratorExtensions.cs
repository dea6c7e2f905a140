using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ModestTree.Util
{
    /// <summary>
    /// Lets a coroutine wait on a task: the enumerator waits a step while the task runs, then
    /// rethrows its error or, for a task with a result, yields the result last.
    /// </summary>
    public static class TaskEnumeratorExtensions
    {
        public static IEnumerator AsIEnumerator(this Task task)
        {
            while (!task.IsCompleted)
            {
                yield return null;
            }

            task.GetAwaiter().GetResult();
        }

        public static IEnumerator<T> AsIEnumerator<T>(this Task<T> task)
        {
            while (!task.IsCompleted)
            {
                yield return default(T);
            }

            yield return task.GetAwaiter().GetResult();
        }
    }
}
