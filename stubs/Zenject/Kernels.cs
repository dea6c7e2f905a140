// Replacement of the DI container the program was written for: the lifetime interfaces and the
// managers that call them. Each container has its own managers; a context's MonoBehaviour (or a
// Kernel bound in a sub-container) drives them from the engine's player loop.
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;

namespace Zenject
{
    public interface IInitializable
    {
        void Initialize();
    }

    public interface ITickable
    {
        void Tick();
    }

    public interface ILateTickable
    {
        void LateTick();
    }

    public interface IFixedTickable
    {
        void FixedTick();
    }

    public interface ILateDisposable
    {
        void LateDispose();
    }

    /// <summary>
    /// Sorts the objects of one lifetime interface by their bound execution order; equal orders
    /// keep the order in which they were bound.
    /// </summary>
    internal static class ExecutionOrder
    {
        public static List<T> Sort<T>(DiContainer container, IEnumerable<T> items, Func<DiContainer, Dictionary<Type, int>> orders)
        {
            return items.Select((item, index) => (item, index))
                .OrderBy(p => container.FindOrder(orders, p.item.GetType()))
                .ThenBy(p => p.index)
                .Select(p => p.item)
                .ToList();
        }

        public static List<T> ResolveLocal<T>(DiContainer container)
        {
            return container.ResolveAllInternal(new InjectContext(container, typeof(T)) { LocalOnly = true }).Cast<T>().ToList();
        }
    }

    public class InitializableManager
    {
        [Inject]
        readonly DiContainer _container = null;

        List<IInitializable> _initializables;
        bool _initialized;

        internal void Collect()
        {
            if (_initializables == null)
            {
                _initializables = ExecutionOrder.Sort(_container, ExecutionOrder.ResolveLocal<IInitializable>(_container),
                    c => c.InitializableOrders);
            }
        }

        public void Initialize()
        {
            if (_initialized)
            {
                return;
            }
            _initialized = true;
            Collect();
            foreach (var initializable in _initializables)
            {
                initializable.Initialize();
            }
        }
    }

    public class DisposableManager
    {
        [Inject]
        readonly DiContainer _container = null;

        List<IDisposable> _disposables;
        List<ILateDisposable> _lateDisposables;
        bool _disposed;
        bool _lateDisposed;

        internal void Collect()
        {
            if (_disposables == null)
            {
                _disposables = ExecutionOrder.Sort(_container, ExecutionOrder.ResolveLocal<IDisposable>(_container),
                    c => c.DisposableOrders);
                _lateDisposables = ExecutionOrder.ResolveLocal<ILateDisposable>(_container);
            }
        }

        public void Add(IDisposable disposable)
        {
            Collect();
            _disposables.Add(disposable);
        }

        public void Remove(IDisposable disposable)
        {
            Collect();
            _disposables.Remove(disposable);
        }

        public void Dispose()
        {
            if (_disposed || _disposables == null)
            {
                return;
            }
            _disposed = true;
            foreach (var disposable in _disposables.ToList())
            {
                disposable.Dispose();
            }
        }

        public void LateDispose()
        {
            if (_lateDisposed || _lateDisposables == null)
            {
                return;
            }
            _lateDisposed = true;
            foreach (var disposable in _lateDisposables.ToList())
            {
                disposable.LateDispose();
            }
        }
    }

    public class TickableManager
    {
        [Inject]
        readonly DiContainer _container = null;

        List<ITickable> _tickables;
        List<ILateTickable> _lateTickables;
        List<IFixedTickable> _fixedTickables;

        // Tickables added before the bound ones are collected (a constructor may add its object
        // while the list is being built); they join the list when it is made.
        readonly List<ITickable> _addedEarly = new List<ITickable>();

        internal void Collect()
        {
            if (_tickables == null)
            {
                var tickables = ExecutionOrder.Sort(_container, ExecutionOrder.ResolveLocal<ITickable>(_container),
                    c => c.TickableOrders);
                _tickables = tickables.Concat(_addedEarly.Except(tickables)).ToList();
                _addedEarly.Clear();
                _lateTickables = ExecutionOrder.Sort(_container, ExecutionOrder.ResolveLocal<ILateTickable>(_container),
                    c => c.TickableOrders);
                _fixedTickables = ExecutionOrder.Sort(_container, ExecutionOrder.ResolveLocal<IFixedTickable>(_container),
                    c => c.TickableOrders);
            }
        }

