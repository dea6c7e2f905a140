/*
 * Manages one script thread: a VM stepped by Advance, plus pause, abort and procedure flags, a
 * tree of child forks, and details of the last unhandled exception. A StartThread overload resets
 * the fork to Running and places the call on the VM. Advance is then called repeatedly. It turns
 * pause and abort requests, from this fork or any ancestor, into transitions through Pausing,
 * Paused, Resuming and Aborting. It pumps the VM and maps the VM's stop state onto the awaitable
 * state. Pause, Resume, Abort and the procedure methods only set flags, and Advance acts on them
 * later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class TeakFork: IDisposable, ITeakRestorable
	{
		public enum States
		{
			NotStarted,
			Running,
			Resuming,
			Paused,
			Pausing,
			Aborting,
			Complete,
		}

		readonly int _id;
		readonly TeakThreadManager _teakThreadManager;
        readonly TeakFork _parentFork;
		readonly TeakVm _vm;

		/// <summary>
		/// Children stay listed after they finish, and IsForkFinished checks all of them. Only
		/// RemoveChildAt removes a child, and RestoreState replaces the whole list.
		/// </summary>
		List<TeakFork> _children = new List<TeakFork>();
		/// <summary>
		/// Holds the raw exception from the VM unwind; LastException unwraps one level of
		/// InnerException when there is one.
		/// </summary>
		System.Exception _lastException;
		MtStackTrace _lastExceptionTrace;
		ISource[] _lastExceptionSources;
		string _name = "Unnamed";

		/// <summary>
		/// _state is the scheduling state that Advance drives. _isPaused and _isAborted are only
		/// requests, which Advance turns into state changes.
		/// </summary>
		States _state;
        bool _isPaused;
        bool _isAborted;
		bool _isBreakpointEncountered;
		/// <summary>
		/// Tells the caller how the latest step ended. Every mutator sets it to Animating, and
		/// Advance overwrites it from the VM state.
		/// </summary>
		TeakAwaitableStates _awaitableState;
		TeakProcedureStates _procedureState;
		bool _isUnhandledExceptionEncountered;

		/// <summary>
		/// Created lazily by GetCancellationToken and dropped by Reset and RestoreState. Tokens
		/// handed out before a restart are therefore not cancelled by a later abort.
		/// </summary>
		System.Threading.CancellationTokenSource _cancelSource;

		public TeakFork(TeakThreadManager kernel, TeakFork parent, int id)
		{
			_teakThreadManager = kernel;
            // The VM checks breakpoints through OnCheckBreakpoint, which forwards them to the
            // thread manager along with this fork.
            _vm = new TeakVm(kernel.Runtime, this, OnCheckBreakpoint);
			_parentFork = parent;
			_id = id;
		}

        [TeakIgnore]
        public void Dispose()
        {
        }

        [TeakIgnore]
        public TeakThreadManager ThreadManager 
        {
            get { return _teakThreadManager; }
        }

        [TeakIgnore]
        public TeakVm Vm
        {
            get { return _vm; }
        }

		[TeakIgnore]
		public Int32 Id
		{
			get { return _id; }
		}

        [TeakIgnore]
		public TeakFork Parent
		{
			get { return _parentFork; }
		}

		public String Name
		{
            get { return _name; }
		    set { _name = value; }
		}

		public States State
		{
		    get { return _state; }
		}

        [TeakIgnore]
		public IReadOnlyList<TeakFork> Children
		{
			get { return _children; }
		}

        [TeakIgnore]
		public void RemoveChildAt(Int32 index)
		{
			_children.RemoveAt(index);
		}

	    public bool IsThreadStarted
	    {
            get { return _state != States.NotStarted; }
	    }

	    public bool IsThreadFinished
	    {
	        get { return _state == States.Complete; }
	    }

	    public bool IsForkFinished
	    {
	        get {
	            if (!IsThreadFinished)
	                return false;
	            // Recursive: true only when this thread and every descendant have reached
	            // Complete. A child that was never started keeps its parent unfinished.
	            return _children.All(x => x.IsForkFinished);
	        }
	    }

	    public bool IsPausedSelf
	    {
	        get { return _isPaused; }
	        // The setter goes through Pause and Resume, so on an aborted fork it has no effect.
	        set
	        {
                if (value)
                {
                    Pause();
                }
                else
                {
                    Resume();
                }
	        }
	    }

        public bool IsPaused
        {
            // The effective pause is true if this fork or any ancestor is paused. Because Advance
            // tests this, a paused parent makes each descendant pause when that descendant is next
            // advanced.
            get { return IsPausedSelf || (_parentFork != null && _parentFork.IsPaused); }
        }

        public bool IsAbortedSelf
        {
            get { return _isAborted; }
        }

        public bool IsAborted
        {
            // The effective abort is true if this fork or any ancestor has been aborted, checked
            // the same way as IsPaused.
            get { return IsAbortedSelf || (_parentFork != null && _parentFork.IsAborted); }
        }

	    public bool IsSleeping
	    {
	        get { return _awaitableState == TeakAwaitableStates.Sleeping; }
	    }

        public bool IsAnimating
        {
            get { return _awaitableState == TeakAwaitableStates.Animating; }
        }

        public bool IsBlocking
        {
            get { return _awaitableState == TeakAwaitableStates.Blocking; }
        }

        public bool IsProcedureStarted
        {
            get { return _procedureState != TeakProcedureStates.NotStarted; }
        }

        public bool IsProcedureFinished
        {
            get { return _procedureState == TeakProcedureStates.Completed || _procedureState == TeakProcedureStates.Failed; }
        }

        public bool IsProcedureInProgress
        {
            get { return _procedureState == TeakProcedureStates.InProgress; }
        }

        public bool IsProcedureFailed
        {
            get { return _procedureState == TeakProcedureStates.Failed; }
        }

        public bool IsProcedureCompleted
        {
            get { return _procedureState == TeakProcedureStates.Completed; }
        }

        [TeakIgnore]
		public bool IsBreakpointEncountered
		{
			get { return _isBreakpointEncountered; }
		}

        [TeakIgnore]
		public bool IsUnhandledExceptionEncountered
		{
			get { return _isUnhandledExceptionEncountered; }
		}

        public TeakAwaitableStates AwaitableState
        {
            get { return _awaitableState; }
        }

        public TeakProcedureStates ProcedureState
        {
            get { return _procedureState; }
            set { _procedureState = value; }
        }

        [TeakIgnore]
        public System.Exception LastException
        {
            // Returns the inner exception when there is one, otherwise the stored exception, or
            // null when nothing was recorded.
            get { return (_lastException == null ? null : _lastException.InnerException) ?? _lastException; }
        }

        [TeakIgnore]
        public MtStackTrace LastExceptionTrace
        {
            get { return _lastExceptionTrace; }
        }

        [TeakIgnore]
        public ISource[] LastExceptionSources
        {
            get { return _lastExceptionSources; }
        }

        /// <summary>
        /// Each procedure method returns early when the fork is already in its target state.
        /// Otherwise it sets the procedure state and marks the awaitable state Animating.
        /// StopProcedure differs: it returns early only when the procedure is NotStarted.
        /// </summary>
        public void StopProcedure()
        {
            if (_procedureState == TeakProcedureStates.NotStarted)
                return;
            _awaitableState = TeakAwaitableStates.Animating;
            _procedureState = TeakProcedureStates.NotStarted;
        }

	    public void StartProcedure()
        {
            if (_procedureState == TeakProcedureStates.InProgress)
                return;
            _awaitableState = TeakAwaitableStates.Animating;
            _procedureState = TeakProcedureStates.InProgress;
        }

        public void FailProcedure()
        {
            if (_procedureState == TeakProcedureStates.Failed)
                return;
            _awaitableState = TeakAwaitableStates.Animating;
            _procedureState = TeakProcedureStates.Failed;
        }

        public void CompleteProcedure()
        {
            if (_procedureState == TeakProcedureStates.Completed)
                return;
            _awaitableState = TeakAwaitableStates.Animating;
            _procedureState = TeakProcedureStates.Completed;
        }

        public bool IsAutoAdvance
        {
            get { return _vm.IsAutoAdvance; }
        }

        public void SetAutoAdvance()
        {
            _awaitableState = TeakAwaitableStates.Animating;
            _vm.SetAutoAdvance();
        }

        public void ResetAutoAdvance()
        {
            _awaitableState = TeakAwaitableStates.Animating;
            _vm.ResetAutoAdvance();
        }

        /// <summary>
        /// Consumes a pending auto-advance. If the VM has one set, it clears it and returns true.
        /// Otherwise it returns false and leaves the awaitable state unchanged.
        /// </summary>
        public bool TryUseAutoAdvance()
        {
            if (_vm.IsAutoAdvance)
            {
                _awaitableState = TeakAwaitableStates.Animating;
                _vm.ResetAutoAdvance();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The child inherits this fork's play mode and is added to Children, but it stays
        /// NotStarted until the caller starts it.
        /// </summary>
        public TeakFork StartChild()
        {
            var child = new TeakFork(_teakThreadManager, this, _teakThreadManager.GetNextForkId());
            child.Vm.PlayMode = Vm.PlayMode;
            _children.Add(child);
            return child;
        }

        public TeakFork StartChild([TeakType("TeakAction")] TeakDelegate callback)
        {
            // This overload registers the child before starting it. The overloads below start the
            // child first, so a start that throws leaves no child registered.
            var child = StartChild();
            child.StartThread(callback);
            return child;
        }

        [TeakIgnore]
        public TeakFork StartChild(TeakBytecode bytecode, params Object[] param)
        {
            var child = new TeakFork(_teakThreadManager, this, _teakThreadManager.GetNextForkId());
            child.Vm.PlayMode = Vm.PlayMode;
            child.StartThread(bytecode, param);
            _children.Add(child);
            return child;
        }

        [TeakIgnore]
        public TeakFork StartChild(TeakDelegate callback, params Object[] param)
        {
            var child = new TeakFork(_teakThreadManager, this, _teakThreadManager.GetNextForkId());
            child.Vm.PlayMode = Vm.PlayMode;
            child.StartThread(callback, param);
            _children.Add(child);
            return child;
        }

        [TeakIgnore]
        public TeakFork StartChild(SymbolInfo method, Object instance, params Object[] param)
        {
            var child = new TeakFork(_teakThreadManager, this, _teakThreadManager.GetNextForkId());
            child.Vm.PlayMode = Vm.PlayMode;
            child.StartThread(method, instance, param);
            _children.Add(child);
            return child;
        }

        /// <summary>
        /// Allowed only on a fresh or completed fork. Reset clears the flags and the VM before the
        /// parameters are pushed and the bytecode is called.
        /// </summary>
        [TeakIgnore]
        public void StartThread(TeakBytecode bytecode, params Object[] param)
		{
            Assert.That(_state == States.NotStarted || _state == States.Complete,
                "state '{0}' but expected to be not started or complete for bytecode", _state);
			Reset();
            _vm.PushParam(param);
            _vm.CallImmediate(bytecode);
		}

        [TeakIgnore]
        public void StartThread(TeakDelegate callback, params Object[] param)
		{
            Assert.That(_state == States.NotStarted || _state == States.Complete,
                "state '{0}' but expected to be not started or complete for callback", _state);
			Reset();
			// For instance methods the target is pushed before the parameters, so it lies beneath
			// them on the VM stack. Static methods receive only the parameters.
			if (!callback.Method.IsStatic)
            {
                _vm.Push(callback.Target);
            }
			_vm.PushParam(param);
			callback.Invoker.Evaluate(_vm);
		}

        [TeakIgnore]
        public void StartThread(SymbolInfo method, Object instance, params Object[] param)
		{
            Assert.That(_state == States.NotStarted || _state == States.Complete,
                "state '{0}' but expected to be not started or complete for method", _state);
			Reset();
            if (!method.IsStatic)
            {
                _vm.Push(instance);
			}
            _vm.PushParam(param);
            // The invoker is resolved from the symbol against the runtime each time the thread is
            // started.
            var invoker = method.GetRuntimeSyntax(_teakThreadManager.Runtime);
			invoker.Evaluate(_vm);
		}

        public void StartThread([TeakType("TeakAction")] TeakDelegate callback)
        {
            Assert.That(_state == States.NotStarted || _state == States.Complete,
                "state '{0}' but expected to be not started or complete for callback with no parameters", _state);
            Reset();
            if (!callback.Method.IsStatic)
            {
                _vm.Push(callback.Target);
            }
            callback.Invoker.Evaluate(_vm);
        }

        /// <summary>
        /// RestoreState reads the buffer back in sequence, so this field order must match it
        /// exactly. Enums are stored as ints.
        /// </summary>
        [TeakIgnore]
        public void SaveState(TeakStateBuffer buffer)
		{
			buffer.WriteInstance(_children);
			buffer.Write(_name);
            buffer.WriteInstance(_lastException);
            buffer.WriteInstance(_lastExceptionTrace);
		    buffer.WriteInstance(_lastExceptionSources);
            buffer.Write((int) _state);
            buffer.Write(_isPaused);
            buffer.Write(_isAborted);
            buffer.Write(_isBreakpointEncountered);
		    buffer.Write((int) _awaitableState);
		    buffer.Write((int) _procedureState);
			buffer.Write(_isUnhandledExceptionEncountered);
			buffer.WriteInstance(_vm);
		}

        [TeakIgnore]
        public void RestoreState(TeakStateBuffer buffer)
		{
			// Restoring over an aborting fork is refused. The cancellation source is dropped
			// rather than restored.
			Assert.That(_state != States.Aborting, "expected not aborting state");
			_cancelSource = null;
			_children = buffer.ReadInstance<List<TeakFork>>();
			_name = buffer.ReadString();
			_lastException = buffer.ReadInstance<System.Exception>();
			_lastExceptionTrace = buffer.ReadInstance<MtStackTrace>();
            _lastExceptionSources = buffer.ReadInstance<ISource[]>();
		    _state = (States) buffer.ReadInt32();
			_isPaused = buffer.ReadBoolean();
			_isAborted = buffer.ReadBoolean();
			_isBreakpointEncountered = buffer.ReadBoolean();
			_awaitableState = (TeakAwaitableStates) buffer.ReadInt32();
			_procedureState = (TeakProcedureStates) buffer.ReadInt32();
			_isUnhandledExceptionEncountered = buffer.ReadBoolean();
			// The VM returned here is not assigned, because _vm is readonly and keeps the instance
			// created in the constructor.
			buffer.ReadInstance<TeakVm>();
		}

        /// <summary>
        /// Creates the source lazily. If the fork is already aborting, the new source is cancelled
        /// at once so late callers still see the abort. A later abort cancels it through
        /// StartAbort.
        /// </summary>
        [TeakIgnore]
		public System.Threading.CancellationToken GetCancellationToken()
		{
			if (_cancelSource == null)
			{
				_cancelSource = new System.Threading.CancellationTokenSource();
				if (_state == States.Aborting)
				{
					_cancelSource.Cancel(true);
				}
			}
			return _cancelSource.Token;
		}

		/// <summary>
		/// One scheduling step. The first switch settles pending requests, and abort always wins
		/// over pause. Running with an effective pause enters Pausing, Paused with no pause enters
		/// Resuming, and Paused otherwise returns early. On that early return the second switch is
		/// skipped and the awaitable state stays Continue. The goto jumps chain transitions within
		/// one call: Running with IsAborted calls StartAbort, then pumps the VM once as Aborting.
		/// </summary>
		public void Advance()
		{
			// Both values are cleared first, so they describe only this step.
			_isBreakpointEncountered = false;
            _awaitableState = TeakAwaitableStates.Continue;
			switch (_state)
			{
				case States.NotStarted:
				case States.Complete:
					throw Assert.CreateException("thread not started or already complete");

				case States.Running:
					if (IsAborted)
					{
						StartAbort();
						goto case States.Aborting;
					}
					if (IsPaused)
					{
						StartPause();
						goto case States.Pausing;
					}
					else
					{
						PumpVm();
					}
					break;

				case States.Paused:
					if (IsAborted)
					{
						StartAbort();
						goto case States.Aborting;
					}
					if (!IsPaused)
					{
						StartResume();
						goto case States.Resuming;
					}
					return;

				case States.Pausing:
					if (IsAborted)
					{
						StartAbort();
						goto case States.Aborting;
					}
					PumpVm();
					// _state reaches Paused only through SignalStateChange or RestoreState. If it
					// got there during this pump and the pause has already been lifted, the fork
					// resumes in the same step.
					if (_state == States.Paused && !IsPaused)
					{
						StartResume();
						goto case States.Resuming;
					}
					break;

				case States.Resuming:
					if (IsAborted)
					{
						StartAbort();
						goto case States.Aborting;
					}
					else
					{
						PumpVm();
						// This mirrors Pausing: if the pump left the fork Running but a pause has
						// been requested again, it starts pausing immediately.
						if (_state == States.Running && IsPaused)
						{
							StartPause();
							goto case States.Pausing;
						}
					}
					break;

				case States.Aborting:
					// Keeps pumping so that the unwind begun by StartAbort runs.
					PumpVm();
					break;
			}

			switch (_vm.State)
			{
				case TeakVm.States.Yield:
                    _awaitableState = TeakAwaitableStates.Continue;
					break;

				case TeakVm.States.Block:
					_awaitableState = TeakAwaitableStates.Blocking;
					break;

				case TeakVm.States.NextTick:
                    _awaitableState = TeakAwaitableStates.Animating;
					break;

				case TeakVm.States.NextFrame:
                    _awaitableState = TeakAwaitableStates.Sleeping;
					break;

				case TeakVm.States.Break:
					_isBreakpointEncountered = true;
					break;

				case TeakVm.States.Crash:
					// A crash caused by OperationCanceledException, as from StartAbort's unwind or
					// a cancelled token, is treated as plain completion and records no exception.
					if (_vm.Unwind.Exception is System.OperationCanceledException)
						goto case TeakVm.States.Complete;

					// Any other crash records the exception, the script sources and a merged stack
					// trace, then falls through to Complete.
					_isUnhandledExceptionEncountered = true;
			        _lastException = _vm.Unwind.Exception;
                    _lastExceptionTrace = GetStackTrace(_vm.Unwind.StackTrace, _lastException, new System.Diagnostics.StackTrace(true));
                    _lastExceptionSources = _vm.Unwind.StackTrace;
					goto case TeakVm.States.Complete;

				case TeakVm.States.Complete:
					_state = States.Complete;
                    _awaitableState = TeakAwaitableStates.Complete;
					break;

				default:
					throw Assert.CreateException("vm state {0} not valid within a thread", _vm.State);
			}
		}

        /// <summary>
        /// Sets the scheduling state directly, without checks. The Pausing and Resuming branches of
        /// Advance read _state after pumping, so a change made here during a pump alters that
        /// step's next transition.
        /// </summary>
        [TeakIgnore]
		public void SignalStateChange(States signalState)
		{
			_state = signalState;
		}

        /// <summary>
        /// Only sets a request flag, and Advance performs the actual pause. Ignored once aborted;
        /// only Reset, through StartThread, clears the abort flag.
        /// </summary>
        public void Pause()
        {
            if (_isAborted || _isPaused)
                return;
            _awaitableState = TeakAwaitableStates.Animating;
            _isPaused = true;
        }

        public void Resume()
        {
            if (_isAborted || !_isPaused)
                return;
            _awaitableState = TeakAwaitableStates.Animating;
            _isPaused = false;
        }

        public void Abort()
        {
            if (_isAborted)
                return;
            _awaitableState = TeakAwaitableStates.Animating;
            _isAborted = true;
        }

        /// <summary>
        /// Prepares the fork for a new run: state Running, request and error flags cleared, the
        /// cancellation source dropped and the VM reset.
        /// </summary>
        void Reset()
        {
            _state = States.Running;
            _isAborted = false;
            _isPaused = false;
            _isBreakpointEncountered = false;
            _isUnhandledExceptionEncountered = false;
            _awaitableState = TeakAwaitableStates.Animating;
            _lastException = null;
            _lastExceptionTrace = null;
            _cancelSource = null;
            _vm.Reset();
        }

		/// <summary>
		/// A crashed VM is not continued, so Advance reaches the Crash mapping without running any
		/// further.
		/// </summary>
		void PumpVm()
		{
			if (_vm.State != TeakVm.States.Crash)
			{
				_vm.Continue();
			}
		}

		/// <summary>
		/// Cancels any token already handed out, then unwinds the VM with
		/// OperationCanceledException. Advance treats that exception as completion rather than as
		/// an error.
		/// </summary>
		void StartAbort()
		{
			_state = States.Aborting;
			if (_cancelSource != null)
			{
				_cancelSource.Cancel(true);
			}
			_vm.BeginUnwind(new System.OperationCanceledException());
		}

		/// <summary>
		/// Enters Pausing and places the runtime's pause routine on the VM as an immediate call.
		/// StartResume does the same with the resume routine.
		/// </summary>
		void StartPause()
		{
			_state = States.Pausing;
			_vm.CallImmediate(_teakThreadManager.Runtime.PauseForkRoutine);
		}

		void StartResume()
		{
			_state = States.Resuming;	
			_vm.CallImmediate(_teakThreadManager.Runtime.ResumeForkRoutine);
		}

		bool OnCheckBreakpoint(TeakVm vm, ISource source, TeakVm.BreakpointTimings timing, Boolean isStepping)
		{
			return _teakThreadManager.CheckBreakpoint(this, source, timing, isStepping);
		}

        /// <summary>
        /// Builds one merged trace. It starts with the exception frames except the last, then adds
        /// one frame per script source, then the held-back last exception frame, then the host
        /// stack frames. Example: exception frames [a, b] and sources [s1] give a, s1, b, followed
        /// by the host frames.
        /// </summary>
        static MtStackTrace GetStackTrace(ISource[] callstack, System.Exception ex, System.Diagnostics.StackTrace externalTrace)
		{
			var frames = new List<MtStackFrame>();
			MtStackFrame bootstrapFrame = null;

			if (ex != null)
			{
				frames.AddRange(MtStackTrace.GetFramesForException(ex));
				if (frames.Count > 0)
				{
                    // The last exception frame is held back so that the script frames come before
                    // it.
                    bootstrapFrame = frames[frames.Count - 1];
					frames.RemoveAt(frames.Count - 1);
				}
			}

			if (callstack != null)
			{
				foreach (var src in callstack)
				{
					// File sources give a filename, line and column. Other sources, and null
					// entries, are reported with placeholder names and -1 positions.
					var fileSrc = src as TeakFileSource;
					if (fileSrc != null)
					{
						frames.Add(new MtStackFrame(fileSrc.Filename, fileSrc.StartLine, fileSrc.StartColumn, null, null));
					}
					else if (src != null)
					{
						frames.Add(new MtStackFrame("unknown", -1, -1, "unknown", src.ToString()));
					}
					else
					{
						frames.Add(new MtStackFrame("unknown", -1, -1, "unknown", "unknown"));
					}
				}
			}

			if (bootstrapFrame != null)
                frames.Add(bootstrapFrame);

			if (externalTrace != null)
			{
				for (var i = 0; i < externalTrace.FrameCount; ++i)
				{
					frames.Add(new MtStackFrame(externalTrace.GetFrame(i)));
				}
			}

			return new MtStackTrace(frames);
		}
	}
}
