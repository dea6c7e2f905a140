using System.Threading.Tasks;

namespace ModestTree.Util
{
    public static class AsyncUtil
    {
        /// <summary>
        /// The first of the tasks to finish; the caller compares it with each task it passed.
        /// </summary>
        public static Task<Task> WhenAny(params Task[] tasks)
        {
            return Task.WhenAny(tasks);
        }
    }
}
