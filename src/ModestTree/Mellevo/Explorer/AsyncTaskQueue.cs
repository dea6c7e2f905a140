using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    // Executes tasks asynchronously but limits the number of concurrently
    // running threads to some given value (in the constructor)
    public class AsyncTaskQueue
    {
        readonly int _parallel;
        readonly Queue<Func<Task>> _taskQueue = new Queue<Func<Task>>();
        /// <summary>
        /// Running tasks are keyed by a fresh GUID string so each one can remove itself when it
        /// finishes.
        /// </summary>
        readonly Dictionary<string, Task> _runningTasks = new Dictionary<string, Task>();
        /// <summary>
        /// Cancelled entries stay in the queue and are only skipped when they are dequeued.
        /// </summary>
        readonly HashSet<Func<Task>> _canceledTasks = new HashSet<Func<Task>>();
        const bool _debugTaskQueue = false;

        public AsyncTaskQueue(int parallel)
        {
            _parallel = parallel;
        }

        public Task AddTaskToQueue(Func<Task> task, CancellationToken cancelToken)
        {
            // The task returned to the caller completes with true even when the queued work
            // faults, so errors reach only the log.
            var wrappingTask = new TaskCompletionSource<bool>();

            lock (_taskQueue)
            {
                // Throw immediately if cancelled
                cancelToken.ThrowIfCancellationRequested();

                Func<Task> asyncTask = async () =>
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        wrappingTask.TrySetCanceled();
                        return;
                    }

                    try
                    {
                        await task();
                    }
                    finally
                    {
                        wrappingTask.SetResult(true);
                    }

                    // NOTE: Do not get the result of the task here, because we are wrapping it
                    // and if the task faults then ignoring the exception will lead to an
                    // exception saying:
                    //
                    //  "A Task`1's exception(s) were not observed either by Waiting on the Task`1..."
                    //
                    // in a later garbage collection cycle.  By separately retrieving the exception
                    // through Exception below, we ensure it does no trigger this exception
                };

                // Cancellation only marks the entry; work that has already started is not stopped.
                cancelToken.Register(() => RemoveCanceledTask(asyncTask));

                _taskQueue.Enqueue(asyncTask);
            }

            // Called outside the queue lock because RunNextTask takes the running-tasks lock
            // first, then the queue lock; taking them in the other order could deadlock.
            RunNextTask();

            return wrappingTask.Task;
        }

        void RunNextTask()
        {
            lock (_runningTasks)
            {
                // At most one task is started per call, and each continuation calls this again to
                // fill the freed slot.
                if (_runningTasks.Count < _parallel)
                {
                    Func<Task> task = null;
                    lock (_taskQueue)
                    {
                        while (_taskQueue.Count > 0)
                        {
                            task = _taskQueue.Dequeue();

                            if (!_canceledTasks.Contains(task))
                            {
                                break;
                            }

                            // We ran into a canceled task - skip its work and mark the caller's task canceled
                            _canceledTasks.Remove(task);
                            task();
                            task = null;
                        }
                    }

                    if (task != null)
                    {
                        var guid = Guid.NewGuid().ToString();

                        // Continuations run synchronously on the thread that completes the task,
                        // so the next queued task starts without a scheduling gap.
                        var options = TaskContinuationOptions.ExecuteSynchronously;

                        LogDebug("Started task id {0}".Fmt(guid));

                        var nextTask = task()
                            .ContinueWith((completedTask, result) => RemoveCompletedTask(completedTask, guid), null, options)
                            .ContinueWith((completedTask, result) => RunNextTask(), null, options);

                        // If the chain has already completed, its removal has already happened, so
                        // adding it now would leave a stale entry that takes up a slot for good.
                        if (!nextTask.IsCompleted)
                        {
                            _runningTasks.Add(guid, nextTask);
                        }
                    }
                }
            }
        }

        void RemoveCanceledTask(Func<Task> task)
        {
            lock (_taskQueue)
            {
                _canceledTasks.Add(task);
            }
        }

        void RemoveCompletedTask(Task task, string id)
        {
            LogDebug("Finished task id {0}".Fmt(id));

            // Faults are logged here because awaiting the wrapping task never rethrows them.
            if (task.IsFaulted)
            {
                // Shouldn't we rethrow the exceptions here somehow?
                // We can't because they won't get logged by Unity
                LogInternalError("Queued task exception was unhandled:{{{0}}}".Fmt(task.Exception.Flatten().InnerException));
            }
            else if (task.IsCanceled)
            {
                // Do nothing
            }

            lock (_runningTasks)
            {
                _runningTasks.Remove(id);
            }
        }

        void LogDebug(string message)
        {
        }

        [Conditional("DEBUG")]
        void LogInternal(string message)
        {
            Log.Info("[AsyncTaskQueue] " + message);
        }

        void LogInternalError(string message)
        {
            Log.Error("[AsyncTaskQueue] " + message);
        }
    }
}
