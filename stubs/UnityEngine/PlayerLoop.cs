// Stand-in of the game engine's player loop. This is the host's side: the start program and tests call
// PlayerLoop.RunFrame() once a frame; it advances Time and takes the mouse's movement, then runs FixedUpdate,
// Start for new behaviours, Update, coroutines, the pending operations (scene loads, web requests), LateUpdate,
// OnGUI, end-of-frame coroutines and the destroys that were asked for. Application.Quit sets QuitRequested.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        sealed class Routine
        {
            public Coroutine Handle;
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public object Waiting;
            public float WaitUntilTime;
            public int SteppedFrame;
        }

        static readonly List<Behaviour> _behaviours = new List<Behaviour>();
        static readonly List<Behaviour> _toStart = new List<Behaviour>();
        static readonly HashSet<Behaviour> _started = new HashSet<Behaviour>();
        static readonly List<Routine> _routines = new List<Routine>();
        static readonly List<(Object target, float time)> _destroys = new List<(Object, float)>();
        static readonly List<Func<bool>> _pending = new List<Func<bool>>();

        // Set by Application.Quit; the host stops its loop when it sees it.
        public static bool QuitRequested { get; internal set; }

        static PlayerLoopSynchronizationContext _context;

        // The thread that runs the frames: the one that ran the last frame (a host may go on from another
        // thread, as a test runner does from one test to the next), before the first frame the first that asks.
        static int _threadId;

        internal static bool OnLoopThread
        {
            get
            {
                if (_threadId == 0) _threadId = Thread.CurrentThread.ManagedThreadId;
                return Thread.CurrentThread.ManagedThreadId == _threadId;
            }
        }

        // Runs one frame of deltaTime seconds (1/60 when not given). Each call makes this thread the
        // player loop's: await continuations posted to it run in its frames.
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            _threadId = Thread.CurrentThread.ManagedThreadId;
            if (_context == null || SynchronizationContext.Current != _context)
            {
                _context ??= new PlayerLoopSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(_context);
            }
            Time.Advance(deltaTime);
            Input.BeginFrame();

            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                CallAll("FixedUpdate");
                RunRoutines(r => r.Waiting is WaitForFixedUpdate);
            }

            RunStarts();
            CallAll("Update");
            RunRoutines(r => !(r.Waiting is WaitForEndOfFrame) && !(r.Waiting is WaitForFixedUpdate));
            RunPending();
            _context.RunPosted();
            CallAll("LateUpdate");
            // The GUI pass after the frame's updates: one repaint event, with the modifier keys held.
            Event.current = new Event { type = EventType.Repaint, shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl), alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) };
            CallAll("OnGUI");
            RunRoutines(r => r.Waiting is WaitForEndOfFrame);
            RunDestroys();
        }

        // Calls a message (OnApplicationQuit, OnApplicationFocus, OnApplicationPause) on every running behaviour.
        public static void SendToAll(string message, object argument = null)
        {
            foreach (var b in _behaviours.ToList())
                if (b is MonoBehaviour m && b.Running)
                    m.InvokeMessage(message, argument);
        }

        // Adds an operation polled once a frame until it returns true (scene loads, web requests).
        internal static void AddPending(Func<bool> poll) => _pending.Add(poll);

        // While a scene is built, its behaviours wake only when the whole scene is there, like the engine's.
        static int _sceneBuilds;
        static readonly List<Behaviour> _deferred = new List<Behaviour>();

        internal static void BeginSceneBuild() => _sceneBuilds++;

        internal static void EndSceneBuild()
        {
            if (--_sceneBuilds > 0) return;
            var woken = new HashSet<Behaviour>();
            while (_deferred.Count > 0)
            {
                var batch = _deferred.ToList();
                _deferred.Clear();
                foreach (var b in batch)
                    if (woken.Add(b) && !b.IsDestroyed && b.gameObject.activeInHierarchy)
                        b.Activated();
            }
        }

        internal static void Activate(Behaviour b)
        {
            if (_sceneBuilds > 0) _deferred.Add(b);
            else b.Activated();
        }

        internal static void Register(Behaviour b)
        {
            if (_behaviours.Contains(b)) return;
            _behaviours.Add(b);
        }

        internal static void Unregister(Behaviour b)
        {
            _behaviours.Remove(b);
            _toStart.Remove(b);
            _started.Remove(b);
            if (b is MonoBehaviour m)
            {
                StopAllCoroutines(m);
            }
        }

        internal static void Enabled(Behaviour b)
        {
            if (!_started.Contains(b) && !_toStart.Contains(b)) _toStart.Add(b);
        }

        internal static void Disabled(Behaviour b, bool gameObjectInactive)
        {
            if (gameObjectInactive && b is MonoBehaviour m) StopAllCoroutines(m);
        }

        static void RunStarts()
        {
            while (_toStart.Count > 0)
            {
                var batch = _toStart.ToList();
                _toStart.Clear();
                foreach (var b in batch)
                {
                    if (!b.Running || _started.Contains(b)) continue;
                    _started.Add(b);
                    b.CallMessage("Start");
                }
            }
        }

        static void CallAll(string message)
        {
            foreach (var b in _behaviours.ToList())
                if (b is MonoBehaviour m && b.Running && b.enabled && _started.Contains(b) && m.HasMessage(message))
                    m.InvokeMessage(message, null);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var r = new Routine { Handle = new Coroutine(owner, routine) };
            r.Stack.Push(routine);
            _routines.Add(r);
            Step(r);
            return r.Handle;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine handle) => Stop(r => r.Handle == handle);
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine) => Stop(r => r.Handle.Owner == owner && r.Handle.Routine == routine);
        internal static void StopCoroutine(MonoBehaviour owner, string methodName) => Stop(r => r.Handle.Owner == (object)owner && r.Handle.MethodName == methodName);
        internal static void StopAllCoroutines(MonoBehaviour owner) => Stop(r => ReferenceEquals(r.Handle.Owner, owner));

        static void Stop(Func<Routine, bool> which)
        {
            foreach (var r in _routines.Where(which).ToList())
            {
                r.Handle.Finished = true;
                _routines.Remove(r);
            }
        }

        static void RunRoutines(Func<Routine, bool> due)
        {
            foreach (var r in _routines.ToList())
            {
                if (r.Handle.Finished || !_routines.Contains(r) || !due(r)) continue;
                // What a routine yields in a frame waits for a later frame, but the end of this one.
                if (r.SteppedFrame == Time.frameCount && !(r.Waiting is WaitForEndOfFrame)) continue;
                if (IsWaiting(r)) continue;
                Step(r);
            }
        }

        static bool IsWaiting(Routine r)
        {
            switch (r.Waiting)
            {
                case WaitForSeconds _:
                    return Time.time < r.WaitUntilTime;
                case Coroutine c:
                    return !c.Finished;
                case AsyncOperation op:
                    return !op.isDone;
                default:
                    return false;
            }
        }

        // Moves the routine on until it yields something to wait for, or ends.
        static void Step(Routine r)
        {
            r.Waiting = null;
            r.SteppedFrame = Time.frameCount;
            while (r.Stack.Count > 0)
            {
                var top = r.Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, r.Handle.Owner);
                    Finish(r);
                    return;
                }
                if (r.Handle.Finished) return;
                if (!more)
                {
                    r.Stack.Pop();
                    continue;
                }
                var current = top.Current;
                switch (current)
                {
                    case IEnumerator nested:
                        if (nested is CustomYieldInstruction custom && !custom.keepWaiting) continue;
                        r.Stack.Push(nested);
                        if (nested is CustomYieldInstruction) return;
                        continue;
                    case WaitForSeconds wait:
                        r.Waiting = wait;
                        r.WaitUntilTime = Time.time + wait.Seconds;
                        return;
                    case Coroutine c when c.Finished:
                        continue;
                    default:
                        r.Waiting = current;
                        return;
                }
            }
            Finish(r);
        }

        static void Finish(Routine r)
        {
            r.Handle.Finished = true;
            _routines.Remove(r);
        }

        // ---- pending operations and destroys ----

        static void RunPending()
        {
            foreach (var poll in _pending.ToList())
            {
                bool done;
                try
                {
                    done = poll();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                }
                if (done) _pending.Remove(poll);
            }
        }

        internal static void ScheduleDestroy(Object target, float delay) => _destroys.Add((target, Time.time + delay));

        static void RunDestroys()
        {
            foreach (var d in _destroys.ToList())
            {
                if (d.time > Time.time) continue;
                _destroys.Remove(d);
                if (d.target) d.target.DestroyNow();
            }
        }
    }
}