        public void Add(ITickable tickable)
        {
            (_tickables ?? _addedEarly).Add(tickable);
        }

        public void Remove(ITickable tickable)
        {
            (_tickables ?? _addedEarly).Remove(tickable);
        }

        public void AddLate(ILateTickable tickable)
        {
            Collect();
            _lateTickables.Add(tickable);
        }

        public void RemoveLate(ILateTickable tickable)
        {
            Collect();
            _lateTickables.Remove(tickable);
        }

        public void AddFixed(IFixedTickable tickable)
        {
            Collect();
            _fixedTickables.Add(tickable);
        }

        public void RemoveFixed(IFixedTickable tickable)
        {
            Collect();
            _fixedTickables.Remove(tickable);
        }

        public void Update()
        {
            Collect();
            // a copy, so a tickable may add or remove tickables while it ticks; one removed
            // meanwhile (its container disposed by an earlier tick) is not ticked
            foreach (var tickable in _tickables.ToList())
            {
                if (_tickables.Contains(tickable))
                {
                    tickable.Tick();
                }
            }
            OnTicked();
        }

        public void LateUpdate()
        {
            Collect();
            foreach (var tickable in _lateTickables.ToList())
            {
                tickable.LateTick();
            }
            OnLateTicked();
        }

        public void FixedUpdate()
        {
            Collect();
            foreach (var tickable in _fixedTickables.ToList())
            {
                tickable.FixedTick();
            }
        }

        readonly Subject<Unit> _tickStream = new Subject<Unit>();
        readonly Subject<Unit> _lateTickStream = new Subject<Unit>();

        // Fires once a frame after the tickables ticked.
        public IObservableRx<Unit> TickStream
        {
            get { return _tickStream; }
        }

        public IObservableRx<Unit> LateTickStream
        {
            get { return _lateTickStream; }
        }

        void OnTicked()
        {
            _tickStream.OnNext(Unit.Default);
        }

        void OnLateTicked()
        {
            _lateTickStream.OnNext(Unit.Default);
        }
    }

    /// <summary>
    /// Runs the lifetime interfaces of the container it is bound in. Bound in a sub-container and
    /// exposed to the parent (or derived from by a facade), it passes the parent's calls on.
    /// </summary>
    public class Kernel : IInitializable, IDisposable, ITickable, ILateTickable, IFixedTickable, ILateDisposable
    {
        [InjectLocal]
        InitializableManager _initializableManager = null;

        [InjectLocal]
        DisposableManager _disposableManager = null;

        [InjectLocal]
        TickableManager _tickableManager = null;

        public virtual void Initialize()
        {
            _initializableManager.Collect();
            _disposableManager.Collect();
            _tickableManager.Collect();
            _initializableManager.Initialize();
        }

        public virtual void Dispose()
        {
            _disposableManager.Dispose();
        }

        public virtual void LateDispose()
        {
            _disposableManager.LateDispose();
        }

        public virtual void Tick()
        {
            _tickableManager.Update();
        }

        public virtual void LateTick()
        {
            _tickableManager.LateUpdate();
        }

        public virtual void FixedTick()
        {
            _tickableManager.FixedUpdate();
        }
    }

    /// <summary>
    /// The kernel of a context's container, driven by the context's MonoBehaviour messages.
    /// </summary>
    public class MonoKernel : Kernel
    {
        bool _destroyed;

        /// <summary>
        /// Disposes everything of this context now (both phases), once.
        /// </summary>
        public void DestroyEverythingInOrder()
        {
            if (_destroyed)
            {
                return;
            }
            _destroyed = true;
            Dispose();
            LateDispose();
        }
    }

    public class SceneKernel : MonoKernel
    {
    }

    public class ProjectKernel : MonoKernel
    {
    }
}
