/*
 * Pools facades that each own a subcontainer, so an instance and its Kernel are reused instead of
 * rebuilt. Install binds a subcontainer factory that only the nested Factory may use, and that
 * Factory's Pool spawns and despawns instances. On spawn, the pool stores its Despawn as the
 * facade's callback and runs OnSpawned. OnSpawned notifies poolables and initializes the kernel
 * only on first use. A facade's own Dispose returns it to the pool, while Factory.Dispose, at
 * container teardown, calls DisposeFinal to dispose every kernel. The parameterized variants pass
 * Create arguments through Reinitialize before OnSpawned.
 */
using System;
using ModestTree;
using Zenject;

namespace ModestTree.Util
{
    /// <summary>
    /// The constraint makes TFacade the concrete subclass, so the base can cast this to TFacade
    /// when handing itself back to the pool.
    /// </summary>
    public class PooledFacade<TFacade> where TFacade : PooledFacade<TFacade>
    {
        /// <summary>
        /// Kernel and PoolableManager come from the facade's own subcontainer, where each is bound
        /// as a single, so every facade instance has separate ones.
        /// </summary>
        Kernel _kernel;
        PoolableManager _poolManager;
        /// <summary>
        /// Set to the pool's Despawn each time the pool spawns this instance, and null before the
        /// first spawn.
        /// </summary>
        Action<TFacade> _despawnCallback;
        /// <summary>
        /// Survives despawns, so Initialize runs once per instance however often it is reused.
        /// </summary>
        bool _hasInitialized = false;

        [Inject]
        public void Construct(
            PoolableManager poolManager,
            Kernel kernel)
        {
            _kernel = kernel;
            _poolManager = poolManager;
        }

        public virtual void Tick()
        {
            // The label includes the facade type so each facade type profiles separately.
            using (ProfileBlock.Start("{0}.Tick", typeof(TFacade)))
            {
                _kernel.Tick();
            }
        }

        public void Dispose()
        {
            // Returns the instance to the pool rather than destroying it: poolables hear of the
            // despawn first, then the pool's Despawn runs and calls OnDespawned. A prior spawn is
            // required, since only spawning sets the callback.
            _poolManager.TriggerOnDespawned();
            _despawnCallback((TFacade)this);
        }

        // Called when the facade is going to be deleted at the end of the program
        // This does not get called when 'despawning'
        protected virtual void DisposeFinal()
        {
            // Kernel disposal happens only here, once per instance, when the owning Factory is
            // disposed.
            _kernel.Dispose();
        }

        protected virtual void OnSpawned()
        {
            // Poolables are notified on every spawn, and on the first spawn before Initialize.
            _poolManager.TriggerOnSpawned();

            // Example: the first Create initializes the kernel; after Dispose and another Create
            // the same instance skips Initialize.
            if (!_hasInitialized)
            {
                _hasInitialized = true;
                Initialize();
            }
        }

        // Called the first time the facade instance is spawned
        protected virtual void Initialize()
        {
            _kernel.Initialize();
        }

        protected virtual void OnDespawned()
        {
        }

        public static void Install<TInstaller>(DiContainer container)
            where TInstaller : Installer
        {
            // Builds a fresh facade from its own subcontainer; WhenInjectedInto restricts this
            // factory to Factory, so instances are created only through the pool.
            container.BindIFactory<TFacade>()
                .FromSubContainerResolve()
                .ByMethod(subContainer =>
                {
                    // The installer runs first, then PoolableManager and Kernel are bound as
                    // singles inside that subcontainer.
                    subContainer.Install<TInstaller>();

                    // Want one instance per facade
                    subContainer.Bind<PoolableManager>().AsSingle();

                    subContainer.Bind<Kernel>().AsSingle();
                })
                .WhenInjectedInto<Factory>();

            // Factory is bound once as itself and as IDisposable so container disposal reaches
            // Factory.Dispose, with an explicit disposal order of -100.
            container.Bind<IDisposable, Factory>().To<Factory>().AsSingle();
            container.BindDisposableExecutionOrder<Factory>(-100);
        }

        public class Factory : IFactory<TFacade>, IDisposable
        {
            readonly Pool _pool;

            public Factory(DiContainer container, IFactory<TFacade> subFactory)
            {
                // The sub-factory is passed to the pool as an extra argument when the container
                // instantiates it.
                _pool = container.Instantiate<Pool>(new object[] { subFactory });
            }

