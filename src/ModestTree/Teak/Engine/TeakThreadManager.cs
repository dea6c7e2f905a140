/*
 * Runs a tree of TeakFork threads cooperatively, one frame at a time, so a host or debugger can
 * control it. LoadProgram sets the runtime, and StartProgram creates the root fork from the
 * runtime's global static initializer. Each frame, BeginNextFrame walks the tree, collects the
 * live forks and disposes finished subtrees. AdvanceTeakExecution then advances each collected
 * fork once, stopping early at breakpoints or unhandled exceptions. Progress, pauses and
 * completion are reported through the Subject streams, and SaveState and RestoreState carry the
 * frame list and run flags through a TeakStateBuffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using Zenject;

namespace ModestTree.Teak.Engine
{
    public class TeakThreadManager : ITeakRestorable
    {
        public IObservableRx<TeakFork> ForkAddedStream { get { return _forkAdded; } }
        public IObservableRx<TeakFork> ForkRemovedStream { get { return _forkRemoved; } }
        public IObservableRx<Unit> ExecutionTickStream { get { return _executionTick; } }
        public IObservableRx<Unit> ExecutionStartedStream { get { return _executionStarted; } }
        public IObservableRx<Unit> ExecutionCompleteStream { get { return _executionComplete; } }
        public IObservableRx<TeakFork> UncaughtExceptionStream { get { return _uncaughtException; } }
        public IObservableRx<BreakpointArgs> CheckBreakpointStream { get { return _checkBreakpoint; } }
        public IObservableRx<Unit> StoppedAtBreakpoint { get { return _stoppedAtBreakpoint; } }

        readonly Subject<TeakFork> _forkAdded = new Subject<TeakFork>();
        readonly Subject<TeakFork> _forkRemoved = new Subject<TeakFork>();
        readonly Subject<Unit> _executionTick = new Subject<Unit>();
        readonly Subject<Unit> _executionStarted = new Subject<Unit>();
        readonly Subject<Unit> _executionComplete = new Subject<Unit>();
        readonly Subject<TeakFork> _uncaughtException = new Subject<TeakFork>();
        readonly BreakpointArgs _breakpointArgs = new BreakpointArgs();
        readonly Subject<BreakpointArgs> _checkBreakpoint = new Subject<BreakpointArgs>();
        readonly Subject<Unit> _stoppedAtBreakpoint = new Subject<Unit>();

        /// <summary>
        /// Forks to advance in the current frame, parents before their children. Each
        /// BeginNextFrame rebuilds this list.
        /// </summary>
        readonly List<TeakFork> _currentFrame = new List<TeakFork>();

        TeakRuntime _runtime;
        TeakFork _rootHandle;
        bool _isRunning;
        /// <summary>
        /// Set when the started event fires and cleared when the complete event fires, so each
        /// event is raised once per run of activity.
        /// </summary>
        bool _isAnyForkRunning;
        bool _isExecutionInitialized;
        bool _isStopQueued;
        /// <summary>
        /// True between frames. A new frame starts only while this is set, so a call that returned
        /// mid-frame resumes at _currentFrameIndex on the next call.
        /// </summary>
        bool _isFrameComplete;
        bool _isAtBreakpoint;
        bool _isAtException;
        bool _isBlockedByUserInput;
        bool _isAutoAdvanceEnabled;
        int _totalFramesCount;
        /// <summary>
        /// Position in _currentFrame. It equals the list's Count once a frame has finished.
        /// </summary>
        int _currentFrameIndex;

        /// <summary>
        /// CheckBreakpoint refills one shared instance for every check, so a subscriber must read
        /// it during the callback and not keep it.
        /// </summary>
        public class BreakpointArgs
        {
            public TeakFork Fork;
            public ISource Source;
            public TeakVm.BreakpointTimings Timing;
            public bool IsStepping;
            public bool IsUsed;

            public void Use()
            {
                IsUsed = true;
            }
        }

        public TeakRuntime Runtime
        {
            get { return _runtime; }
        }

        public TeakFork RootFork
        {
            get { return _rootHandle; }
        }

        /// <summary>
        /// This property will always return the currently executing thread,
        /// even if we are stopped at a breakpoint or a similar blocked point of execution
        /// </summary>
        public TeakFork CurrentThread
        {
            get
            {
                // After a frame finishes, the index has run past the list, so the first fork of
                // that frame is returned instead of null.
                if (_isFrameComplete)
                {
                    if (_currentFrame.Count <= 0)
                        return null;

                    return _currentFrame[0];
                }

                if (_currentFrameIndex >= _currentFrame.Count)
                    return null;

                return _currentFrame[_currentFrameIndex];
            }
        }

        public IReadOnlyList<TeakFork> CurrentFrameThreads
        {
            get { return _currentFrame; }
        }

        public IEnumerable<TeakFork> EnumerateAllThreads()
        {
            // The walk is lazy and breadth-first: the root, then all its children, then all
            // grandchildren.
            if (_rootHandle == null)
                yield break;

            var queue = new Queue<TeakFork>();
            queue.Enqueue(_rootHandle);

            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                yield return cur;

                foreach (var child in cur.Children)
                    queue.Enqueue(child);
            }
        }

        ////// Properties /////

        /// Runtime state tracking

        /// <summary>
        /// Indication of whether the program is being stepped through by the thread manager.
        /// </summary>
        public bool IsRunning
        {
            get { return _isRunning; }
        }

        /// <summary>
        /// If false, each call to AdvanceTeakExecution executes a single frame.
        /// This is useful for debugging.
        /// </summary>
        public bool IsSimulating
        {
            get { return _isAutoAdvanceEnabled; }
            set { _isAutoAdvanceEnabled = value; }
        }

        /// Status reporting (Read-Only)

        public bool HasAnyThreads
        {
            // The root counts only when it has child forks, so a lone root reports false.
            get { return _rootHandle != null && _rootHandle.Children.Count > 0; }
        }

        public bool IsAtBreakpoint
        {
            get { return _isAtBreakpoint; }
        }

        public bool IsBlockedByUserInput
        {
            get { return _isBlockedByUserInput; }
        }

        ////// Public methods //////

        public void HaltProgram()
        {
            _isRunning = false;
        }

        public void ResumeProgram()
        {
            // Has no effect before StartProgram, or after an immediate stop.
            if (!_isExecutionInitialized)
            {
                return;
            }

            _isRunning = true;
        }

        /// <summary>
        /// The program will cease execution after the current thread frame has been completed
        /// </summary>
        /// <param name="immediate">If true, execution is terminated at the end of the current pass instruction</param>
        public void StopProgram(bool immediate)
        {
            if (!_isExecutionInitialized)
                return;

            // An immediate stop clears _isExecutionInitialized, which allows StartProgram again. A
            // queued stop takes effect only at the next frame boundary in AdvanceTeakExecution.
            if (immediate)
            {
                _isRunning = false;
                _isExecutionInitialized = false;
            }
            else
            {
                _isStopQueued = true;
            }
        }

        public void LoadProgram(TeakRuntime runtime)
        {
            _runtime = runtime;
        }

        public TeakFork StartProgram(bool startRunning)
        {
            // LoadProgram must come first, because the root fork runs the runtime's static
            // initializer. With startRunning false, the program waits for ResumeProgram.
            Assert.That(!_isExecutionInitialized, "shouldn't restart main thread when already running");

            _isStopQueued = false;
            _isFrameComplete = true;
            _isAtBreakpoint = false;
            _isAtException = false;
            _totalFramesCount = 0;

            _currentFrameIndex = 0;
            _currentFrame.Clear();

            //BRRRRP! and away we go
            var initBytecode = _runtime.GetGlobalStaticInitializer();
            // The root has no parent and takes the next fork id.
            _rootHandle = new TeakFork(this, null, GetNextForkId());
            _rootHandle.StartThread(initBytecode);

            var success = BeginNextFrame();
            // The root thread has just been started, so the first frame should contain at least
            // the root.
            Assert.That(success, "first frame failed to start");
            _isExecutionInitialized = true;

            _isRunning = startRunning;

            return _rootHandle;
        }

        /// <summary>
        /// Starts a new execution thread as a child of the root thread.
        /// Only call this via C# code.  Cannot be done if the thread manager isn't running.
        /// </summary>
        public TeakFork StartRootFork(TeakDelegate target, params object[] parameters)
        {
            Assert.That(_isExecutionInitialized, "execution not initialized");
            return _rootHandle.StartChild(target, parameters);
        }

        /// <summary>
        /// Starts a new execution thread to the right of the current thread.
        /// </summary>
        public TeakFork StartSiblingFork(TeakDelegate target, params object[] parameters)
        {
            // The new fork shares the current fork's parent. There is no current thread outside
            // execution.
            var parent = CurrentThread.Parent;
            Assert.That(parent != null, "StartLocalThread may only be called during teak execution");
            return parent.StartChild(target, parameters);
        }

        /// <summary>
        /// Starts a new execution thread to the down and right of the current thread.
        /// </summary>
        public TeakFork StartChildFork(TeakDelegate target, params object[] parameters)
        {
            var parent = CurrentThread;
            Assert.That(parent != null, "StartLocalThread may only be called during teak execution");
            return parent.StartChild(target, parameters);
        }

        /// <summary>
        /// Executes a single step of the teak program, or untill auto advance misses
        /// For each fork, one thread is executed untill it sleeps.
        /// Due to children branching off, the actual number of instructions will be higher.
        /// </summary>
        /// <returns></returns>
        public bool AdvanceTeakExecution()
        {
            // Returns true when the frame loop ends normally. It returns false when the program is
            // halted, stopped, finished, paused at a breakpoint or exception, or blocked.
            if (!_isRunning)
            {
                return false;
            }

            // The outer loop ends after a frame in which some fork went to sleep, or after one
            // frame when auto-advance is off.
            var isAnyForkAsleep = false;

            // Each finished frame that AutoAdvanceFrame approves adds one to the count. After 20
            // approved frames the next check fails, so one call runs at most 21 frames and then
            // reports being blocked by user input.
            const int autoAdvanceMax = 20;
            var autoAdvanceCount = 0;
            while (!isAnyForkAsleep)
            {
                //You don't get to step past the debugger, bucko
                if (_isFrameComplete)
                {
                    //is the runtime being halted?
                    if (_isStopQueued)
                    {
                        // A queued stop is honoured only here, between frames, so a frame already
                        // in progress always finishes first.
                        _isStopQueued = false;
                        _isRunning = false;
                        return false;
                    }

                    // No live fork is left. _isAnyForkRunning ensures the completion event fires
                    // once, not on every later call.
                    if (!BeginNextFrame())
                    {
                        if (_isAnyForkRunning)
                        {
                            Log.Info("TeakThreadManager has finished running scripts");

                            _executionComplete.OnNext(Unit.Default);
                            _isAnyForkRunning = false;
                        }

                        return false;
                    }

                    if (!_isAnyForkRunning)
                    {
                        Log.Info("TeakThreadManager has started running scripts");
                        _executionStarted.OnNext(Unit.Default);
                        _isAnyForkRunning = true;
                    }
                }

                _isFrameComplete = false;
                _isAtBreakpoint = false;
                _isAtException = false;

                //process the thread queue until I run into either an event that only updates
                //every frame or a waiting thread
                while (_currentFrameIndex < _currentFrame.Count)
                {
                    var curHandle = _currentFrame[_currentFrameIndex];

                    curHandle.Advance();

                    // A fork still alive after advancing stays in the tree for the next frame;
                    // within this frame, only a breakpoint interrupts the loop.
                    if (curHandle.State != TeakFork.States.Complete)
                    {
                        // Stop if we hit any sort of a breakpoint - don't wait for an event
                        if (curHandle.IsBreakpointEncountered)
                        {
                            // The index is not advanced, so after ResumeProgram the next call
                            // advances this same fork again before the rest of the frame.
                            _isRunning = false;
                            _isAtBreakpoint = true;

                            _stoppedAtBreakpoint.OnNext(Unit.Default);
                            return false;
                        }
                        if (curHandle.AwaitableState == TeakAwaitableStates.Sleeping)
                        {
                            isAnyForkAsleep = true;
                        }
                        _currentFrameIndex++;
                        continue;
                    }

                    if (curHandle.IsUnhandledExceptionEncountered)
                    {
                        _isRunning = false;
                        _isAtException = true;

                        _uncaughtException.OnNext(curHandle);

                        Log.ErrorWithStackTrace(
                            curHandle.LastExceptionTrace,
                            string.Format("thread '{0}' on fork {1} has crashed due to {2}",
                                curHandle.Name,
                                curHandle.Id,
                                curHandle.LastException?.GetType().FullName ?? "fork cancel"));

                        // Unlike a breakpoint, the crashed fork is skipped, and the next call
                        // continues with the following fork.
                        _currentFrameIndex++;
                        return false;
                    }

                    if (curHandle.IsThreadFinished)
                    {
                        //remove it from the queue - its work is done
                        _currentFrameIndex++;
                        continue;
                    }

                    // A completed fork must have either thrown or finished; any other combination
                    // is treated as an error.
                    throw Assert.CreateException(string.Format("fork {0} is in an invalid state", curHandle.Id));
                } //end of while _currentFrameIndex

                _isFrameComplete = true;
                _isBlockedByUserInput = false;

                // Manual mode runs exactly one frame per call.
                if (!_isAutoAdvanceEnabled)
                {
                    isAnyForkAsleep = true;
                }
                else if (AutoAdvanceFrame() && autoAdvanceCount < autoAdvanceMax)
                {
                    autoAdvanceCount++;
                }
                else
                {
                    _isBlockedByUserInput = true;
                    return false;
                }
            }

            return true;
        }

        public bool CheckBreakpoint(TeakFork fork, ISource source, TeakVm.BreakpointTimings timing, bool isStepping)
        {
            // Returns true only if a subscriber called Use on the args; with no subscribers a fork
            // never pauses here.
            if (_checkBreakpoint.HasObservers)
            {
                _breakpointArgs.Fork = fork;
                _breakpointArgs.Source = source;
                _breakpointArgs.IsStepping = isStepping;
                _breakpointArgs.Timing = timing;
                _breakpointArgs.IsUsed = false;

                _checkBreakpoint.OnNext(_breakpointArgs);

                return _breakpointArgs.IsUsed;
            }

            return false;
        }

        ////// Private methods //////

        bool BeginNextFrameForHandle(TeakFork handle)
        {
            // Collects live forks in pre-order and reports whether this fork or any descendant is
            // live. A finished fork that has a live child stays in the tree but is left out of the
            // frame.
            var hasActiveChild = false;

            if (handle.IsThreadStarted && !handle.IsThreadFinished)
            {
                hasActiveChild = true;
                _currentFrame.Add(handle);
            }

            var index = 0;

            while (index < handle.Children.Count)
            {
                var childHandle = handle.Children[index];

                if (BeginNextFrameForHandle(childHandle))
                {
                    index += 1;
                    hasActiveChild = true;
                }
                else
                {
                    //child is done, remove from the parent's children list
                    childHandle.Dispose();
                    // The index is not advanced here because RemoveChildAt shifts the next child
                    // into this slot.
                    handle.RemoveChildAt(index);
                }
            }

            return hasActiveChild;
        }

        /// <summary>
        /// Counts live forks by awaitable state, children first, so blockingFork ends up as the
        /// first blocking fork in this post-order walk.
        /// </summary>
        void GetAutoAdvanceCount(TeakFork fork, ref int animatingCount, ref int blockingCount, ref TeakFork blockingFork)
        {
            for (int i = 0; i < fork.Children.Count; i++)
            {
                GetAutoAdvanceCount(fork.Children[i], ref animatingCount, ref blockingCount, ref blockingFork);
            }

            if (fork.IsThreadStarted && !fork.IsThreadFinished)
            {
                if (fork.AwaitableState == TeakAwaitableStates.Blocking)
                {
                    if (blockingFork == null)
                    {
                        blockingFork = fork;
                    }
                    blockingCount += 1;
                }
                if (fork.AwaitableState == TeakAwaitableStates.Animating)
                {
                    animatingCount += 1;
                }
            }
        }

        bool AutoAdvanceFrame()
        {

            TeakFork blockingFork = null;
            int blockingCount = 0;
            int animatingCount = 0;
            GetAutoAdvanceCount(_rootHandle, ref animatingCount, ref blockingCount, ref blockingFork);

            // Auto-advance stops only when something blocks and nothing animates. For example, 2
            // blocking and 0 animating gives false, 1 blocking and 1 animating gives true, and
            // neither gives true.
            if (animatingCount == 0 && blockingCount > 0)
            {
                return false;
            }

            return true;
        }

        /// Do all the things required to crank the execution forwards a single step
        bool BeginNextFrame()
        {
            _currentFrameIndex = 0;
            _currentFrame.Clear();

            // False once the root and all its descendants have finished. The tick event and frame
            // count change only for frames that have at least one live fork.
            if (BeginNextFrameForHandle(_rootHandle))
            {
                _totalFramesCount++;
                _executionTick.OnNext(Unit.Default);
                return true;
            }

            return false;
        }

        ////// Overhead junk ///////

        /// Fork IDs

        int _nextForkIndex = 1;

        /// <summary>
        /// Ids start at 1 and StartProgram does not reset them, so they stay unique across restarts
        /// of this manager.
        /// </summary>
        public int GetNextForkId()
        {
            var result = _nextForkIndex;
            _nextForkIndex++;
            return result;
        }

        ////// Misc //////

        void DumpThreads()
        {
            // Logs every fork of the current frame together with its VM stack trace.
            Log.Info("Dumping all teak threads");

            for (int i = 0; i < _currentFrame.Count; i++)
            {
                var front = _currentFrame[i];

                Log.Info("Thread {0}/{1}: {2}\n{3}",
                    i + 1, _currentFrame.Count, front.Name, front.Vm.GetStackTrace());
            }

            Log.Info("Teak thread dump complete.");
        }

        // Serialization junk

        public void SaveState(TeakStateBuffer buffer)
        {
            // The count comes first so RestoreState knows how many fork references follow. Every
            // field must be read back in exactly this order and type, or TeakState's position
            // check fails.
            buffer.Write(_currentFrame.Count);

            for (int i = 0; i < _currentFrame.Count; ++i)
            {
                // Forks are written as references, so a fork that is also reachable from
                // _rootHandle is saved once and restores to the same object.
                buffer.WriteInstance(_currentFrame[i]);
            }

            buffer.WriteInstance(_rootHandle);

            buffer.Write(_isRunning);
            buffer.Write(_isStopQueued);
            buffer.Write(_isFrameComplete);
            buffer.Write(_isAtBreakpoint);
            buffer.Write(_isAtException);
            buffer.Write(_totalFramesCount);
            buffer.Write(_currentFrameIndex);
        }

        public void RestoreState(TeakStateBuffer buffer)
        {
            // Only fields written by SaveState are replaced. _isExecutionInitialized,
            // _isAnyForkRunning, the auto-advance setting and the fork id counter keep their
            // current values.
            _currentFrame.Clear();

            var currentFrameLength = buffer.ReadInt32();
            for (int i = 0; i < currentFrameLength; ++i)
            {
                // ReadInstance restores each fork through its recorded buffer before returning it.
                var fork = buffer.ReadInstance<TeakFork>();
                _currentFrame.Add(fork);
            }

            _rootHandle = buffer.ReadInstance<TeakFork>();

            _isRunning = buffer.ReadBoolean();
            _isStopQueued = buffer.ReadBoolean();
            _isFrameComplete = buffer.ReadBoolean();
            _isAtBreakpoint = buffer.ReadBoolean();
            _isAtException = buffer.ReadBoolean();
            _totalFramesCount = buffer.ReadInt32();
            _currentFrameIndex = buffer.ReadInt32();
        }
    }
}
