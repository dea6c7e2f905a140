using System;
using System.Threading.Tasks;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Runs a task from a menu item without awaiting it; a failure is written to the log instead
    /// of being lost with the task.
    /// </summary>
    public static class TaskWrapErrorsExtensions
    {
        public static async void WrapErrors(this Task task)
        {
            try
            {
                await task;
            }
            catch (Exception e)
            {
                Log.ErrorException(e);
            }
        }
    }
}
