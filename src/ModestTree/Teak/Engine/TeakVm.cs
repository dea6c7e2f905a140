/*
 * Runs compiled Teak bytecode as a stack machine. Continue keeps fetching the op at the top
 * frame's NextOp and invoking it. Ops pass values through a shared eval stack and change control
 * flow through Goto, CallImmediate, Return and the unwind methods. The active frame is held in
 * _topFrame and its callers in _callStack, with _callDepth counting frames including the top, so
 * frame lookups by depth index back from the end of _callStack. A thrown exception moves outward
 * to the nearest frame with an unwind label, or ends in the Crash state.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using System.Runtime.CompilerServices;

namespace ModestTree.Teak.Engine
{
    public class TeakVm : ITeakRestorable
    {
        /// <summary>
        /// Pooled frame bookkeeping information.
        /// </summary>
        public struct CallFrame : ITeakRestorable
        {
            public object This;
            public TeakBytecode Bytecode;
            public SymbolInfo[] Templates;
            public object[] Locals;
            public object SyntaxTag;
            /// <summary>
            /// Both CallImmediate overloads set this to -1 for the new frame.
            /// </summary>
            public int EvalIndex;
            /// <summary>
            /// CurrentOp is the index of the op now running and NextOp the index Continue fetches
            /// next. Goto changes only NextOp.
            /// </summary>
            public int CurrentOp;
            public int NextOp;
            /// <summary>
            /// Holds the exception and captured trace while unwinding. ResumeUnwind copies it into
            /// each caller frame it pops back to.
            /// </summary>
            public UnwindInfo Unwind;

            /// <summary>
            /// Writes the fields in a fixed order, with Unwind stored as its two separate fields.
            /// </summary>
            public void SaveState(TeakStateBuffer buffer)
            {
                buffer.WriteInstance(This);
                buffer.WriteInstance(Bytecode);
                buffer.WriteInstance(Templates);
                buffer.WriteInstance(Locals);
                buffer.WriteInstance(SyntaxTag);
                buffer.Write(EvalIndex);
                buffer.Write(CurrentOp);
                buffer.Write(NextOp);
                buffer.WriteInstance(Unwind.Exception);
                buffer.WriteInstance(Unwind.StackTrace);
            }

            /// <summary>
            /// Must read in exactly the order SaveState writes. Reordering either side misreads
            /// every field after the change.
            /// </summary>
            public void RestoreState(TeakStateBuffer buffer)
            {
                This = buffer.ReadInstance();
                Bytecode = buffer.ReadInstance<TeakBytecode>();
                Templates = buffer.ReadInstance<SymbolInfo[]>();
                Locals = buffer.ReadInstance<object[]>();
                SyntaxTag = buffer.ReadInstance();
                EvalIndex = buffer.ReadInt32();
                CurrentOp = buffer.ReadInt32();
                NextOp = buffer.ReadInt32();
                Unwind.Exception = buffer.ReadInstance<Exception>();
                Unwind.StackTrace = buffer.ReadInstance<ISource[]>();
            }
        }

        public struct UnwindInfo
        {
            public Exception Exception;
            public ISource[] StackTrace;
        }

        /// <summary>
        /// Flags combine, so a value of 3 means both SkipUserInput and SkipAnimations.
        /// </summary>
        [Flags]
        public enum PlayModes
        {
            None = 0,
            SkipUserInput = 1 << 0,
            SkipAnimations = 1 << 1,
            DebuggerEnabled = 1 << 2,
        }

        public enum BreakpointTimings
        {
            BeforeExecute = 0,
            AfterExecute = 1,
        }

        public enum StepModes
        {
            /// <summary>
            /// Invalid step mode.
            /// </summary>
            Invalid,
            /// <summary>
            /// Normal execution.
            /// </summary>
            Continue,
            /// <summary>
            /// Step in execution.
            /// </summary>
            StepInto,
            /// <summary>
            /// Step over execution.
            /// </summary>
            StepOver,
            /// <summary>
            /// Step out of execution.
            /// </summary>
            StepOut
        }

        public enum States
        {
            /// <summary>
            /// Invalid state.
            /// </summary>
            Invalid,
            /// <summary>
            /// Normal execution.
            /// </summary>
            Continue,
            /// <summary>
            /// Unwinding after crashing.
            /// </summary>
            Crash,
            /// <summary>
            /// Teak breakpoint. Can be resumed.
            /// </summary>
            Break,
            /// <summary>
            /// Soft yield for concurrency. Can be resumed.
            /// </summary>
            Yield,
            /// <summary>
            /// Blocked, waiting for async response.
            /// </summary>
            Block,
            /// <summary>
            /// State machine execution paused for a tick.
            /// </summary>
            NextTick,
            /// <summary>
            /// State machine execution paused for a frame.
            /// </summary>
            NextFrame,
            /// <summary>
            /// Execution finished.
            /// </summary>
            Complete,
        }

        public delegate void Op(TeakVm vm);

        /// <summary>
        /// Host callback for breakpoints. CheckBreakpoint computes isStepping and returns whatever
        /// this delegate returns.
        /// </summary>
        public delegate bool BreakpointDelegate(TeakVm vm, ISource source, BreakpointTimings timing, bool isStepping);

        /// <summary>
        /// Shared zero-length arrays are returned for a count of 0, so empty requests never touch
        /// the pools.
        /// </summary>
        private static readonly object[] _emptyObjectArray = new object[0];
        private static readonly int[] _emptyIndexArray = new int[0];

        /// <summary>
        /// Pools are keyed by array length. They are static, so all VM instances share them, and an
        /// array freed by one VM can be handed out by another.
        /// </summary>
        private static readonly Dictionary<int, Stack<object[]>> _objectArrayPool = new Dictionary<int, Stack<object[]>>();
        private static readonly Dictionary<int, Stack<int[]>> _indexArrayPool = new Dictionary<int, Stack<int[]>>();

        private readonly TeakRuntime _runtime;
        private readonly TeakFork _fork;
        private readonly BreakpointDelegate _breakpointHandler;
        /// <summary>
        /// The top of the stack is the last list element, and every pop and peek offset counts back
        /// from the end.
        /// </summary>
        private readonly List<object> _evalStack = new List<object>();
        /// <summary>
        /// Holds the callers of _topFrame, innermost last. Each method that changes _callDepth by
        /// one also adds or removes one entry here, so after Reset the count and _callDepth stay
        /// equal.
        /// </summary>
        private readonly List<CallFrame> _callStack = new List<CallFrame>();
        private bool _isDebugger;
        /// <summary>
        /// This is a struct held by value. Setters such as This and Locals write into this field
        /// directly, while TopFrame and GetFrame return copies.
        /// </summary>
        private CallFrame _topFrame;
        private int _callDepth;
        private StepModes _stepMode = StepModes.Continue;
        private States _state;
        private PlayModes _playMode;
        /// <summary>
        /// Records the call depth at the moment StepMode is assigned. CheckBreakpoint compares the
        /// current depth against it.
        /// </summary>
        private int _stepCallDepth;
        private bool _autoAdvance;

        public TeakVm(TeakRuntime program, TeakFork fork, BreakpointDelegate breakpointHandler)
        {
            _runtime = program;
            _fork = fork;
            _breakpointHandler = breakpointHandler;
        }

        #region Public properties

        public TeakRuntime Program => _runtime;

        public TeakFork Fork => _fork;

        /// <summary>
        /// True if execution should break on watchpoints.
        /// </summary>
        public bool IsDebugging => _playMode.HasAnyFlags(PlayModes.DebuggerEnabled);

        /// <summary>
        /// True if animations should not be run.
        /// </summary>
        public bool IsIgnoringAnimations => _playMode.HasAnyFlags(PlayModes.SkipAnimations);

        /// <summary>
        /// True if user input should be completely ignored (i.e. auto-continue).
        /// </summary>
        public bool IsIgnoringUserInput => _playMode.HasAnyFlags(PlayModes.SkipUserInput);

        /// <summary>
        /// True if animations are active (i.e. not skipped).
        /// </summary>
        public bool IsRunningAnimations => !_playMode.HasAnyFlags(PlayModes.SkipAnimations);

        /// <summary>
        /// True if user input is active (i.e. not ignored)
        /// </summary>
        public bool IsRunningUserInput => !_playMode.HasAnyFlags(PlayModes.SkipUserInput);

        /// <summary>
        /// True if fork is in simulate mode. (i.e. not running in updater loop)
        /// </summary>
        public bool IsSimulating => _fork?.ThreadManager?.IsSimulating == true;

        public bool IsAutoAdvance => _autoAdvance;

        public void SetAutoAdvance()
        {
            _autoAdvance = true;
        }

        public void ResetAutoAdvance()
        {
            _autoAdvance = false;
        }

        /// <summary>
        /// NOTE: legacy until the stack here makes more sense.
        /// </summary>
        public List<object> EvalStack => _evalStack;

        /// <summary>
        /// Top frame. Owns temporaries. May be stale if frame has played out.
        /// </summary>
        public CallFrame TopFrame => _topFrame;

        /// <summary>
        /// The calling frame from the top frame. Default if the call stack is empty.
        /// </summary>
        public CallFrame CallingFrame => _callStack.Count > 0 ? _callStack[_callStack.Count - 1] : default;

        /// <summary>
        /// Execution state machine.
        /// </summary>
        public States State { get => _state; set => _state = value; }

        /// <summary>
        /// Step control mode.
        /// </summary>
        public StepModes StepMode
        {
            get => _stepMode;
            set
            {
                _stepMode = value;
                // Recording the depth here lets StepOver and StepOut measure relative to the frame
                // where stepping began.
                _stepCallDepth = _callDepth;
            }
        }

        /// <summary>
        /// Play control mode.
        /// </summary>
        public PlayModes PlayMode { get => _playMode; set => _playMode = value; }

        public object This
        {
            get => _topFrame.This;
            set => _topFrame.This = value;
        }

        public object[] Locals
        {
            get => _topFrame.Locals;
            set => _topFrame.Locals = value;
        }

        public object SyntaxTag => _topFrame.SyntaxTag;

        public SymbolInfo[] Templates
        {
            get => _topFrame.Templates;
            set => _topFrame.Templates = value;
        }

        public int EvalIndex
        {
            get => _topFrame.EvalIndex;
            set => _topFrame.EvalIndex = value;
        }

        public UnwindInfo Unwind => _topFrame.Unwind;

        /// <summary>
        /// Number of call frames including the top frame.
        /// </summary>
        public int CallDepth => _callDepth;

        /// <summary>
        /// Number of elements on the eval stack.
        /// </summary>
        public int EvalCount => _evalStack.Count;

        #endregion

        #region Debugging

        /// <summary>
        /// Depth 0 is the top frame, and depth d is the d-th caller, read from _callStack[Count -
        /// d]. opIndex picks which op's source to look up.
        /// </summary>
        public ISource GetStackSource(int depth, int opIndex)
        {
            var bytecode = depth != 0 ? _callStack[_callStack.Count - depth].Bytecode : _topFrame.Bytecode;
            return bytecode.GetSourceAt(opIndex);
        }

        /// <summary>
        /// Uses the frame's CurrentOp, so for a caller it gives the source of the op that was
        /// running when the next frame was pushed.
        /// </summary>
        public ISource GetStackSource(int depth)
        {
            var opIndex = -1;
            TeakBytecode bytecode;
            if (depth != 0)
            {
                opIndex = _callStack[_callStack.Count - depth].CurrentOp;
                bytecode = _callStack[_callStack.Count - depth].Bytecode;
            }
            else
            {
                opIndex = _topFrame.CurrentOp;
                bytecode = _topFrame.Bytecode;
            }
            return bytecode.GetSourceAt(opIndex);
        }

        /// <summary>
        /// Builds one entry per frame, top frame first. Depths run only up to _callDepth - 1, so
        /// the _callStack entry at index 0 is not included.
        /// </summary>
        public ISource[] GetStackTrace()
        {
            var result = new ISource[_callDepth];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = GetStackSource(i);
            }
            return result;
        }

        public bool CheckBreakpoint(ISource source, BreakpointTimings timing)
        {
            // Without a handler, no breakpoint can stop execution.
            if (_breakpointHandler == null)
                return false;
            // Example: setting StepMode at depth 3 stores 3. StepOver then reports stepping at
            // depth 3 or shallower, but not inside a deeper call at depth 4. StepOut reports
            // stepping only once depth drops to 2. StepInto reports stepping at any depth.
            var isStepping = _stepMode == StepModes.StepInto ||
                             (_stepMode == StepModes.StepOver && _callDepth <= _stepCallDepth) ||
                             (_stepMode == StepModes.StepOut && _callDepth < _stepCallDepth);
            return _breakpointHandler(this, source, timing, isStepping);
        }
        #endregion

        /// <summary>
        /// Makes the caller the top frame again, so it resumes at its saved NextOp, the op after
        /// the call. When the last frame returns, depth reaches 0 and the state becomes Complete,
        /// which ends the loop in Continue.
        /// </summary>
        public void Return()
        {
            var callingDepth = (_callStack.Count - 1);
            _topFrame = _callStack[callingDepth];
            _callDepth--;
            _callStack.RemoveAt(callingDepth);
            if (_callDepth == 0)
                _state = States.Complete;
        }

        /// <summary>
        /// Takes effect on the next Continue iteration, because the current op index was already
        /// taken from NextOp.
        /// </summary>
        public void Goto(int nextOp)
        {
            _topFrame.NextOp = nextOp;
        }

        /// <summary>
        /// Returns an array of exactly count elements, reused from the pool when one is available.
        /// An array is reused only after it is handed back to FreeObjectArray.
        /// </summary>
        public object[] AllocObjectArray(int count)
        {
            if (count == 0)
                return _emptyObjectArray;
            if (!_objectArrayPool.TryGetValue(count, out var stack))
            {
                stack = new Stack<object[]>();
                _objectArrayPool.Add(count, stack);
            }

            return stack.Count > 0
                ? stack.Pop()
                : new object[count];
        }

        public void FreeObjectArray(object[] array)
        {
            if (array.Length == 0)
                return;
            if (!_objectArrayPool.TryGetValue(array.Length, out var stack))
            {
                stack = new Stack<object[]>();
                _objectArrayPool.Add(array.Length, stack);
            }
            // Clearing drops the references so the pool does not keep popped values alive. It also
            // gives the next user an all-null array, which PopScope counts on for its unfilled
            // slots.
            Array.Clear(array, 0, array.Length);
            stack.Push(array);
        }

        public int[] AllocIndexArray(int count)
        {
            if (count == 0)
                return _emptyIndexArray;
            if (!_indexArrayPool.TryGetValue(count, out var stack))
            {
                stack = new Stack<int[]>();
                _indexArrayPool.Add(count, stack);
            }

            return stack.Count > 0
                ? stack.Pop()
                : new int[count];
        }

        public void FreeIndexArray(int[] array)
        {
            if (array.Length == 0)
                return;
            if (!_indexArrayPool.TryGetValue(array.Length, out var stack))
            {
                stack = new Stack<int[]>();
                _indexArrayPool.Add(array.Length, stack);
            }
            // Index arrays are not cleared. The PopIndexCount and PeekIndexCount methods overwrite
            // every slot anyway.
            stack.Push(array);
        }

        #region Code Support - Control and Boilerplate

        /// <summary>
        /// Retrieve syntax tag as a specific type.
        /// </summary>
        public T GetSyntaxTag<T>()
        {
            // The cast is unchecked: a tag of another type throws InvalidCastException.
            return (T) _topFrame.SyntaxTag;
        }

        /// <summary>
        /// Assign opcode syntax tag. Must not be null.
        /// </summary>
        public void SetSyntaxTag(object value)
        {
            Assert.That(value != null, "syntax tag cannot be null");
            this._topFrame.SyntaxTag = value;
        }

        /// <summary>
        /// Clear the current syntax tag.
        /// </summary>
        public void ClearSyntaxTag()
        {
            Assert.That(_topFrame.SyntaxTag != null, "syntax tag is already null");
            _topFrame.SyntaxTag = null;
        }

        /// <summary>
        /// Removes and returns the top value. An empty stack throws from the list indexer.
        /// </summary>
        public object PopSingle()
        {
            var lastIndex = _evalStack.Count - 1;
            var result = _evalStack[lastIndex];
            _evalStack.RemoveAt(lastIndex);
            return result;
        }

        public T PopSingle<T>()
        {
            return (T)PopSingle();
        }

        /// <summary>
        /// Offset 0 is the top value and 1 the one below it. For a stack of [a, b, c],
        /// PopSingleAt(1) returns b and leaves [a, c].
        /// </summary>
        public object PopSingleAt(int offset)
        {
            offset = _evalStack.Count - 1 - offset;
            var result = _evalStack[offset];
            _evalStack.RemoveAt(offset);
            return result;
        }

        /// <summary>
        /// Copies the top count values into array starting at index, in push order. For [a, b, c]
        /// and count 2, array[index] is b and array[index + 1] is c.
        /// </summary>
        public void PopCount(int count, object[] array, int index)
        {
            var offset = _evalStack.Count - count;
            for (var i = 0; i < count; i++)
            {
                array[index + i] = _evalStack[offset + i];
            }
            _evalStack.RemoveRange(offset, count);
        }

        /// <summary>
        /// Uses the same order as the overload above, but fills a pooled array that the caller
        /// hands back through FreeObjectArray.
        /// </summary>
        public object[] PopCount(int count)
        {
            var result = AllocObjectArray(count);
            var offset = _evalStack.Count - count;
            for (var i = 0; i < count; i++)
            {
                result[i] = _evalStack[offset + i];
            }
            _evalStack.RemoveRange(offset, count);
            return result;
        }

        /// <summary>
        /// Each slot is unboxed with an int cast, so a value that is not a boxed int, such as a
        /// boxed long, throws InvalidCastException.
        /// </summary>
        public int[] PopIndexCount(int count)
        {
            var result = AllocIndexArray(count);
            var offset = _evalStack.Count - count;
            for (var i = 0; i < count; i++)
            {
                result[i] = (int)_evalStack[offset + i];
            }
            _evalStack.RemoveRange(offset, count);
            return result;
        }

        /// <summary>
        /// Takes count values sitting below the top offset values. For [a, b, c, d], PopCountAt(1,
        /// 2) returns [b, c] and leaves [a, d].
        /// </summary>
        public object[] PopCountAt(int offset, int count)
        {
            var result = AllocObjectArray(count);
            offset = _evalStack.Count - count - offset;
            for (var i = 0; i < count; i++)
            {
                result[i] = _evalStack[offset + i];
            }
            _evalStack.RemoveRange(offset, count);
            return result;
        }

        /// <summary>
        /// Returns an array scopeSize long. Its first count slots hold the popped values in push
        /// order, and the remaining slots are null because new and freed pool arrays are all null.
        /// scopeSize must be at least count, or the copy runs past the end.
        /// </summary>
        public object[] PopScope(int scopeSize, int count)
        {
            var result = AllocObjectArray(scopeSize);
            var offset = _evalStack.Count - count;
            for (var i = 0; i < count; i++)
            {
                result[i] = _evalStack[offset + i];
            }
            _evalStack.RemoveRange(offset, count);
            return result;
        }

        public object PeekSingle()
        {
            var lastIndex = _evalStack.Count - 1;
            return _evalStack[lastIndex];
        }

        public T PeekSingle<T>()
        {
            return (T)PeekSingle();
        }

        public object PeekSingleAt(int offset)
        {
            offset = _evalStack.Count - 1 - offset;
            return _evalStack[offset];
        }

        public T PeekSingleAt<T>(int offset)
        {
            return (T) PeekSingleAt(offset);
        }

        /// <summary>
        /// Offset counts from the top, as in PeekSingleAt, and the stack size is unchanged.
        /// </summary>
        public void ReplaceSingleAt(object value, int offset)
        {
            offset = _evalStack.Count - 1 - offset;
            _evalStack[offset] = value;
        }

        /// <summary>
        /// The peek methods copy in the same order as their pop counterparts but leave the stack as
        /// it was.
        /// </summary>
        public void PeekCount(int count, object[] array, int index)
        {
            var offset = _evalStack.Count - count;
            for (var i = 0; i < count; i++)
            {
                array[index + i] = _evalStack[offset + i];
            }
        }

        public object[] PeekCount(int count)
        {
            var result = AllocObjectArray(count);
            var offset = _evalStack.Count - count;
            for (var i = 0; i < count; i++)
            {
                result[i] = _evalStack[offset + i];
            }
            return result;
        }

        public int[] PeekIndexCount(int count)
        {
            var result = AllocIndexArray(count);
            var offset = _evalStack.Count - count;
            for (var i = 0; i < count; i++)
            {
                result[i] = (int)_evalStack[offset + i];
            }
            return result;
        }

        public object[] PeekCountAt(int offset, int count)
        {
            var result = AllocObjectArray(count);
            offset = _evalStack.Count - count - offset;
            for (var i = 0; i < count; i++)
            {
                result[i] = _evalStack[offset + i];
            }
            return result;
        }

        public void DiscardSingle()
        {
            _evalStack.RemoveAt(_evalStack.Count - 1);
        }

        /// <summary>
        /// A count of zero or less does nothing.
        /// </summary>
        public void DiscardCount(int count)
        {
            if (count > 0)
                _evalStack.RemoveRange(_evalStack.Count - count, count);
        }

        public void Push(object value)
        {
            _evalStack.Add(value);
        }

        /// <summary>
        /// Pushes in argument order, so the last argument ends up on top. A null array pushes
        /// nothing.
        /// </summary>
        public void PushParam(params object[] param)
        {
            if (param != null)
            {
                foreach (var o in param)
                {
                    Push(o);
                }
            }
        }

        /// <summary>
        /// Valid depths run from 0, the top frame, to _callDepth, which maps to _callStack[0]. The
        /// frame comes back as a copy.
        /// </summary>
        public CallFrame GetFrame(int callDepth)
        {
            if (callDepth < 0 || callDepth > _callDepth)
                throw Assert.CreateException("invalid call depth");
            return callDepth == 0 ? _topFrame : _callStack[_callStack.Count - callDepth];
        }

        /// <summary>
        /// Allowed only on a VM with no frames. The previous top frame is pushed, so a Return from
        /// this frame drops depth to 0 and sets Complete.
        /// </summary>
        public void SetTopFrame(CallFrame frame)
        {
            Assert.That(_callDepth == 0, "VM already has a callstack");
            _callDepth++;
            _callStack.Add(_topFrame);
            _topFrame = frame;
        }

        /// <summary>
        /// Pushes the current top frame as the caller, then reuses _topFrame for the callee,
        /// starting at op 0. Templates and Unwind are not reset here, so they carry over from the
        /// caller.
        /// </summary>
        public void CallImmediate(TeakBytecode bytecode)
        {
            Assert.That(bytecode != null, "Teak bytecode missing - syntax or assembly undefined or not loaded");
            _callDepth++;
            _callStack.Add(_topFrame);
            _topFrame.Bytecode = bytecode;
            _topFrame.This = null;
            _topFrame.Locals = null;
            _topFrame.SyntaxTag = null;
            _topFrame.CurrentOp = 0;
            _topFrame.NextOp = 0;
            _topFrame.EvalIndex = -1;
        }

        /// <summary>
        /// Works like the overload above, but the callee takes This, Locals, SyntaxTag and
        /// Templates from inheritedFrame and starts at nextOp. Locals is the same array reference,
        /// so writes made in the callee show up in inheritedFrame's array.
        /// </summary>
        public void CallImmediate(TeakBytecode bytecode, CallFrame inheritedFrame, int nextOp = 0)
        {
            Assert.That(bytecode != null, "Teak bytecode missing - syntax or assembly undefined or not loaded");
            _callDepth++;
            _callStack.Add(_topFrame);
            _topFrame.Bytecode = bytecode;
            _topFrame.This = inheritedFrame.This;
            _topFrame.Locals = inheritedFrame.Locals;
            _topFrame.SyntaxTag = inheritedFrame.SyntaxTag;
            _topFrame.Templates = inheritedFrame.Templates;
            _topFrame.CurrentOp = nextOp;
            _topFrame.NextOp = nextOp;
            _topFrame.EvalIndex = -1;
        }

        /// <summary>
        /// Captures the trace before any frame is popped, so it shows where the exception was
        /// thrown.
        /// </summary>
        public void BeginUnwind(Exception exception)
        {
            _topFrame.Unwind.Exception = exception;
            _topFrame.Unwind.StackTrace = GetStackTrace();
            ResumeUnwind();
        }

        public void ResumeUnwind()
        {
            // Labels are looked up at each frame's CurrentOp, which for a caller is the op that
            // made the call.
            var unwindLabel = _topFrame.Bytecode.GetUnwindLabelAt(_topFrame.CurrentOp);
            // Stops at depth 1, so the bottom frame is never popped here. If that frame has no
            // label either, the state becomes Crash and the loop in Continue exits.
            while (unwindLabel == null && _callDepth > 1)
            {
                var savedUnwindInfo = _topFrame.Unwind;
                var callerIndex = _callStack.Count - 1;
                _topFrame = _callStack[callerIndex];
                _callStack.RemoveAt(callerIndex);
                _callDepth --;
                // The unwind info travels with each pop, so the handling frame sees the original
                // exception and trace.
                _topFrame.Unwind = savedUnwindInfo;
                unwindLabel = _topFrame.Bytecode.GetUnwindLabelAt(_topFrame.CurrentOp);
            }

            if (unwindLabel != null)
            {
                Goto(unwindLabel.Address);
            }
            else
            {
                _state = States.Crash;
            }
        }

        /// <summary>
        /// Clears the exception and trace on the top frame only.
        /// </summary>
        public void ClearUnwind()
        {
            _topFrame.Unwind.Exception = default;
            _topFrame.Unwind.StackTrace = default;
        }

        /// <summary>
        /// Continue Teak execution. Breaks on any important transition.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Continue()
        {
            // set the continue state to begin executing
            _state = States.Continue;

            // execute until a break condition occurs
            while (_state == States.Continue)
            {
                try
                {
                    // allow op to change control flow
                    _topFrame.Bytecode.Operations[_topFrame.CurrentOp = _topFrame.NextOp++](this);
                }
                catch (Exception exception)
                {
                    // If a label is found, the state stays Continue and the loop resumes at the
                    // label. Otherwise the state is Crash and the loop ends.
                    BeginUnwind(exception);
                }
            }
        }

        /// <summary>
        /// Clears the stacks and frames, but leaves play mode, step mode, step depth, auto-advance
        /// and the static pools unchanged.
        /// </summary>
        public void Reset()
        {
            _evalStack.Clear();
            _callStack.Clear();
            _topFrame = default;
            _callDepth = 0;
            _state = States.Continue;
        }
        #endregion

        #region ITeakRestorable implementation
        /// <summary>
        /// Writes in a fixed order that RestoreState reads back in the same sequence.
        /// </summary>
        public void SaveState(TeakStateBuffer buffer)
        {
            buffer.WriteInstance(_evalStack);
            buffer.WriteInstance(_callStack);
            buffer.WriteInstance(_topFrame);
            buffer.Write(_callDepth);
            buffer.Write((int)_state);
            buffer.Write((int)_stepMode);
            buffer.Write((int)_playMode);
            buffer.Write(_stepCallDepth);
        }

        public void RestoreState(TeakStateBuffer buffer)
        {
            // The pools are static, so clearing them here empties them for every VM instance.
            _objectArrayPool.Clear();
            _indexArrayPool.Clear();
            buffer.ReadInstance<List<object>>();
            buffer.ReadInstance<List<CallFrame>>();
            _topFrame = buffer.ReadInstance<CallFrame>();
            _callDepth = buffer.ReadInt32();
            _state = (States)buffer.ReadInt32();
            _stepMode = (StepModes)buffer.ReadInt32();
            _playMode = (PlayModes)buffer.ReadInt32();
            _stepCallDepth = buffer.ReadInt32();
        }
        #endregion
    }
}
