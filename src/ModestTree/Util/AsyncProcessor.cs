/*
 * Runs Tasks, polled callbacks and enumerator coroutines cooperatively, stepping each queued item
 * once per Tick and tracking a combined input-block state. Each Process or ProcessAsync overload
 * turns its input into a CoroutineInfo through a matching Setup, and AddProcess queues it in
 * _newWorkers. Tick moves queued items into _workers, AdvanceFrameAll steps each one through
 * AdvanceFrameSingle, and finished items are dropped. Results and failures go to the per-item
 * handlers or to a TaskCompletionSource, which the ProcessAsync overloads return.
 * UpdateOverallBlockMode recomputes BlockMode and StatusTitle from the forced block counters plus
 * every queued or running item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ModestTree;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class AsyncProcessor : ITickable
    {

        /// <summary>
        /// Starts as a no-op lambda, so the event can be raised without a null check.
        /// </summary>
        public event Action<Exception> OnException = (a) => {};

        /// <summary>
        /// Nesting counters for StartBlockMode/EndBlockMode, one per forced mode; each Start must
        /// be matched by one End before that mode stops counting toward BlockMode.
        /// </summary>
        private int _forceBlockInputCount;
        private int _forceBlockInputAndDisplayOverlayCount;

        /// <summary>
        /// Newly added work waits here until the next Tick, so a callback that adds a process while
        /// AdvanceFrameAll walks _workers does not change the list being walked.
        /// </summary>
        readonly List<CoroutineInfo> _newWorkers = new List<CoroutineInfo>();
        /// <summary>
        /// A linked list lets AdvanceFrameAll remove a finished entry through its node while it is
        /// still iterating.
        /// </summary>
        readonly LinkedList<CoroutineInfo> _workers = new LinkedList<CoroutineInfo>();

        [Inject]
        public AsyncProcessor()
        {
            // These defaults match what UpdateOverallBlockMode would write with nothing running:
            // the enum's default value and an empty title.
            BlockMode = new ReactiveProperty<AsyncBlockModes>(AsyncBlockModes.None);
            StatusTitle = new ReactiveProperty<string>("");
        }

        public ReactiveProperty<AsyncBlockModes> BlockMode
        {
            get;
            private set;
        }

        public ReactiveProperty<string> StatusTitle
        {
            get;
            private set;
        }

        public bool IsRunning
        {
            get
            {
                // Counts queued items as well, so it is already true right after a Process call,
                // before the next Tick has promoted the item.
                return _workers.Count > 0 || _newWorkers.Count > 0;
            }
        }

        /// <summary>
        /// Only the first request for a mode (count going 0 to 1) triggers a recompute; further
        /// nested requests only bump the counter. Values other than the two forced modes are
        /// ignored. Example: two BlockInput calls give counts 1 then 2, and only the first
        /// recomputes.
        /// </summary>
        public void StartBlockMode(AsyncBlockModes blockMode)
        {
            if (blockMode == AsyncBlockModes.BlockInputAndDisplayOverlay)
            {
                _forceBlockInputAndDisplayOverlayCount++;

                if (_forceBlockInputAndDisplayOverlayCount == 1)
                {
                    UpdateOverallBlockMode();
                }
            }
            else if (blockMode == AsyncBlockModes.BlockInput)
            {
                _forceBlockInputCount++;
                
                if (_forceBlockInputCount == 1)
                {
                    UpdateOverallBlockMode();
                }
            }
        }

        /// <summary>
        /// Mirror of StartBlockMode: it asserts the counter is positive, decrements it, and
        /// recomputes only when it reaches 0. With count 2, the first End leaves BlockMode
        /// unchanged and the second clears the forced mode.
        /// </summary>
        public void EndBlockMode(AsyncBlockModes blockMode)
        {
            if (blockMode == AsyncBlockModes.BlockInputAndDisplayOverlay)
            {
                Assert.That(_forceBlockInputAndDisplayOverlayCount > 0, "forced block mode not started");

                _forceBlockInputAndDisplayOverlayCount--;

                if (_forceBlockInputAndDisplayOverlayCount == 0)
                {
                    UpdateOverallBlockMode();
                }
            }
            else if (blockMode == AsyncBlockModes.BlockInput)
            {
                Assert.That(_forceBlockInputCount > 0, "forced block mode not started");

                _forceBlockInputCount--;

                if (_forceBlockInputCount == 0)
                {
                    UpdateOverallBlockMode();
                }
            }
        }

        /// <summary>
        /// Queued items are promoted before stepping, so work added before this Tick is stepped in
        /// this same Tick. Items added by callbacks during stepping are promoted afterwards: they
        /// count toward the block state now, but are first stepped next Tick.
        /// </summary>
        public void Tick()
        {
            var anyChanged = false;

            anyChanged |= AddNewWorkers();

            if (_workers.Count > 0)
            {
                anyChanged |= AdvanceFrameAll();
                // New processes might have been added by callbacks
                anyChanged |= AddNewWorkers();
            }

            // A recompute is needed only when items were added or removed; otherwise the block
            // state and title cannot have changed.
            if (anyChanged)
            {
                UpdateOverallBlockMode();
            }
        }

        /// <summary>
        /// Steps every running item once, in insertion order. It returns true if any item finished
        /// and was removed. The first unhandled exception stops the walk, so items after it are not
        /// stepped this Tick.
        /// </summary>
        bool AdvanceFrameAll()
        {
            var anyChanged = false;

            var current = _workers.First;

            while (current != null)
            {
                // Next has to be read before Remove, because removing a node detaches it and its
                // Next becomes null.
                var next = current.Next;

                var currentInfo = current.Value;

                Exception exception;
                var curChanged = AdvanceFrameSingle(currentInfo, out exception);

                if (curChanged)
                {
                    // A finished item is removed before any exception is thrown, so a failed item
                    // does not stay in the list.
                    _workers.Remove(current);
                    anyChanged = true;
                }

                // If there is an unhandled exception, we blow up everything to avoid
                // unexpected behaviour
                if (exception != null)
                {
                    // The throw leaves Tick before its own recompute, so the removal of the failed
                    // item is published here first.
                    UpdateOverallBlockMode();
                    throw new AsyncOperationException(
                        string.Format("unhandled exception during async task started in {0} line {1}",
                            currentInfo.GetFileName(), currentInfo.CallerLineNumber), exception);
                }

                current = next;
            }

            return anyChanged;
        }

        /// <summary>
        /// Returns true when the item is finished: done, canceled, faulted, or thrown. The out
        /// exception is non-null only when the failure reached neither an ExceptionHandler nor a
        /// CompletionSource; AdvanceFrameAll rethrows it. Each case reads only the payload field
        /// matching CoroutineType.
        /// </summary>
        bool AdvanceFrameSingle(CoroutineInfo cur, out Exception exception)
        {
            var completed = false;
            object returnValue = null;
            var handledException = false;

            exception = null;

            switch (cur.CoroutineType)
            {
                case CoroutineTypes.Coroutine:
                {
                    try
                    {
                        // Advances the enumerator by one step; ReturnValue is read only once
                        // IsDone is set.
                        cur.CoRoutine.Pump();

                        if (cur.CoRoutine.IsDone)
                        {
                            returnValue = cur.CoRoutine.ReturnValue;
                            completed = true;
                        }
                    }
                    catch (Exception e)
                    {
                        // A throwing coroutine counts as finished, so it is removed and never
                        // pumped again.
                        completed = true;
                        exception = e;
                    }

                    break;
                }
                case CoroutineTypes.VoidTask:
                {
                    // IsCanceled and IsFaulted are checked before IsCompleted, because IsCompleted
                    // is also true for canceled and faulted tasks. An unfinished task falls
                    // through all three and is polled again next Tick.
                    if (cur.VoidTask.IsCanceled)
                    {
                        // Cancellation is only logged; with no exception set, it then goes down
                        // the normal completion path below with a null result.
                        completed = true;
                        Log.Info("async task started in {0} line {1} has been canceled", cur.GetFileName(), cur.CallerLineNumber);
                    }
                    else if (cur.VoidTask.IsFaulted)
                    {
                        completed = true;
                        // Task.Exception is an AggregateException that wraps the task's actual
                        // failures.
                        exception = cur.VoidTask.Exception;
                    }
                    else if (cur.VoidTask.IsCompleted)
                    {
                        completed = true;
                    }
                    break;
                }
                case CoroutineTypes.ValueTask:
                {
                    if (cur.ValueTask.IsCanceled)
                    {
                        completed = true;
                        Log.Info("async task started in {0} line {1} has been canceled", cur.GetFileName(), cur.CallerLineNumber);
                    }
                    else if (cur.ValueTask.IsFaulted)
                    {
                        completed = true;
                        exception = cur.ValueTask.Exception;
                    }
                    else if (cur.ValueTask.IsCompleted)
                    {
                        completed = true;
                        // Result is read only after the faulted and canceled cases have been
                        // excluded, so it neither blocks nor throws here.
                        returnValue = cur.ValueTask.Result;
                    }
                    break;
                }
                case CoroutineTypes.VoidCallback:
                {
                    try
                    {
                        // Polled once per Tick until it returns true.
                        if (cur.VoidCallback())
                        {
                            completed = true;
                        }
                    }
                    catch (Exception e)
                    {
                        completed = true;
                        exception = e;
                    }
                    break;
                }
                case CoroutineTypes.ValueCallback:
                {
                    try
                    {
                        // returnValue is passed by ref so the callback can supply the value it
                        // produced when it reports completion.
                        if (cur.ValueCallback(ref returnValue))
                        {
                            completed = true;
                        }
                    }
                    catch (Exception e)
                    {
                        completed = true;
                        exception = e;
                    }
                    break;
                }
                default:
                {
                    // Reached for the Invalid tag, meaning a CoroutineInfo that no Setup overload
                    // filled in.
                    throw Assert.CreateException();
                }
            }

            // The exception can go to both an ExceptionHandler and a CompletionSource; either one
            // counts as handling it. Successful completion likewise passes the same returnValue to
            // both CompletedHandler and CompletionSource.
            if (exception != null)
            {
                if (cur.ExceptionHandler != null)
                {
                    cur.ExceptionHandler(exception);
                    handledException = true;
                }

                if (cur.CompletionSource != null)
                {
                    cur.CompletionSource.SetException(exception);
                    handledException = true;
                }
            }
            else if (completed)
            {
                cur.CompletedHandler?.Invoke(returnValue);
                cur.CompletionSource?.SetResult(returnValue);
            }

            if (handledException)
            {
                // Don't pass on the exception to our exception handler below
                exception = null;
            }

            return completed;
        }

        // Optional arguments:
        //  blockMode: specify if and how to block user input during process.  Set
        //      to None to leave input enabled during the process.
        //
        //  statusTitle: specify text to be shown within the Loading UI while
        //      this process is running.

        public void Process(Task task, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            var info = Setup(task, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            AddProcess(info);
        }

        public void Process(Task<object> task, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            var info = Setup(task, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            AddProcess(info);
        }

        public void Process<T>(Task<T> task, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            // Boxes the typed result so the task fits the ValueTask slot. Reading cont.Result on a
            // faulted or canceled source throws inside the continuation, so the wrapper faults in
            // either case.
            var wrappedTask = task.ContinueWith((cont) => (object)cont.Result);

            var info = Setup(wrappedTask, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            AddProcess(info);
        }

        public void Process(ConditionCallback taskCallback, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            var info = Setup(taskCallback, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            AddProcess(info);
        }

        public void Process(EvaluateCallback taskCallback, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            var info = Setup(taskCallback, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            AddProcess(info);
        }

        public void Process<T>(EvaluateCallback<T> taskCallback, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            // Adapts the typed callback to the object-based one. valueStrict is reset to
            // default(T) on every poll and is boxed into value only when the callback reports
            // completion.
            EvaluateCallback wrappedCallback = (ref object value) =>
            {
                T valueStrict = default(T);
                if (taskCallback(ref valueStrict))
                {
                    value = valueStrict;
                    return true;
                }

                return false;
            };

            var info = Setup(wrappedCallback, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            AddProcess(info);
        }

        public void Process(IEnumerator coroutine, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            var info = Setup(coroutine, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            AddProcess(info);
        }

        public void Process<T>(IEnumerator<T> coroutine, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            // IEnumerator<T> is also an IEnumerator, so this resolves to the IEnumerator Setup and
            // the typed overload only changes what callers can pass.
            var info = Setup(coroutine, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            AddProcess(info);
        }

        // In addition to allowing asynchronous execution, these functions wait for
        // completion

        public Task ProcessAsync(Task task, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            var info = Setup(task, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            // Attached before queueing so it is in place when the item is first stepped;
            // AdvanceFrameSingle later completes it with the result or the exception.
            info.CompletionSource = new TaskCompletionSource<object>();

            AddProcess(info);

            return info.CompletionSource.Task;
        }

        public Task<object> ProcessAsync(Task<object> task, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            var info = Setup(task, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            info.CompletionSource = new TaskCompletionSource<object>();

            AddProcess(info);

            return info.CompletionSource.Task;
        }

        public Task<T> ProcessAsync<T>(Task<T> task, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            var wrappedTask = task.ContinueWith((cont) => (object)cont.Result);

            var info = Setup(wrappedTask, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            info.CompletionSource = new TaskCompletionSource<object>();

            AddProcess(info);

            // The object-typed completion is cast back to T in a continuation; a result that is
            // not a T makes the returned task fault.
            return info.CompletionSource.Task.ContinueWith((cont) => (T)cont.Result);
        }

        public Task ProcessAsync(ConditionCallback taskCallback, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            var info = Setup(taskCallback, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            info.CompletionSource = new TaskCompletionSource<object>();

            AddProcess(info);

            return info.CompletionSource.Task;
        }

        public Task<object> ProcessAsync(EvaluateCallback taskCallback, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            var info = Setup(taskCallback, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            info.CompletionSource = new TaskCompletionSource<object>();

            AddProcess(info);

            return info.CompletionSource.Task;
        }

        public Task<T> ProcessAsync<T>(EvaluateCallback<T> taskCallback, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            EvaluateCallback wrappedCallback = (ref object value) =>
            {
                T valueStrict = default(T);
                if (taskCallback(ref valueStrict))
                {
                    value = valueStrict;
                    return true;
                }

                return false;
            };

            var info = Setup(wrappedCallback, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            info.CompletionSource = new TaskCompletionSource<object>();

            AddProcess(info);

            // Same as the typed Process overload: the callback's value is boxed on completion,
            // then cast back to T for the returned task.
            return info.CompletionSource.Task.ContinueWith((cont) => (T)cont.Result);
        }

        public Task ProcessAsync(IEnumerator coroutine, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            var info = Setup(coroutine, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            info.CompletionSource = new TaskCompletionSource<object>();

            AddProcess(info);

            return info.CompletionSource.Task;
        }

        public Task<T> ProcessAsync<T>(IEnumerator<T> coroutine, AsyncBlockModes blockMode = AsyncBlockModes.None, string statusTitle = null, Action<Exception> exceptionHandler = null, Action<object> completedHandler = null, [CallerFilePath] string callerPath = "", [CallerLineNumber] int callerLineNumber = -1)
        {
            var info = Setup(coroutine, blockMode, statusTitle, exceptionHandler, completedHandler, callerPath, callerLineNumber);

            info.CompletionSource = new TaskCompletionSource<object>();

            AddProcess(info);

            return info.CompletionSource.Task.ContinueWith((cont) => (T)cont.Result);
        }

        /// <summary>
        /// Picks the strongest mode from the forced counters and from every running and queued
        /// item, treating a numerically greater enum value as stronger. The title comes from the
        /// strongest item that has a non-null title. Forced counters never supply a title.
        /// </summary>
        void UpdateOverallBlockMode()
        {
            AsyncBlockModes? strongestBlockMode = null;
            AsyncBlockModes? strongestBlockModeForTitle = null;
            string curTitle = null;

            // The overlay counter is checked first, so it wins when both forced modes are active.
            if (_forceBlockInputAndDisplayOverlayCount > 0)
            {
                strongestBlockMode = AsyncBlockModes.BlockInputAndDisplayOverlay;
            }
            else if (_forceBlockInputCount > 0)
            {
                strongestBlockMode = AsyncBlockModes.BlockInput;
            }

            foreach (var worker in _workers)
            {
                // Items can only raise the mode, never lower it. The strict comparison keeps the
                // first item found on ties, and _workers is scanned before _newWorkers.
                if (strongestBlockMode == null || worker.BlockMode > strongestBlockMode)
                {
                    strongestBlockMode = worker.BlockMode;
                }

                if (worker.StatusTitle != null)
                {
                    // Tracked separately from strongestBlockMode, so the title comes from the
                    // strongest titled item even when an untitled item or a forced mode is
                    // stronger. Example: items X (title "a") and Y (title "b") with the same mode
                    // give "a", because X is scanned first.
                    if (strongestBlockModeForTitle == null || worker.BlockMode > strongestBlockModeForTitle)
                    {
                        strongestBlockModeForTitle = worker.BlockMode;
                        curTitle = worker.StatusTitle;
                    }
                }
            }

            foreach (var worker in _newWorkers)
            {
                if (strongestBlockMode == null || worker.BlockMode > strongestBlockMode)
                {
                    strongestBlockMode = worker.BlockMode;
                }

                if (worker.StatusTitle != null)
                {
                    if (strongestBlockModeForTitle == null || worker.BlockMode > strongestBlockModeForTitle)
                    {
                        strongestBlockModeForTitle = worker.BlockMode;
                        curTitle = worker.StatusTitle;
                    }
                }
            }

            // With no forced mode and no items, this falls back to the enum's default value and an
            // empty title.
            BlockMode.Value = strongestBlockMode.GetValueOrDefault();
            StatusTitle.Value = curTitle ?? string.Empty;
        }

        CoroutineInfo Setup(
            Task task, AsyncBlockModes blockMode, string statusTitle, Action<Exception> exceptionHandler, Action<object> completedHandler, string sourcePath, int lineNumber)
        {
            // Each Setup overload sets the CoroutineType tag and the one payload field it names,
            // leaving the other payload fields null; AdvanceFrameSingle relies on that pairing.
            var info = new CoroutineInfo();

            info.CoroutineType = CoroutineTypes.VoidTask;
            info.VoidTask = task;
            info.BlockMode = blockMode;
            info.StatusTitle = statusTitle;
            info.ExceptionHandler = exceptionHandler;
            info.CompletedHandler = completedHandler;
            info.CallerPath = sourcePath;
            info.CallerLineNumber = lineNumber;

            return info;
        }

        CoroutineInfo Setup(
            Task<object> task, AsyncBlockModes blockMode, string statusTitle, Action<Exception> exceptionHandler, Action<object> completedHandler, string sourcePath, int lineNumber)
        {
            var info = new CoroutineInfo();

            info.CoroutineType = CoroutineTypes.ValueTask;
            info.ValueTask = task;
            info.BlockMode = blockMode;
            info.StatusTitle = statusTitle;
            info.ExceptionHandler = exceptionHandler;
            info.CompletedHandler = completedHandler;
            info.CallerPath = sourcePath;
            info.CallerLineNumber = lineNumber;

            return info;
        }

        CoroutineInfo Setup(
            ConditionCallback taskCallback, AsyncBlockModes blockMode, string statusTitle, Action<Exception> exceptionHandler, Action<object> completedHandler, string sourcePath, int lineNumber)
        {
            var info = new CoroutineInfo();

            info.CoroutineType = CoroutineTypes.VoidCallback;
            info.VoidCallback = taskCallback;
            info.BlockMode = blockMode;
            info.StatusTitle = statusTitle;
            info.ExceptionHandler = exceptionHandler;
            info.CompletedHandler = completedHandler;
            info.CallerPath = sourcePath;
            info.CallerLineNumber = lineNumber;

            return info;
        }

        CoroutineInfo Setup(
            EvaluateCallback taskCallback, AsyncBlockModes blockMode, string statusTitle, Action<Exception> exceptionHandler, Action<object> completedHandler, string sourcePath, int lineNumber)
        {
            var info = new CoroutineInfo();

            info.CoroutineType = CoroutineTypes.ValueCallback;
            info.ValueCallback = taskCallback;
            info.BlockMode = blockMode;
            info.StatusTitle = statusTitle;
            info.ExceptionHandler = exceptionHandler;
            info.CompletedHandler = completedHandler;
            info.CallerPath = sourcePath;
            info.CallerLineNumber = lineNumber;

            return info;
        }

        CoroutineInfo Setup(
            IEnumerator process, AsyncBlockModes blockMode, string statusTitle, Action<Exception> exceptionHandler, Action<object> completedHandler, string sourcePath, int lineNumber)
        {
            var info = new CoroutineInfo();

            info.CoroutineType = CoroutineTypes.Coroutine;
            // Wraps the raw enumerator so AdvanceFrameSingle can pump it and read IsDone and
            // ReturnValue.
            info.CoRoutine = new CoRoutine(process);
            info.BlockMode = blockMode;
            info.StatusTitle = statusTitle;
            info.ExceptionHandler = exceptionHandler;
            info.CompletedHandler = completedHandler;
            info.CallerPath = sourcePath;
            info.CallerLineNumber = lineNumber;

            return info;
        }

        /// <summary>
        /// Recomputes right away so the new item's block mode and title take effect before the next
        /// Tick.
        /// </summary>
        void AddProcess(CoroutineInfo info)
        {
            _newWorkers.Add(info);
            UpdateOverallBlockMode();
        }

        // Returns true if there were new workers to add
        bool AddNewWorkers()
        {
            // Measured before Clear so the caller can tell whether any item was added; items keep
            // their queue order at the end of _workers.
            var isAnythingNew = _newWorkers.Count > 0;
            foreach (var worker in _newWorkers)
            {
                _workers.AddLast(worker);
            }
            _newWorkers.Clear();
            return isAnythingNew;
        }

        enum CoroutineTypes
        {
            /// <summary>
            /// The default value of a new CoroutineInfo; it falls to the default branch if it is
            /// ever stepped.
            /// </summary>
            Invalid,
            VoidTask,
            ValueTask,
            VoidCallback,
            ValueCallback,
            Coroutine,
        }

        /// <summary>
        /// Polled once per Tick; returning true marks the work finished.
        /// </summary>
        public delegate bool ConditionCallback();
        /// <summary>
        /// Returning true marks completion, and the value written to result becomes the completion
        /// result.
        /// </summary>
        public delegate bool EvaluateCallback(ref object result);
        public delegate bool EvaluateCallback<T>(ref T result);

        /// <summary>
        /// One record per queued or running item: the CoroutineType tag, exactly one payload field
        /// set by Setup, the handlers, and the caller location used in log and exception messages.
        /// </summary>
        class CoroutineInfo
        {
            public CoroutineTypes CoroutineType;

            public Action<Exception> ExceptionHandler;
            public Action<object> CompletedHandler;
            public string CallerPath;
            public int CallerLineNumber;
            public TaskCompletionSource<object> CompletionSource;

            /// <summary>
            /// Only the file name is used in messages; a caller path that is null or empty is
            /// reported as "unknown source".
            /// </summary>
            public string GetFileName()
            {
                if (!string.IsNullOrEmpty(CallerPath))
                {
                    return Path.GetFileName(CallerPath);
                }
                return "unknown source";
            }

            public string StatusTitle;
            public AsyncBlockModes BlockMode;

            public Task VoidTask;
            public Task<object> ValueTask;
            public ConditionCallback VoidCallback;
            public EvaluateCallback ValueCallback;
            public CoRoutine CoRoutine;
        }

    }
}
