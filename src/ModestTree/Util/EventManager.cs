using System;
using System.Collections.Generic;
using Zenject;

namespace ModestTree.Util
{
    public enum EventQueueMode
    {
        // The handler runs at once, inside the raising code.
        Instant,
        // The call waits for the next Flush, which the tickable manager runs every frame.
        FlushTicking,
    }

    /// <summary>
    /// Hands out the delegates a class subscribes to events with: Add gives the delegate to
    /// subscribe, Remove gives the same one back to unsubscribe. Calls of FlushTicking handlers
    /// are queued and run on Flush, so a handler never runs inside another control's event
    /// dispatch. Each user gets its own instance and disposes it.
    /// </summary>
    public class EventManager : ITickable, IDisposable
    {
        readonly TickableManager _tickableManager;
        readonly Dictionary<Delegate, Delegate> _wrappers = new Dictionary<Delegate, Delegate>();
        readonly Dictionary<Delegate, int> _adds = new Dictionary<Delegate, int>();
        readonly List<Action> _queue = new List<Action>();
        bool _isDisposed;

        [Inject]
        public EventManager([InjectOptional] TickableManager tickableManager)
        {
            _tickableManager = tickableManager;
            _tickableManager?.Add(this);
        }

        public Action Add(Action handler, EventQueueMode mode = EventQueueMode.FlushTicking)
        {
            Action wrapper = () => Dispatch(handler, () => handler(), mode);
            return (Action)Register(handler, wrapper);
        }

        public Action<T> Add<T>(Action<T> handler, EventQueueMode mode = EventQueueMode.FlushTicking)
        {
            Action<T> wrapper = x => Dispatch(handler, () => handler(x), mode);
            return (Action<T>)Register(handler, wrapper);
        }

        public Action<T1, T2> Add<T1, T2>(Action<T1, T2> handler, EventQueueMode mode = EventQueueMode.FlushTicking)
        {
            Action<T1, T2> wrapper = (x, y) => Dispatch(handler, () => handler(x, y), mode);
            return (Action<T1, T2>)Register(handler, wrapper);
        }

        public Action Remove(Action handler)
        {
            return (Action)Unregister(handler);
        }

        public Action<T> Remove<T>(Action<T> handler)
        {
            return (Action<T>)Unregister(handler);
        }

        public Action<T1, T2> Remove<T1, T2>(Action<T1, T2> handler)
        {
            return (Action<T1, T2>)Unregister(handler);
        }

        /// <summary>
        /// Calls an added handler the way it was added (at once or on the next Flush).
        /// </summary>
        public void Trigger(Action handler)
        {
            ((Action)GetWrapper(handler))();
        }

        public void Trigger<T>(Action<T> handler, T arg)
        {
            ((Action<T>)GetWrapper(handler))(arg);
        }

        public void Trigger<T1, T2>(Action<T1, T2> handler, T1 arg1, T2 arg2)
        {
            ((Action<T1, T2>)GetWrapper(handler))(arg1, arg2);
        }

        /// <summary>
        /// Runs the queued calls; calls queued while flushing wait for the next Flush.
        /// </summary>
        public void Flush()
        {
            if (_queue.Count == 0)
            {
                return;
            }

            var calls = _queue.ToArray();
            _queue.Clear();

            foreach (var call in calls)
            {
                call();
            }
        }

        public void Tick()
        {
            Flush();
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _tickableManager?.Remove(this);
            _queue.Clear();
            _wrappers.Clear();
            _adds.Clear();
        }

        // A handler added again (one handler on several sources) shares its first delegate, and stays
        // until it is removed as often as it was added.
        Delegate Register(Delegate handler, Delegate wrapper)
        {
            Assert.That(!_isDisposed, "Handler added to a disposed event manager");
            _adds[handler] = _adds.TryGetValue(handler, out var adds) ? adds + 1 : 1;
            if (_wrappers.TryGetValue(handler, out var added))
            {
                return added;
            }
            _wrappers.Add(handler, wrapper);
            return wrapper;
        }

        Delegate Unregister(Delegate handler)
        {
            var wrapper = GetWrapper(handler);
            if (--_adds[handler] == 0)
            {
                _adds.Remove(handler);
                _wrappers.Remove(handler);
            }
            return wrapper;
        }

        Delegate GetWrapper(Delegate handler)
        {
            Assert.That(_wrappers.TryGetValue(handler, out var wrapper),
                "Handler '{0}' was not added to the event manager", handler.Method.Name);
            return wrapper;
        }

        void Dispatch(Delegate handler, Action call, EventQueueMode mode)
        {
            if (mode == EventQueueMode.Instant)
            {
                call();
                return;
            }

            // A handler removed before the flush is no longer called.
            _queue.Add(() =>
            {
                if (_wrappers.ContainsKey(handler))
                {
                    call();
                }
            });
        }
    }

    public class EventManagerInstaller : Installer<EventManagerInstaller>
    {
        public override void InstallBindings()
        {
            Container.Bind<EventManager>().AsTransient();
        }
    }
}
