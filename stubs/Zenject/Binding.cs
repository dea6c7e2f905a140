// Replacement of the DI container the program was written for: one binding (what it answers,
// how it builds, how long it keeps what it built) and the binders that the installers chain
// to fill it in. Written from the callers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Zenject
{
    internal enum CopyModes
    {
        None,
        Copy,
    }

    internal enum ScopeTypes
    {
        Transient,
        Single,
        Cached,
    }

    /// <summary>
    /// Where a new game object goes and what it is called.
    /// </summary>
    internal class GameObjectOptions
    {
        public string Name;
        public Func<InjectContext, Transform> Parent;

        public GameObject CreateGameObject(DiContainer container, InjectContext context, string fallbackName)
        {
            var gameObject = new GameObject(Name ?? fallbackName);
            var parent = ParentFor(container, context);
            if (parent != null)
            {
                gameObject.transform.SetParent(parent, false);
            }
            return gameObject;
        }

        public Transform ParentFor(DiContainer container, InjectContext context)
        {
            return Parent != null ? Parent(context) : container.DefaultParent;
        }
    }

    internal class Binding
    {
        readonly Dictionary<(DiContainer, Type), object> _cache = new Dictionary<(DiContainer, Type), object>();

        public Binding(DiContainer owner)
        {
            Owner = owner;
        }

        public DiContainer Owner { get; }
        public readonly List<Type> Contracts = new List<Type>();
        public object Id;
        public Type ConcreteType;
        public ScopeTypes Scope = ScopeTypes.Transient;
        public Func<InjectContext, bool> Condition;
        public readonly List<TypeValuePair> Arguments = new List<TypeValuePair>();
        public bool NonLazy;
        public CopyModes CopyMode;
        // The creator gives a list, each item of which answers the binding's contract.
        public bool Multiple;
        // Builds the value in the given container; null builds the concrete type with new.
        public Func<DiContainer, InjectContext, Type, object> Creator;
        public GameObjectOptions GameObject;

        public void SetInstance(object instance)
        {
            Creator = (c, ctx, t) => instance;
        }

        public bool Matches(InjectContext context)
        {
            if (!Equals(Id, context.Identifier))
            {
                return false;
            }
            return Condition == null || Condition(context);
        }

        public Type ConcreteFor(Type requested)
        {
            var concrete = ConcreteType ?? requested;
            if (concrete.IsGenericTypeDefinition && requested.IsGenericType)
            {
                concrete = concrete.MakeGenericType(requested.GetGenericArguments());
            }
            if (concrete.IsGenericTypeDefinition)
            {
                concrete = requested;
            }
            return concrete;
        }

        public object GetInstance(DiContainer requester, InjectContext context)
        {
            var container = CopyMode == CopyModes.None ? Owner : requester;
            var concrete = ConcreteFor(context.MemberType);
            if (Scope == ScopeTypes.Transient)
            {
                return Create(container, context, concrete, null);
            }
            var key = (container, concrete);
            if (_cache.TryGetValue(key, out var cached))
            {
                return cached;
            }
            if (Scope == ScopeTypes.Single && Creator == null)
            {
                // AsSingle: one instance of the concrete type for every binding of this container
                var single = container.GetSingleton(concrete);
                if (single != null)
                {
                    _cache[key] = single;
                    return single;
                }
            }
            return Create(container, context, concrete, instance =>
            {
                _cache[key] = instance;
                if (Scope == ScopeTypes.Single && Creator == null)
                {
                    container.SetSingleton(concrete, instance);
                }
            });
        }

        object Create(DiContainer container, InjectContext context, Type concrete, Action<object> store)
        {
            object instance;
            if (Creator != null)
            {
                instance = Creator(container, context, concrete);
                store?.Invoke(instance);
            }
            else if (typeof(Component).IsAssignableFrom(concrete))
            {
                // a component needs a game object: FromNew of a component makes one for it
                instance = container.InstantiateComponentOnNewGameObjectInternal(concrete, GameObject,
                    new List<TypeValuePair>(Arguments), context, store);
            }
            else
            {
                instance = container.InstantiateInternal(concrete, new List<TypeValuePair>(Arguments), context, store);
            }
            return instance;
        }
    }

    // ------------------------------------------------------------------ binders, last stage first

    public class NonLazyBinder
    {
        internal NonLazyBinder(Binding binding)
        {
            Binding = binding;
        }

        internal Binding Binding { get; }

        public void NonLazy()
        {
            Binding.NonLazy = true;
        }

        public void Lazy()
        {
            Binding.NonLazy = false;
        }
    }

    public class CopyNonLazyBinder : NonLazyBinder
    {
        internal CopyNonLazyBinder(Binding binding)
            : base(binding)
        {
        }

        public NonLazyBinder CopyIntoAllSubContainers()
        {
            Binding.CopyMode = CopyModes.Copy;
            return this;
        }

    }

    public class ConditionCopyNonLazyBinder : CopyNonLazyBinder
    {
        internal ConditionCopyNonLazyBinder(Binding binding)
            : base(binding)
        {
        }

        public CopyNonLazyBinder When(Func<InjectContext, bool> condition)
        {
            Binding.Condition = condition;
            return this;
        }

        public CopyNonLazyBinder WhenInjectedInto<T>()
        {
            return WhenInjectedInto(typeof(T));
        }

        public CopyNonLazyBinder WhenInjectedInto(params Type[] targets)
        {
            return When(context => context.ObjectType != null && targets.Any(t => t.IsAssignableFrom(context.ObjectType)));
        }
    }

    public class ArgConditionCopyNonLazyBinder : ConditionCopyNonLazyBinder
    {
        internal ArgConditionCopyNonLazyBinder(Binding binding)
            : base(binding)
        {
        }

        public ConditionCopyNonLazyBinder WithArguments(params object[] args)
        {
            Binding.Arguments.AddRange(InjectUtil.CreateArgList(args));
            return this;
        }

        // This container keeps what a binding built per binding already, so instances of two
        // bindings never mix; the id only names the cached instances.
        public ConditionCopyNonLazyBinder WithConcreteId(object concreteIdentifier)
        {
            return this;
        }

        public ConditionCopyNonLazyBinder WithArguments<TParam1, TParam2, TParam3, TParam4>(
            TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4)
        {
            Binding.Arguments.AddRange(InjectUtil.CreateArgListExplicit(param1, param2, param3, param4));
            return this;
        }

    }

    public class ScopeArgConditionCopyNonLazyBinder : ArgConditionCopyNonLazyBinder
    {
        internal ScopeArgConditionCopyNonLazyBinder(Binding binding)
            : base(binding)
        {
        }

        public ArgConditionCopyNonLazyBinder AsSingle()
        {
            Binding.Scope = ScopeTypes.Single;
            return this;
        }

        public ArgConditionCopyNonLazyBinder AsCached()
        {
            Binding.Scope = ScopeTypes.Cached;
            return this;
        }

        public ArgConditionCopyNonLazyBinder AsTransient()
        {
            Binding.Scope = ScopeTypes.Transient;
            return this;
        }
    }

    public class IdScopeConditionCopyNonLazyBinder : ScopeArgConditionCopyNonLazyBinder
    {
        internal IdScopeConditionCopyNonLazyBinder(Binding binding)
            : base(binding)
        {
        }

        public ScopeArgConditionCopyNonLazyBinder WithId(object identifier)
        {
            Binding.Id = identifier;
            return this;
        }
    }

    /// <summary>
    /// After a From that makes a game object: its name and parent.
    /// </summary>
    public class TransformScopeArgConditionCopyNonLazyBinder : ScopeArgConditionCopyNonLazyBinder
    {
        readonly GameObjectOptions _options;

        internal TransformScopeArgConditionCopyNonLazyBinder(Binding binding, GameObjectOptions options)
            : base(binding)
        {
            _options = options;
        }

        public TransformScopeArgConditionCopyNonLazyBinder WithGameObjectName(string gameObjectName)
        {
            _options.Name = gameObjectName;
            return this;
        }

        public TransformScopeArgConditionCopyNonLazyBinder UnderTransform(Transform parent)
        {
            _options.Parent = context => parent;
            return this;
        }

        public TransformScopeArgConditionCopyNonLazyBinder UnderTransform(Func<InjectContext, Transform> parentGetter)
        {
            _options.Parent = parentGetter;
            return this;
        }
    }

    /// <summary>
    /// After a sub-container From: the parent of the game objects that the sub-container makes.
    /// </summary>
    public class DefaultParentScopeArgConditionCopyNonLazyBinder : ScopeArgConditionCopyNonLazyBinder
    {
        readonly SubContainerSource _source;

        internal DefaultParentScopeArgConditionCopyNonLazyBinder(Binding binding, SubContainerSource source)
            : base(binding)
        {
            _source = source;
        }

        public ScopeArgConditionCopyNonLazyBinder WithDefaultGameObjectParent(string gameObjectName)
        {
            _source.DefaultParentName = gameObjectName;
            return this;
        }
    }

    public class FromBinder : ScopeArgConditionCopyNonLazyBinder
    {
        internal FromBinder(Binding binding)
            : base(binding)
        {
        }

        public ScopeArgConditionCopyNonLazyBinder FromNew()
        {
            Binding.Creator = null;
            return this;
        }

        public ScopeArgConditionCopyNonLazyBinder FromMethodUntyped(Func<InjectContext, object> method)
        {
            Binding.Creator = (container, context, concrete) => method(context);
            return this;
        }

        public ScopeArgConditionCopyNonLazyBinder FromResolve()
        {
            return FromResolve(null);
        }

        public ScopeArgConditionCopyNonLazyBinder FromResolve(object subIdentifier)
        {
            Binding.Creator = (container, context, concrete) =>
                container.Resolve(new InjectContext(container, concrete, subIdentifier)
                {
                    ObjectType = context.ObjectType,
                    ParentContext = context.ParentContext,
                    Optional = context.Optional,
                });
            return this;
        }

        public TransformScopeArgConditionCopyNonLazyBinder FromComponentInNewPrefab(UnityEngine.Object prefab)
        {
            var options = Binding.GameObject = new GameObjectOptions();
            Binding.Creator = (container, context, concrete) =>
                container.InstantiatePrefabForComponentInternal(concrete, prefab, options.ParentFor(container, context),
                    options.Name, new List<TypeValuePair>(Binding.Arguments), context);
            return new TransformScopeArgConditionCopyNonLazyBinder(Binding, options);
        }

        public TransformScopeArgConditionCopyNonLazyBinder FromComponentInNewPrefab(UnityEngine.Object prefab, string gameObjectName)
        {
            return FromComponentInNewPrefab(prefab).WithGameObjectName(gameObjectName);
        }

        public TransformScopeArgConditionCopyNonLazyBinder FromComponentInNewPrefabResource(string resourcePath)
        {
            var options = Binding.GameObject = new GameObjectOptions();
            Binding.Creator = (container, context, concrete) =>
                container.InstantiatePrefabForComponentInternal(concrete, Resources.Load<GameObject>(resourcePath),
                    options.ParentFor(container, context), options.Name, new List<TypeValuePair>(Binding.Arguments), context);
            return new TransformScopeArgConditionCopyNonLazyBinder(Binding, options);
        }

        public TransformScopeArgConditionCopyNonLazyBinder FromComponentInNewPrefabResource(string resourcePath, string gameObjectName)
        {
            return FromComponentInNewPrefabResource(resourcePath).WithGameObjectName(gameObjectName);
        }

        public TransformScopeArgConditionCopyNonLazyBinder FromNewComponentOnNewGameObject()
        {
            var options = Binding.GameObject = new GameObjectOptions();
            Binding.Creator = (container, context, concrete) =>
                container.InstantiateComponentOnNewGameObjectInternal(concrete, options,
                    new List<TypeValuePair>(Binding.Arguments), context, null);
            return new TransformScopeArgConditionCopyNonLazyBinder(Binding, options);
        }

        public TransformScopeArgConditionCopyNonLazyBinder FromNewComponentOnNewGameObject(string gameObjectName)
        {
            return FromNewComponentOnNewGameObject().WithGameObjectName(gameObjectName);
        }

        public SubContainerBinder FromSubContainerResolve()
        {
            return FromSubContainerResolve(null);
        }

        public SubContainerBinder FromSubContainerResolve(object subIdentifier)
        {
            var source = new SubContainerSource();
            Binding.Creator = (container, context, concrete) =>
                source.Get(container, context).Resolve(new InjectContext(null, concrete, subIdentifier));
            return new SubContainerBinder(Binding, source);
        }

        public SubContainerBinder FromSubContainerResolveAll()
        {
            var source = new SubContainerSource();
            Binding.Multiple = true;
            // Only the sub-container's own bindings: its parent may hold this very binding.
            Binding.Creator = (container, context, concrete) =>
            {
                var sub = source.Get(container, context);
                return sub.ResolveAllInternal(new InjectContext(sub, concrete) { LocalOnly = true });
            };
            return new SubContainerBinder(Binding, source);
        }
    }

    public class FromBinderGeneric<TContract> : FromBinder
    {
        internal FromBinderGeneric(Binding binding)
            : base(binding)
        {
        }

        public ScopeArgConditionCopyNonLazyBinder FromInstance(TContract instance)
        {
            Binding.SetInstance(instance);
            return this;
        }

        public ScopeArgConditionCopyNonLazyBinder FromMethod(Func<InjectContext, TContract> method)
        {
            Binding.Creator = (container, context, concrete) => method(context);
            return this;
        }

        public ScopeArgConditionCopyNonLazyBinder FromMethod(Func<TContract> method)
        {
            Binding.Creator = (container, context, concrete) => method();
            return this;
        }

        public ScopeArgConditionCopyNonLazyBinder FromResolveGetter<TObj>(Func<TObj, TContract> getter)
        {
            return FromResolveGetter(null, getter);
        }

        public ScopeArgConditionCopyNonLazyBinder FromResolveGetter<TObj>(object identifier, Func<TObj, TContract> getter)
        {
            Binding.Creator = (container, context, concrete) =>
                getter((TObj)container.Resolve(new InjectContext(container, typeof(TObj), identifier)));
            return this;
        }

        public ScopeArgConditionCopyNonLazyBinder FromFactory<TFactory>()
            where TFactory : IFactory<TContract>
        {
            Binding.Creator = (container, context, concrete) =>
                ((TFactory)container.InstantiateInternal(typeof(TFactory), new List<TypeValuePair>(), context, null)).Create();
            return this;
        }

        public ScopeArgConditionCopyNonLazyBinder FromIFactory(Action<ConcreteBinderGeneric<IFactory<TContract>>> factoryBindGenerator)
        {
            var source = new SubContainerSource
            {
                Install = sub => factoryBindGenerator(sub.Bind<IFactory<TContract>>()),
            };
            Binding.Creator = (container, context, concrete) =>
                source.Get(container, context).Resolve<IFactory<TContract>>().Create();
            return this;
        }
    }

    public class ConcreteBinderGeneric<TContract> : FromBinderGeneric<TContract>
    {
        internal ConcreteBinderGeneric(Binding binding)
            : base(binding)
        {
        }

        public FromBinderGeneric<TConcrete> To<TConcrete>()
            where TConcrete : TContract
        {
            Binding.ConcreteType = typeof(TConcrete);
            return new FromBinderGeneric<TConcrete>(Binding);
        }

        public FromBinderGeneric<TContract> To(Type concreteType)
        {
            Binding.ConcreteType = concreteType;
            return this;
        }
    }

    public class ConcreteIdBinderGeneric<TContract> : ConcreteBinderGeneric<TContract>
    {
        internal ConcreteIdBinderGeneric(Binding binding)
            : base(binding)
        {
        }

        public ConcreteBinderGeneric<TContract> WithId(object identifier)
        {
            Binding.Id = identifier;
            return this;
        }
    }

    // ------------------------------------------------------------------ sub-containers

    /// <summary>
    /// Makes the sub-container of a binding once per container that asks, and keeps it.
    /// </summary>
    internal class SubContainerSource
    {
        readonly Dictionary<DiContainer, DiContainer> _made = new Dictionary<DiContainer, DiContainer>();

        public Action<DiContainer> Install;
        public Func<DiContainer, InjectContext, DiContainer> Make;
        public string DefaultParentName;

        public DiContainer Get(DiContainer container, InjectContext context)
        {
            if (_made.TryGetValue(container, out var sub))
            {
                return sub;
            }
            if (Make != null)
            {
                sub = Make(container, context);
            }
            else
            {
                sub = container.CreateSubContainer();
                if (DefaultParentName != null)
                {
                    sub.DefaultParent = new GameObject(DefaultParentName).transform;
                }
                Install?.Invoke(sub);
            }
            _made[container] = sub;
            sub.ResolveRoots();
            return sub;
        }
    }

    public class SubContainerBinder
    {
        readonly Binding _binding;
        readonly SubContainerSource _source;

        internal SubContainerBinder(Binding binding, SubContainerSource source)
        {
            _binding = binding;
            _source = source;
        }

        public DefaultParentScopeArgConditionCopyNonLazyBinder ByInstaller<TInstaller>()
            where TInstaller : InstallerBase
        {
            return ByInstaller(typeof(TInstaller));
        }

        public DefaultParentScopeArgConditionCopyNonLazyBinder ByInstaller(Type installerType)
        {
            _source.Install = sub => ((InstallerBase)sub.Instantiate(installerType, _binding.Arguments)).InstallBindings();
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _source);
        }

        public DefaultParentScopeArgConditionCopyNonLazyBinder ByMethod(Action<DiContainer> installMethod)
        {
            _source.Install = installMethod;
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _source);
        }

        public ScopeArgConditionCopyNonLazyBinder ByInstance(DiContainer subContainer)
        {
            _source.Make = (container, context) => subContainer;
            return new ScopeArgConditionCopyNonLazyBinder(_binding);
        }

        public ScopeArgConditionCopyNonLazyBinder ByNewContextPrefab(UnityEngine.Object prefab)
        {
            _source.Make = (container, context) => GameObjectContext.CreateFromPrefab(container, prefab);
            return new ScopeArgConditionCopyNonLazyBinder(_binding);
        }
    }
}