            public void Dispose()
            {
                // Every created facade must be back in the pool. For example, with three created
                // and one still active, NumTotal 3 differs from NumInactive 2 and the assert
                // fails, naming TFacade.
                Assert.IsEqual(_pool.NumTotal, _pool.NumInactive,
                    "Found active items at dispose time in pool '{0}'".Fmt(typeof(TFacade)));

                // Note that we use inactive items because it's too late to deactivate them
                foreach (var item in _pool.InactiveItems)
                {
                    item.DisposeFinal();
                }
            }

            public TFacade Create()
            {
                // Spawn reuses an inactive instance or creates one through the sub-factory; either
                // way Pool.OnSpawned sets the callback.
                return _pool.Spawn();
            }

            class Pool : MemoryPool<TFacade>
            {
                protected override void OnDespawned(TFacade item)
                {
                    item.OnDespawned();
                }

                protected override void OnSpawned(TFacade item)
                {
                    // Reset on each spawn so the facade's Dispose always reaches this pool's
                    // Despawn.
                    item._despawnCallback = Despawn;
                    item.OnSpawned();
                }
            }
        }
    }

    // Parameterized version of PooledFacade, for cases where there is a single constructor
    // Note that this is designed only for subcontainer factories
    public class PooledFacade<TParam1, TFacade> where TFacade : PooledFacade<TParam1, TFacade>
    {
        /// <summary>
        /// Same per-facade state as the parameterless variant; only spawning differs.
        /// </summary>
        Kernel _kernel;
        PoolableManager _poolManager;
        Action<TFacade> _despawnCallback;
        bool _hasInitialized = false;

        [Inject]
        public void Construct(
            PoolableManager poolManager,
            Kernel kernel)
        {
            _kernel = kernel;
            _poolManager = poolManager;
        }

        public virtual void Tick()
        {
            using (ProfileBlock.Start("{0}.Tick", typeof(TFacade)))
            {
                _kernel.Tick();
            }
        }

        public void Dispose()
        {
            _poolManager.TriggerOnDespawned();
            _despawnCallback((TFacade)this);
        }

        // Called when the facade is going to be deleted at the end of the program
        // This does not get called when 'despawning'
        protected virtual void DisposeFinal()
        {
            _kernel.Dispose();
        }

        protected virtual void OnSpawned()
        {
            _poolManager.TriggerOnSpawned();

            if (!_hasInitialized)
            {
                _hasInitialized = true;
                Initialize();
            }
        }

        // Called the first time the facade instance is spawned
        protected virtual void Initialize()
        {
            _kernel.Initialize();
        }

        protected virtual void OnDespawned()
        {
        }

        /// <summary>
        /// Receives the Create argument on every spawn, before OnSpawned, so a first Initialize
        /// already sees it.
        /// </summary>
        protected virtual void Reinitialize(TParam1 param)
        {
        }

        public static void Install<TInstaller>(DiContainer container)
            where TInstaller : Installer
        {
            // Kernel + Custom TFacade
            container.BindIFactory<TFacade>()
                .FromSubContainerResolve()
                .ByMethod(subContainer =>
                {
                    subContainer.Install<TInstaller>();

                    // Want one instance per facade
                    subContainer.Bind<PoolableManager>().AsSingle();
                    subContainer.Bind<Kernel>().AsSingle();
                })
                .WhenInjectedInto<Factory>();

            container.Bind<IDisposable, Factory>().To<Factory>().AsSingle();
            container.BindDisposableExecutionOrder<Factory>(-100);
        }

        public class Factory : IFactory<TParam1, TFacade>, IDisposable
        {
            readonly Pool _pool;

            /// <summary>
            /// The sub-factory takes no parameters, so arguments reach the facade only through
            /// Reinitialize.
            /// </summary>
            public Factory(DiContainer container, IFactory<TFacade> subFactory)
            {
                _pool = container.Instantiate<Pool>(new object[] { subFactory });
            }

            public void Dispose()
            {
                // Same teardown rule: no instance may still be active.
                Assert.IsEqual(_pool.NumTotal, _pool.NumInactive,
                    "Found active items at dispose time in pool '{0}'".Fmt(typeof(TFacade)));

                // Note that we use inactive items because it's too late to deactivate them
                foreach (var item in _pool.InactiveItems)
                {
                    item.DisposeFinal();
                }
            }

            public TFacade Create(TParam1 model)
            {
                // The argument goes to Pool.Reinitialize whether the instance is new or reused.
                return _pool.Spawn(model);
            }

            class Pool : MemoryPool<TParam1, TFacade>
            {
                protected override void OnDespawned(TFacade item)
                {
                    item.OnDespawned();
                }

                protected override void Reinitialize(TParam1 arg, TFacade item)
                {
                    // Order matters: callback, then argument, then OnSpawned, so poolables and the
                    // first Initialize see the new value.
                    item._despawnCallback = Despawn;
                    item.Reinitialize(arg);
                    item.OnSpawned();
                }
            }
        }
    }

    // Parameterized version of PooledFacade, for cases where there is a single constructor
    // Note that this is designed only for subcontainer factories
    public class PooledFacade<TParam1, TParam2, TFacade> where TFacade : PooledFacade<TParam1, TParam2, TFacade>
    {
        /// <summary>
        /// Same per-facade state as the other variants.
        /// </summary>
        Kernel _kernel;
        PoolableManager _poolManager;
        Action<TFacade> _despawnCallback;
        bool _hasInitialized = false;

        [Inject]
        public void Construct(
            PoolableManager poolManager,
            Kernel kernel)
        {
            _kernel = kernel;
            _poolManager = poolManager;
        }

        public virtual void Tick()
        {
            using (ProfileBlock.Start("{0}.Tick", typeof(TFacade)))
            {
                _kernel.Tick();
            }
        }

        public void Dispose()
        {
            _poolManager.TriggerOnDespawned();
            _despawnCallback((TFacade)this);
        }

        // Called when the facade is going to be deleted at the end of the program
        // This does not get called when 'despawning'
        protected virtual void DisposeFinal()
        {
            _kernel.Dispose();
        }

        protected virtual void OnSpawned()
        {
            _poolManager.TriggerOnSpawned();

            if (!_hasInitialized)
            {
                _hasInitialized = true;
                Initialize();
            }
        }

        // Called the first time the facade instance is spawned
        protected virtual void Initialize()
        {
            _kernel.Initialize();
        }

        protected virtual void OnDespawned()
        {
        }

        /// <summary>
        /// Receives both Create arguments on every spawn, ahead of OnSpawned.
        /// </summary>
        protected virtual void Reinitialize(TParam1 p1, TParam2 p2)
        {
        }

        public static void Install<TInstaller>(DiContainer container)
            where TInstaller : Installer
        {
            // Kernel + Custom TFacade
            container.BindIFactory<TFacade>()
                .FromSubContainerResolve()
                .ByMethod(subContainer =>
                {
                    subContainer.Install<TInstaller>();

                    // Want one instance per facade
                    subContainer.Bind<PoolableManager>().AsSingle();
                    subContainer.Bind<Kernel>().AsSingle();
                })
                .WhenInjectedInto<Factory>();

            container.Bind<IDisposable, Factory>().To<Factory>().AsSingle();
            container.BindDisposableExecutionOrder<Factory>(-100);
        }

        public class Factory : IFactory<TParam1, TParam2, TFacade>, IDisposable
        {
            readonly Pool _pool;

            /// <summary>
            /// Parameterless sub-factory; both arguments arrive later through Reinitialize.
            /// </summary>
            public Factory(DiContainer container, IFactory<TFacade> subFactory)
            {
                _pool = container.Instantiate<Pool>(new object[] { subFactory });
            }

            public void Dispose()
            {
                // All instances must have been returned through their own Dispose before teardown.
                Assert.IsEqual(_pool.NumTotal, _pool.NumInactive,
                    "Found active items at dispose time in pool '{0}'".Fmt(typeof(TFacade)));

                // Note that we use inactive items because it's too late to deactivate them
                foreach (var item in _pool.InactiveItems)
                {
                    item.DisposeFinal();
                }
            }

            public TFacade Create(TParam1 p1, TParam2 p2)
            {
                // Both arguments go to Pool.Reinitialize for new and reused instances alike.
                return _pool.Spawn(p1, p2);
            }

            class Pool : MemoryPool<TParam1, TParam2, TFacade>
            {
                protected override void OnDespawned(TFacade item)
                {
                    item.OnDespawned();
                }

                protected override void Reinitialize(TParam1 p1, TParam2 p2, TFacade item)
                {
                    // Same order as the one-argument variant: callback, arguments, then OnSpawned.
                    item._despawnCallback = Despawn;
                    item.Reinitialize(p1, p2);
                    item.OnSpawned();
                }
            }
        }
    }
}
