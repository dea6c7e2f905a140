// Replacement of the DI container the program was written for: factories. A factory class
// derived from PlaceholderFactory is bound with BindFactory; its Create builds a new value the
// way the binding says (new, a prefab copy, a new component, a sub-container, a method).
// Generated for every parameter count the callers use (0 to 6).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zenject
{
    /// <summary>
    /// BindFactory and BindIFactory make one FactoryInfo per binding. They register the factory
    /// class as a cached binding that builds it with the factory arguments and then calls Setup, so
    /// every factory from that binding shares this FactoryInfo and container. The binders returned
    /// from there (WithId, To, the From and By methods) only write into that FactoryInfo, chiefly
    /// its Creator, so a later choice replaces an earlier one. Create packs its parameters in
    /// order, and the creators read them back by position. CreateValue passes them to
    /// FactoryInfo.Create, which runs the Creator or, with none set, builds the concrete type
    /// directly or as a component on a new game object.
    /// </summary>
    public interface IFactory
    {
    }

    /// <summary>
    /// How the values of one factory or pool binding are made.
    /// </summary>
    internal class FactoryInfo
    {
        public Type ValueType;
        public Type ConcreteType;
        public Func<DiContainer, InjectContext, List<TypeValuePair>, object> Creator;
        public readonly List<TypeValuePair> FactoryArguments = new List<TypeValuePair>();
        public readonly GameObjectOptions GameObject = new GameObjectOptions();
        public readonly SubContainerSource SubContainer = new SubContainerSource();
        public int InitialSize;

        public Type Concrete
        {
            get { return ConcreteType ?? ValueType; }
        }

        public object Create(DiContainer container, InjectContext context, List<TypeValuePair> args)
        {
            if (Creator != null)
            {
                return Creator(container, context, args);
            }
            if (typeof(Component).IsAssignableFrom(Concrete))
            {
                return container.InstantiateComponentOnNewGameObjectInternal(Concrete, GameObject, args, context, null);
            }
            return container.InstantiateInternal(Concrete, args, context, null);
        }

        public DiContainer NewSubContainer(DiContainer container)
        {
            var sub = container.CreateSubContainer();
            if (SubContainer.DefaultParentName != null)
            {
                sub.DefaultParent = new UnityEngine.GameObject(SubContainer.DefaultParentName).transform;
            }
            return sub;
        }
    }

    /// <summary>
    /// What every placeholder factory gets from its binding.
    /// </summary>
    public abstract class PlaceholderFactoryBase : IValidatable
    {
        internal FactoryInfo Info;
        internal DiContainer FactoryContainer;

        internal void Setup(DiContainer container, FactoryInfo info)
        {
            FactoryContainer = container;
            Info = info;
        }

        internal object CreateValue(List<TypeValuePair> args)
        {
            if (Info == null)
            {
                throw new ZenjectException("The factory '" + GetType() + "' was not bound with BindFactory");
            }
            return Info.Create(FactoryContainer, new InjectContext(FactoryContainer, Info.ValueType) { ObjectType = GetType() }, args);
        }

        /// <summary>
        /// Empty in this stub, so validating the container never tries to build this factory's
        /// values; in Zenject the factory's Validate asks its provider for an instance with default
        /// arguments for each parameter type and reports what fails.
        /// </summary>
        public virtual void Validate()
        {
        }
    }

    /// <summary>
    /// The binder stages of a factory binding that do not depend on the value type.
    /// </summary>
    public class FactoryFromBinderBase : ScopeArgConditionCopyNonLazyBinder
    {
        internal FactoryFromBinderBase(Binding binding, FactoryInfo info)
            : base(binding)
        {
            Info = info;
        }

        internal FactoryInfo Info { get; }

        public ConditionCopyNonLazyBinder FromNew()
        {
            Info.Creator = null;
            return this;
        }

        public ConditionCopyNonLazyBinder FromResolve()
        {
            return FromResolve(null);
        }

        public ConditionCopyNonLazyBinder FromResolve(object subIdentifier)
        {
            Info.Creator = (container, context, args) => container.Resolve(new InjectContext(container, Info.Concrete, subIdentifier));
            return this;
        }

        public TransformScopeArgConditionCopyNonLazyBinder FromComponentInNewPrefab(UnityEngine.Object prefab)
        {
            Info.Creator = (container, context, args) => container.InstantiatePrefabForComponentInternal(
                Info.Concrete, prefab, Info.GameObject.ParentFor(container, context), Info.GameObject.Name, args, context);
            return new TransformScopeArgConditionCopyNonLazyBinder(Binding, Info.GameObject);
        }

        public TransformScopeArgConditionCopyNonLazyBinder FromComponentInNewPrefabResource(string resourcePath)
        {
            Info.Creator = (container, context, args) => container.InstantiatePrefabForComponentInternal(
                Info.Concrete, Resources.Load<UnityEngine.GameObject>(resourcePath), Info.GameObject.ParentFor(container, context),
                Info.GameObject.Name, args, context);
            return new TransformScopeArgConditionCopyNonLazyBinder(Binding, Info.GameObject);
        }

        public TransformScopeArgConditionCopyNonLazyBinder FromNewComponentOnNewGameObject()
        {
            Info.Creator = (container, context, args) => container.InstantiateComponentOnNewGameObjectInternal(
                Info.Concrete, Info.GameObject, args, context, null);
            return new TransformScopeArgConditionCopyNonLazyBinder(Binding, Info.GameObject);
        }

        // Binds the factory class itself with the binding's contract and builds it.
        internal static Binding BindFactoryClass(DiContainer container, Type contract, Type factoryType, FactoryInfo info)
        {
            var binding = container.AddBinding(new[] { contract });
            binding.Scope = ScopeTypes.Cached;
            binding.Creator = (c, context, concrete) => c.InstantiateInternal(factoryType,
                new List<TypeValuePair>(info.FactoryArguments), context, o => ((PlaceholderFactoryBase)o).Setup(c, info));
            return binding;
        }
    }


    public interface IFactory<TValue> : IFactory
    {
        TValue Create();
    }

    public class PlaceholderFactory<TValue> : PlaceholderFactoryBase, IFactory<TValue>
    {
        public virtual TValue Create()
        {
            return (TValue)CreateValue(new List<TypeValuePair>());
        }
    }


    public class FactoryFromBinder<TContract> : FactoryFromBinderBase
    {
        internal FactoryFromBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public ConditionCopyNonLazyBinder FromMethod(Func<DiContainer, TContract> method)
        {
            Info.Creator = (container, context, args) => method(container);
            return this;
        }

        public ArgConditionCopyNonLazyBinder FromFactory<TFactory>()
            where TFactory : IFactory<TContract>
        {
            var made = new Dictionary<DiContainer, TFactory>();
            Info.Creator = (container, context, args) =>
            {
                if (!made.TryGetValue(container, out var factory))
                {
                    made[container] = factory = container.Instantiate<TFactory>(Binding.Arguments);
                }
                return factory.Create();
            };
            return this;
        }

        public ConditionCopyNonLazyBinder FromResolveGetter<TObj>(Func<TObj, TContract> getter)
        {
            Info.Creator = (container, context, args) => getter(container.Resolve<TObj>());
            return this;
        }

        public ConditionCopyNonLazyBinder FromInstance(TContract instance)
        {
            Info.Creator = (container, context, args) => instance;
            return this;
        }

        public FactorySubContainerBinder<TContract> FromSubContainerResolve()
        {
            return FromSubContainerResolve(null);
        }

        public FactorySubContainerBinder<TContract> FromSubContainerResolve(object subIdentifier)
        {
            return new FactorySubContainerBinder<TContract>(Binding, Info, subIdentifier);
        }
    }

    public class FactorySubContainerBinder<TContract>
    {
        readonly Binding _binding;
        readonly FactoryInfo _info;
        readonly object _subIdentifier;

        internal FactorySubContainerBinder(Binding binding, FactoryInfo info, object subIdentifier)
        {
            _binding = binding;
            _info = info;
            _subIdentifier = subIdentifier;
        }

        /// <summary>
        /// Each Create makes a new sub-container, installs the installer (built with the Create
        /// arguments) into it and resolves the value from it.
        /// </summary>
        public DefaultParentScopeArgConditionCopyNonLazyBinder ByInstaller<TInstaller>()
            where TInstaller : InstallerBase
        {
            _info.Creator = (container, context, args) =>
            {
                var sub = _info.NewSubContainer(container);
                sub.InstantiateExplicit<TInstaller>(args).InstallBindings();
                return Finish(sub);
            };
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _info.SubContainer);
        }

        public DefaultParentScopeArgConditionCopyNonLazyBinder ByMethod(Action<DiContainer> installMethod)
        {
            _info.Creator = (container, context, args) =>
            {
                var sub = _info.NewSubContainer(container);
                installMethod(sub);
                return Finish(sub);
            };
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _info.SubContainer);
        }

        object Finish(DiContainer sub)
        {
            sub.ResolveRoots();
            return sub.Resolve(new InjectContext(sub, _info.Concrete, _subIdentifier));
        }
    }

    public class FactoryToChoiceBinder<TContract> : FactoryFromBinder<TContract>
    {
        internal FactoryToChoiceBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public FactoryFromBinder<TConcrete> To<TConcrete>()
            where TConcrete : TContract
        {
            Info.ConcreteType = typeof(TConcrete);
            return new FactoryFromBinder<TConcrete>(Binding, Info);
        }

        public FactoryFromBinder<TContract> To(Type concreteType)
        {
            Info.ConcreteType = concreteType;
            return this;
        }
    }

    public class FactoryToChoiceIdBinder<TContract> : FactoryToChoiceBinder<TContract>
    {
        internal FactoryToChoiceIdBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public FactoryToChoiceBinder<TContract> WithId(object identifier)
        {
            Binding.Id = identifier;
            return this;
        }

        public FactoryToChoiceIdBinder<TContract> WithFactoryArguments(params object[] args)
        {
            Info.FactoryArguments.AddRange(InjectUtil.CreateArgList(args));
            return this;
        }
    }


    public interface IFactory<in TParam1, out TValue> : IFactory
    {
        TValue Create(TParam1 param1);
    }

    public class PlaceholderFactory<TParam1, TValue> : PlaceholderFactoryBase, IFactory<TParam1, TValue>
    {
        public virtual TValue Create(TParam1 param1)
        {
            return (TValue)CreateValue(InjectUtil.CreateArgListExplicit(param1));
        }
    }


    public class FactoryFromBinder<TParam1, TContract> : FactoryFromBinderBase
    {
        internal FactoryFromBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public ConditionCopyNonLazyBinder FromMethod(Func<DiContainer, TParam1, TContract> method)
        {
            Info.Creator = (container, context, args) => method(container, (TParam1)args[0].Value);
            return this;
        }

        public ArgConditionCopyNonLazyBinder FromFactory<TFactory>()
            where TFactory : IFactory<TParam1, TContract>
        {
            var made = new Dictionary<DiContainer, TFactory>();
            Info.Creator = (container, context, args) =>
            {
                if (!made.TryGetValue(container, out var factory))
                {
                    made[container] = factory = container.Instantiate<TFactory>(Binding.Arguments);
                }
                return factory.Create((TParam1)args[0].Value);
            };
            return this;
        }

        public ConditionCopyNonLazyBinder FromResolveGetter<TObj>(Func<TObj, TContract> getter)
        {
            Info.Creator = (container, context, args) => getter(container.Resolve<TObj>());
            return this;
        }

        public ConditionCopyNonLazyBinder FromInstance(TContract instance)
        {
            Info.Creator = (container, context, args) => instance;
            return this;
        }

        public FactorySubContainerBinder<TParam1, TContract> FromSubContainerResolve()
        {
            return FromSubContainerResolve(null);
        }

        public FactorySubContainerBinder<TParam1, TContract> FromSubContainerResolve(object subIdentifier)
        {
            return new FactorySubContainerBinder<TParam1, TContract>(Binding, Info, subIdentifier);
        }
    }

    public class FactorySubContainerBinder<TParam1, TContract>
    {
        readonly Binding _binding;
        readonly FactoryInfo _info;
        readonly object _subIdentifier;

        internal FactorySubContainerBinder(Binding binding, FactoryInfo info, object subIdentifier)
        {
            _binding = binding;
            _info = info;
            _subIdentifier = subIdentifier;
        }

        /// <summary>
        /// Each Create makes a new sub-container, installs the installer (built with the Create
        /// arguments) into it and resolves the value from it.
        /// </summary>
        public DefaultParentScopeArgConditionCopyNonLazyBinder ByInstaller<TInstaller>()
            where TInstaller : InstallerBase
        {
            _info.Creator = (container, context, args) =>
            {
                var sub = _info.NewSubContainer(container);
                sub.InstantiateExplicit<TInstaller>(args).InstallBindings();
                return Finish(sub);
            };
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _info.SubContainer);
        }

        public DefaultParentScopeArgConditionCopyNonLazyBinder ByMethod(Action<DiContainer, TParam1> installMethod)
        {
            _info.Creator = (container, context, args) =>
            {
                var sub = _info.NewSubContainer(container);
                installMethod(sub, (TParam1)args[0].Value);
                return Finish(sub);
            };
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _info.SubContainer);
        }

        object Finish(DiContainer sub)
        {
            sub.ResolveRoots();
            return sub.Resolve(new InjectContext(sub, _info.Concrete, _subIdentifier));
        }
    }

    public class FactoryToChoiceBinder<TParam1, TContract> : FactoryFromBinder<TParam1, TContract>
    {
        internal FactoryToChoiceBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public FactoryFromBinder<TParam1, TConcrete> To<TConcrete>()
            where TConcrete : TContract
        {
            Info.ConcreteType = typeof(TConcrete);
            return new FactoryFromBinder<TParam1, TConcrete>(Binding, Info);
        }

        public FactoryFromBinder<TParam1, TContract> To(Type concreteType)
        {
            Info.ConcreteType = concreteType;
            return this;
        }
    }

    public class FactoryToChoiceIdBinder<TParam1, TContract> : FactoryToChoiceBinder<TParam1, TContract>
    {
        internal FactoryToChoiceIdBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public FactoryToChoiceBinder<TParam1, TContract> WithId(object identifier)
        {
            Binding.Id = identifier;
            return this;
        }

        public FactoryToChoiceIdBinder<TParam1, TContract> WithFactoryArguments(params object[] args)
        {
            Info.FactoryArguments.AddRange(InjectUtil.CreateArgList(args));
            return this;
        }
    }


    public interface IFactory<TParam1, TParam2, TValue> : IFactory
    {
        TValue Create(TParam1 param1, TParam2 param2);
    }

    public class PlaceholderFactory<TParam1, TParam2, TValue> : PlaceholderFactoryBase, IFactory<TParam1, TParam2, TValue>
    {
        public virtual TValue Create(TParam1 param1, TParam2 param2)
        {
            return (TValue)CreateValue(InjectUtil.CreateArgListExplicit(param1, param2));
        }
    }


    public class FactoryFromBinder<TParam1, TParam2, TContract> : FactoryFromBinderBase
    {
        internal FactoryFromBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public ConditionCopyNonLazyBinder FromMethod(Func<DiContainer, TParam1, TParam2, TContract> method)
        {
            Info.Creator = (container, context, args) => method(container, (TParam1)args[0].Value, (TParam2)args[1].Value);
            return this;
        }

        public ArgConditionCopyNonLazyBinder FromFactory<TFactory>()
            where TFactory : IFactory<TParam1, TParam2, TContract>
        {
            var made = new Dictionary<DiContainer, TFactory>();
            Info.Creator = (container, context, args) =>
            {
                if (!made.TryGetValue(container, out var factory))
                {
                    made[container] = factory = container.Instantiate<TFactory>(Binding.Arguments);
                }
                return factory.Create((TParam1)args[0].Value, (TParam2)args[1].Value);
            };
            return this;
        }

        public ConditionCopyNonLazyBinder FromResolveGetter<TObj>(Func<TObj, TContract> getter)
        {
            Info.Creator = (container, context, args) => getter(container.Resolve<TObj>());
            return this;
        }

        public ConditionCopyNonLazyBinder FromInstance(TContract instance)
        {
            Info.Creator = (container, context, args) => instance;
            return this;
        }

        public FactorySubContainerBinder<TParam1, TParam2, TContract> FromSubContainerResolve()
        {
            return FromSubContainerResolve(null);
        }

        public FactorySubContainerBinder<TParam1, TParam2, TContract> FromSubContainerResolve(object subIdentifier)
        {
            return new FactorySubContainerBinder<TParam1, TParam2, TContract>(Binding, Info, subIdentifier);
        }
    }

    public class FactorySubContainerBinder<TParam1, TParam2, TContract>
    {
        readonly Binding _binding;
        readonly FactoryInfo _info;
        readonly object _subIdentifier;

        internal FactorySubContainerBinder(Binding binding, FactoryInfo info, object subIdentifier)
        {
            _binding = binding;
            _info = info;
            _subIdentifier = subIdentifier;
        }

        /// <summary>
        /// Each Create makes a new sub-container, installs the installer (built with the Create
        /// arguments) into it and resolves the value from it.
        /// </summary>
        public DefaultParentScopeArgConditionCopyNonLazyBinder ByInstaller<TInstaller>()
            where TInstaller : InstallerBase
        {
            _info.Creator = (container, context, args) =>
            {
                var sub = _info.NewSubContainer(container);
                sub.InstantiateExplicit<TInstaller>(args).InstallBindings();
                return Finish(sub);
            };
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _info.SubContainer);
        }

        public DefaultParentScopeArgConditionCopyNonLazyBinder ByMethod(Action<DiContainer, TParam1, TParam2> installMethod)
        {
            _info.Creator = (container, context, args) =>
            {
                var sub = _info.NewSubContainer(container);
                installMethod(sub, (TParam1)args[0].Value, (TParam2)args[1].Value);
                return Finish(sub);
            };
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _info.SubContainer);
        }

        object Finish(DiContainer sub)
        {
            sub.ResolveRoots();
            return sub.Resolve(new InjectContext(sub, _info.Concrete, _subIdentifier));
        }
    }

    public class FactoryToChoiceBinder<TParam1, TParam2, TContract> : FactoryFromBinder<TParam1, TParam2, TContract>
    {
        internal FactoryToChoiceBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public FactoryFromBinder<TParam1, TParam2, TConcrete> To<TConcrete>()
            where TConcrete : TContract
        {
            Info.ConcreteType = typeof(TConcrete);
            return new FactoryFromBinder<TParam1, TParam2, TConcrete>(Binding, Info);
        }

        public FactoryFromBinder<TParam1, TParam2, TContract> To(Type concreteType)
        {
            Info.ConcreteType = concreteType;
            return this;
        }
    }

    public class FactoryToChoiceIdBinder<TParam1, TParam2, TContract> : FactoryToChoiceBinder<TParam1, TParam2, TContract>
    {
        internal FactoryToChoiceIdBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public FactoryToChoiceBinder<TParam1, TParam2, TContract> WithId(object identifier)
        {
            Binding.Id = identifier;
            return this;
        }

        public FactoryToChoiceIdBinder<TParam1, TParam2, TContract> WithFactoryArguments(params object[] args)
        {
            Info.FactoryArguments.AddRange(InjectUtil.CreateArgList(args));
            return this;
        }
    }


    public interface IFactory<TParam1, TParam2, TParam3, TValue> : IFactory
    {
        TValue Create(TParam1 param1, TParam2 param2, TParam3 param3);
    }

    public class PlaceholderFactory<TParam1, TParam2, TParam3, TValue> : PlaceholderFactoryBase, IFactory<TParam1, TParam2, TParam3, TValue>
    {
        public virtual TValue Create(TParam1 param1, TParam2 param2, TParam3 param3)
        {
            return (TValue)CreateValue(InjectUtil.CreateArgListExplicit(param1, param2, param3));
        }
    }


    public class FactoryFromBinder<TParam1, TParam2, TParam3, TContract> : FactoryFromBinderBase
    {
        internal FactoryFromBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public ConditionCopyNonLazyBinder FromMethod(Func<DiContainer, TParam1, TParam2, TParam3, TContract> method)
        {
            Info.Creator = (container, context, args) => method(container, (TParam1)args[0].Value, (TParam2)args[1].Value, (TParam3)args[2].Value);
            return this;
        }

        public ArgConditionCopyNonLazyBinder FromFactory<TFactory>()
            where TFactory : IFactory<TParam1, TParam2, TParam3, TContract>
        {
            var made = new Dictionary<DiContainer, TFactory>();
            Info.Creator = (container, context, args) =>
            {
                if (!made.TryGetValue(container, out var factory))
                {
                    made[container] = factory = container.Instantiate<TFactory>(Binding.Arguments);
                }
                return factory.Create((TParam1)args[0].Value, (TParam2)args[1].Value, (TParam3)args[2].Value);
            };
            return this;
        }

        public ConditionCopyNonLazyBinder FromResolveGetter<TObj>(Func<TObj, TContract> getter)
        {
            Info.Creator = (container, context, args) => getter(container.Resolve<TObj>());
            return this;
        }

        public ConditionCopyNonLazyBinder FromInstance(TContract instance)
        {
            Info.Creator = (container, context, args) => instance;
            return this;
        }

        public FactorySubContainerBinder<TParam1, TParam2, TParam3, TContract> FromSubContainerResolve()
        {
            return FromSubContainerResolve(null);
        }

        public FactorySubContainerBinder<TParam1, TParam2, TParam3, TContract> FromSubContainerResolve(object subIdentifier)
        {
            return new FactorySubContainerBinder<TParam1, TParam2, TParam3, TContract>(Binding, Info, subIdentifier);
        }
    }

    public class FactorySubContainerBinder<TParam1, TParam2, TParam3, TContract>
    {
        readonly Binding _binding;
        readonly FactoryInfo _info;
        readonly object _subIdentifier;

        internal FactorySubContainerBinder(Binding binding, FactoryInfo info, object subIdentifier)
        {
            _binding = binding;
            _info = info;
            _subIdentifier = subIdentifier;
        }

        /// <summary>
        /// Each Create makes a new sub-container, installs the installer (built with the Create
        /// arguments) into it and resolves the value from it.
        /// </summary>
        public DefaultParentScopeArgConditionCopyNonLazyBinder ByInstaller<TInstaller>()
            where TInstaller : InstallerBase
        {
            _info.Creator = (container, context, args) =>
            {
                var sub = _info.NewSubContainer(container);
                sub.InstantiateExplicit<TInstaller>(args).InstallBindings();
                return Finish(sub);
            };
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _info.SubContainer);
        }

        public DefaultParentScopeArgConditionCopyNonLazyBinder ByMethod(Action<DiContainer, TParam1, TParam2, TParam3> installMethod)
        {
            _info.Creator = (container, context, args) =>
            {
                var sub = _info.NewSubContainer(container);
                installMethod(sub, (TParam1)args[0].Value, (TParam2)args[1].Value, (TParam3)args[2].Value);
                return Finish(sub);
            };
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _info.SubContainer);
        }

        object Finish(DiContainer sub)
        {
            sub.ResolveRoots();
            return sub.Resolve(new InjectContext(sub, _info.Concrete, _subIdentifier));
        }
    }

    public class FactoryToChoiceBinder<TParam1, TParam2, TParam3, TContract> : FactoryFromBinder<TParam1, TParam2, TParam3, TContract>
    {
        internal FactoryToChoiceBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public FactoryFromBinder<TParam1, TParam2, TParam3, TConcrete> To<TConcrete>()
            where TConcrete : TContract
        {
            Info.ConcreteType = typeof(TConcrete);
            return new FactoryFromBinder<TParam1, TParam2, TParam3, TConcrete>(Binding, Info);
        }

        public FactoryFromBinder<TParam1, TParam2, TParam3, TContract> To(Type concreteType)
        {
            Info.ConcreteType = concreteType;
            return this;
        }
    }

    public class FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TContract> : FactoryToChoiceBinder<TParam1, TParam2, TParam3, TContract>
    {
        internal FactoryToChoiceIdBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public FactoryToChoiceBinder<TParam1, TParam2, TParam3, TContract> WithId(object identifier)
        {
            Binding.Id = identifier;
            return this;
        }

        public FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TContract> WithFactoryArguments(params object[] args)
        {
            Info.FactoryArguments.AddRange(InjectUtil.CreateArgList(args));
            return this;
        }
    }


    public interface IFactory<TParam1, TParam2, TParam3, TParam4, TValue> : IFactory
    {
        TValue Create(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4);
    }

    public class PlaceholderFactory<TParam1, TParam2, TParam3, TParam4, TValue> : PlaceholderFactoryBase, IFactory<TParam1, TParam2, TParam3, TParam4, TValue>
    {
        public virtual TValue Create(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4)
        {
            return (TValue)CreateValue(InjectUtil.CreateArgListExplicit(param1, param2, param3, param4));
        }
    }


    public class FactoryFromBinder<TParam1, TParam2, TParam3, TParam4, TContract> : FactoryFromBinderBase
    {
        internal FactoryFromBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public ConditionCopyNonLazyBinder FromMethod(Func<DiContainer, TParam1, TParam2, TParam3, TParam4, TContract> method)
        {
            Info.Creator = (container, context, args) => method(container, (TParam1)args[0].Value, (TParam2)args[1].Value, (TParam3)args[2].Value, (TParam4)args[3].Value);
            return this;
        }

        public ArgConditionCopyNonLazyBinder FromFactory<TFactory>()
            where TFactory : IFactory<TParam1, TParam2, TParam3, TParam4, TContract>
        {
            var made = new Dictionary<DiContainer, TFactory>();
            Info.Creator = (container, context, args) =>
            {
                if (!made.TryGetValue(container, out var factory))
                {
                    made[container] = factory = container.Instantiate<TFactory>(Binding.Arguments);
                }
                return factory.Create((TParam1)args[0].Value, (TParam2)args[1].Value, (TParam3)args[2].Value, (TParam4)args[3].Value);
            };
            return this;
        }

        public ConditionCopyNonLazyBinder FromResolveGetter<TObj>(Func<TObj, TContract> getter)
        {
            Info.Creator = (container, context, args) => getter(container.Resolve<TObj>());
            return this;
        }

        public ConditionCopyNonLazyBinder FromInstance(TContract instance)
        {
            Info.Creator = (container, context, args) => instance;
            return this;
        }

        public FactorySubContainerBinder<TParam1, TParam2, TParam3, TParam4, TContract> FromSubContainerResolve()
        {
            return FromSubContainerResolve(null);
        }

        public FactorySubContainerBinder<TParam1, TParam2, TParam3, TParam4, TContract> FromSubContainerResolve(object subIdentifier)
        {
            return new FactorySubContainerBinder<TParam1, TParam2, TParam3, TParam4, TContract>(Binding, Info, subIdentifier);
        }
    }

    public class FactorySubContainerBinder<TParam1, TParam2, TParam3, TParam4, TContract>
    {
        readonly Binding _binding;
        readonly FactoryInfo _info;
        readonly object _subIdentifier;

        internal FactorySubContainerBinder(Binding binding, FactoryInfo info, object subIdentifier)
        {
            _binding = binding;
            _info = info;
            _subIdentifier = subIdentifier;
        }

        /// <summary>
        /// Each Create makes a new sub-container, installs the installer (built with the Create
        /// arguments) into it and resolves the value from it.
        /// </summary>
        public DefaultParentScopeArgConditionCopyNonLazyBinder ByInstaller<TInstaller>()
            where TInstaller : InstallerBase
        {
            _info.Creator = (container, context, args) =>
            {
                var sub = _info.NewSubContainer(container);
                sub.InstantiateExplicit<TInstaller>(args).InstallBindings();
                return Finish(sub);
            };
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _info.SubContainer);
        }

        public DefaultParentScopeArgConditionCopyNonLazyBinder ByMethod(Action<DiContainer, TParam1, TParam2, TParam3, TParam4> installMethod)
        {
            _info.Creator = (container, context, args) =>
            {
                var sub = _info.NewSubContainer(container);
                installMethod(sub, (TParam1)args[0].Value, (TParam2)args[1].Value, (TParam3)args[2].Value, (TParam4)args[3].Value);
                return Finish(sub);
            };
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _info.SubContainer);
        }

        object Finish(DiContainer sub)
        {
            sub.ResolveRoots();
            return sub.Resolve(new InjectContext(sub, _info.Concrete, _subIdentifier));
        }
    }

    public class FactoryToChoiceBinder<TParam1, TParam2, TParam3, TParam4, TContract> : FactoryFromBinder<TParam1, TParam2, TParam3, TParam4, TContract>
    {
        internal FactoryToChoiceBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public FactoryFromBinder<TParam1, TParam2, TParam3, TParam4, TConcrete> To<TConcrete>()
            where TConcrete : TContract
        {
            Info.ConcreteType = typeof(TConcrete);
            return new FactoryFromBinder<TParam1, TParam2, TParam3, TParam4, TConcrete>(Binding, Info);
        }

        public FactoryFromBinder<TParam1, TParam2, TParam3, TParam4, TContract> To(Type concreteType)
        {
            Info.ConcreteType = concreteType;
            return this;
        }
    }

    public class FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TContract> : FactoryToChoiceBinder<TParam1, TParam2, TParam3, TParam4, TContract>
    {
        internal FactoryToChoiceIdBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public FactoryToChoiceBinder<TParam1, TParam2, TParam3, TParam4, TContract> WithId(object identifier)
        {
            Binding.Id = identifier;
            return this;
        }

        public FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TContract> WithFactoryArguments(params object[] args)
        {
            Info.FactoryArguments.AddRange(InjectUtil.CreateArgList(args));
            return this;
        }
    }


    public interface IFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TValue> : IFactory
    {
        TValue Create(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5);
    }

    public class PlaceholderFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TValue> : PlaceholderFactoryBase, IFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TValue>
    {
        public virtual TValue Create(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5)
        {
            return (TValue)CreateValue(InjectUtil.CreateArgListExplicit(param1, param2, param3, param4, param5));
        }
    }


    public class FactoryFromBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract> : FactoryFromBinderBase
    {
        internal FactoryFromBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public ConditionCopyNonLazyBinder FromMethod(Func<DiContainer, TParam1, TParam2, TParam3, TParam4, TParam5, TContract> method)
        {
            Info.Creator = (container, context, args) => method(container, (TParam1)args[0].Value, (TParam2)args[1].Value, (TParam3)args[2].Value, (TParam4)args[3].Value, (TParam5)args[4].Value);
            return this;
        }

        public ArgConditionCopyNonLazyBinder FromFactory<TFactory>()
            where TFactory : IFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TContract>
        {
            var made = new Dictionary<DiContainer, TFactory>();
            Info.Creator = (container, context, args) =>
            {
                if (!made.TryGetValue(container, out var factory))
                {
                    made[container] = factory = container.Instantiate<TFactory>(Binding.Arguments);
                }
                return factory.Create((TParam1)args[0].Value, (TParam2)args[1].Value, (TParam3)args[2].Value, (TParam4)args[3].Value, (TParam5)args[4].Value);
            };
            return this;
        }

        public ConditionCopyNonLazyBinder FromResolveGetter<TObj>(Func<TObj, TContract> getter)
        {
            Info.Creator = (container, context, args) => getter(container.Resolve<TObj>());
            return this;
        }

        public ConditionCopyNonLazyBinder FromInstance(TContract instance)
        {
            Info.Creator = (container, context, args) => instance;
            return this;
        }

        public FactorySubContainerBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract> FromSubContainerResolve()
        {
            return FromSubContainerResolve(null);
        }

        public FactorySubContainerBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract> FromSubContainerResolve(object subIdentifier)
        {
            return new FactorySubContainerBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract>(Binding, Info, subIdentifier);
        }
    }

    public class FactorySubContainerBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract>
    {
        readonly Binding _binding;
        readonly FactoryInfo _info;
        readonly object _subIdentifier;

        internal FactorySubContainerBinder(Binding binding, FactoryInfo info, object subIdentifier)
        {
            _binding = binding;
            _info = info;
            _subIdentifier = subIdentifier;
        }

        /// <summary>
        /// Each Create makes a new sub-container, installs the installer (built with the Create
        /// arguments) into it and resolves the value from it.
        /// </summary>
        public DefaultParentScopeArgConditionCopyNonLazyBinder ByInstaller<TInstaller>()
            where TInstaller : InstallerBase
        {
            _info.Creator = (container, context, args) =>
            {
                var sub = _info.NewSubContainer(container);
                sub.InstantiateExplicit<TInstaller>(args).InstallBindings();
                return Finish(sub);
            };
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _info.SubContainer);
        }

        public DefaultParentScopeArgConditionCopyNonLazyBinder ByMethod(Action<DiContainer, TParam1, TParam2, TParam3, TParam4, TParam5> installMethod)
        {
            _info.Creator = (container, context, args) =>
            {
                var sub = _info.NewSubContainer(container);
                installMethod(sub, (TParam1)args[0].Value, (TParam2)args[1].Value, (TParam3)args[2].Value, (TParam4)args[3].Value, (TParam5)args[4].Value);
                return Finish(sub);
            };
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _info.SubContainer);
        }

        object Finish(DiContainer sub)
        {
            sub.ResolveRoots();
            return sub.Resolve(new InjectContext(sub, _info.Concrete, _subIdentifier));
        }
    }

    public class FactoryToChoiceBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract> : FactoryFromBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract>
    {
        internal FactoryToChoiceBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public FactoryFromBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TConcrete> To<TConcrete>()
            where TConcrete : TContract
        {
            Info.ConcreteType = typeof(TConcrete);
            return new FactoryFromBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TConcrete>(Binding, Info);
        }

        public FactoryFromBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract> To(Type concreteType)
        {
            Info.ConcreteType = concreteType;
            return this;
        }
    }

    public class FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract> : FactoryToChoiceBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract>
    {
        internal FactoryToChoiceIdBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public FactoryToChoiceBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract> WithId(object identifier)
        {
            Binding.Id = identifier;
            return this;
        }

        public FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract> WithFactoryArguments(params object[] args)
        {
            Info.FactoryArguments.AddRange(InjectUtil.CreateArgList(args));
            return this;
        }
    }


    public interface IFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue> : IFactory
    {
        TValue Create(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6);
    }

    public class PlaceholderFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue> : PlaceholderFactoryBase, IFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue>
    {
        public virtual TValue Create(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6)
        {
            return (TValue)CreateValue(InjectUtil.CreateArgListExplicit(param1, param2, param3, param4, param5, param6));
        }
    }


    public class FactoryFromBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract> : FactoryFromBinderBase
    {
        internal FactoryFromBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public ConditionCopyNonLazyBinder FromMethod(Func<DiContainer, TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract> method)
        {
            Info.Creator = (container, context, args) => method(container, (TParam1)args[0].Value, (TParam2)args[1].Value, (TParam3)args[2].Value, (TParam4)args[3].Value, (TParam5)args[4].Value, (TParam6)args[5].Value);
            return this;
        }

        public ArgConditionCopyNonLazyBinder FromFactory<TFactory>()
            where TFactory : IFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract>
        {
            var made = new Dictionary<DiContainer, TFactory>();
            Info.Creator = (container, context, args) =>
            {
                if (!made.TryGetValue(container, out var factory))
                {
                    made[container] = factory = container.Instantiate<TFactory>(Binding.Arguments);
                }
                return factory.Create((TParam1)args[0].Value, (TParam2)args[1].Value, (TParam3)args[2].Value, (TParam4)args[3].Value, (TParam5)args[4].Value, (TParam6)args[5].Value);
            };
            return this;
        }

        public ConditionCopyNonLazyBinder FromResolveGetter<TObj>(Func<TObj, TContract> getter)
        {
            Info.Creator = (container, context, args) => getter(container.Resolve<TObj>());
            return this;
        }

        public ConditionCopyNonLazyBinder FromInstance(TContract instance)
        {
            Info.Creator = (container, context, args) => instance;
            return this;
        }

        public FactorySubContainerBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract> FromSubContainerResolve()
        {
            return FromSubContainerResolve(null);
        }

        public FactorySubContainerBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract> FromSubContainerResolve(object subIdentifier)
        {
            return new FactorySubContainerBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract>(Binding, Info, subIdentifier);
        }
    }

    public class FactorySubContainerBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract>
    {
        readonly Binding _binding;
        readonly FactoryInfo _info;
        readonly object _subIdentifier;

        internal FactorySubContainerBinder(Binding binding, FactoryInfo info, object subIdentifier)
        {
            _binding = binding;
            _info = info;
            _subIdentifier = subIdentifier;
        }

        /// <summary>
        /// Each Create makes a new sub-container, installs the installer (built with the Create
        /// arguments) into it and resolves the value from it.
        /// </summary>
        public DefaultParentScopeArgConditionCopyNonLazyBinder ByInstaller<TInstaller>()
            where TInstaller : InstallerBase
        {
            _info.Creator = (container, context, args) =>
            {
                var sub = _info.NewSubContainer(container);
                sub.InstantiateExplicit<TInstaller>(args).InstallBindings();
                return Finish(sub);
            };
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _info.SubContainer);
        }

        public DefaultParentScopeArgConditionCopyNonLazyBinder ByMethod(Action<DiContainer, TParam1, TParam2, TParam3, TParam4, TParam5, TParam6> installMethod)
        {
            _info.Creator = (container, context, args) =>
            {
                var sub = _info.NewSubContainer(container);
                installMethod(sub, (TParam1)args[0].Value, (TParam2)args[1].Value, (TParam3)args[2].Value, (TParam4)args[3].Value, (TParam5)args[4].Value, (TParam6)args[5].Value);
                return Finish(sub);
            };
            return new DefaultParentScopeArgConditionCopyNonLazyBinder(_binding, _info.SubContainer);
        }

        object Finish(DiContainer sub)
        {
            sub.ResolveRoots();
            return sub.Resolve(new InjectContext(sub, _info.Concrete, _subIdentifier));
        }
    }

    public class FactoryToChoiceBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract> : FactoryFromBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract>
    {
        internal FactoryToChoiceBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public FactoryFromBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TConcrete> To<TConcrete>()
            where TConcrete : TContract
        {
            Info.ConcreteType = typeof(TConcrete);
            return new FactoryFromBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TConcrete>(Binding, Info);
        }

        public FactoryFromBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract> To(Type concreteType)
        {
            Info.ConcreteType = concreteType;
            return this;
        }
    }

    public class FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract> : FactoryToChoiceBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract>
    {
        internal FactoryToChoiceIdBinder(Binding binding, FactoryInfo info)
            : base(binding, info)
        {
        }

        public FactoryToChoiceBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract> WithId(object identifier)
        {
            Binding.Id = identifier;
            return this;
        }

        public FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract> WithFactoryArguments(params object[] args)
        {
            Info.FactoryArguments.AddRange(InjectUtil.CreateArgList(args));
            return this;
        }
    }


    public partial class DiContainer
    {

        public FactoryToChoiceIdBinder<TContract> BindFactory<TContract, TFactory>()
            where TFactory : PlaceholderFactory<TContract>
        {
            var info = new FactoryInfo { ValueType = typeof(TContract) };
            return new FactoryToChoiceIdBinder<TContract>(
                FactoryFromBinderBase.BindFactoryClass(this, typeof(TFactory), typeof(TFactory), info), info);
        }

        public FactoryToChoiceIdBinder<TContract> BindIFactory<TContract>()
        {
            var info = new FactoryInfo { ValueType = typeof(TContract) };
            return new FactoryToChoiceIdBinder<TContract>(
                FactoryFromBinderBase.BindFactoryClass(this, typeof(IFactory<TContract>), typeof(PlaceholderFactory<TContract>), info), info);
        }


        public FactoryToChoiceIdBinder<TParam1, TContract> BindFactory<TParam1, TContract, TFactory>()
            where TFactory : PlaceholderFactory<TParam1, TContract>
        {
            var info = new FactoryInfo { ValueType = typeof(TContract) };
            return new FactoryToChoiceIdBinder<TParam1, TContract>(
                FactoryFromBinderBase.BindFactoryClass(this, typeof(TFactory), typeof(TFactory), info), info);
        }

        public FactoryToChoiceIdBinder<TParam1, TContract> BindIFactory<TParam1, TContract>()
        {
            var info = new FactoryInfo { ValueType = typeof(TContract) };
            return new FactoryToChoiceIdBinder<TParam1, TContract>(
                FactoryFromBinderBase.BindFactoryClass(this, typeof(IFactory<TParam1, TContract>), typeof(PlaceholderFactory<TParam1, TContract>), info), info);
        }


        public FactoryToChoiceIdBinder<TParam1, TParam2, TContract> BindFactory<TParam1, TParam2, TContract, TFactory>()
            where TFactory : PlaceholderFactory<TParam1, TParam2, TContract>
        {
            var info = new FactoryInfo { ValueType = typeof(TContract) };
            return new FactoryToChoiceIdBinder<TParam1, TParam2, TContract>(
                FactoryFromBinderBase.BindFactoryClass(this, typeof(TFactory), typeof(TFactory), info), info);
        }

        public FactoryToChoiceIdBinder<TParam1, TParam2, TContract> BindIFactory<TParam1, TParam2, TContract>()
        {
            var info = new FactoryInfo { ValueType = typeof(TContract) };
            return new FactoryToChoiceIdBinder<TParam1, TParam2, TContract>(
                FactoryFromBinderBase.BindFactoryClass(this, typeof(IFactory<TParam1, TParam2, TContract>), typeof(PlaceholderFactory<TParam1, TParam2, TContract>), info), info);
        }


        public FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TContract> BindFactory<TParam1, TParam2, TParam3, TContract, TFactory>()
            where TFactory : PlaceholderFactory<TParam1, TParam2, TParam3, TContract>
        {
            var info = new FactoryInfo { ValueType = typeof(TContract) };
            return new FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TContract>(
                FactoryFromBinderBase.BindFactoryClass(this, typeof(TFactory), typeof(TFactory), info), info);
        }

        public FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TContract> BindIFactory<TParam1, TParam2, TParam3, TContract>()
        {
            var info = new FactoryInfo { ValueType = typeof(TContract) };
            return new FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TContract>(
                FactoryFromBinderBase.BindFactoryClass(this, typeof(IFactory<TParam1, TParam2, TParam3, TContract>), typeof(PlaceholderFactory<TParam1, TParam2, TParam3, TContract>), info), info);
        }


        public FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TContract> BindFactory<TParam1, TParam2, TParam3, TParam4, TContract, TFactory>()
            where TFactory : PlaceholderFactory<TParam1, TParam2, TParam3, TParam4, TContract>
        {
            var info = new FactoryInfo { ValueType = typeof(TContract) };
            return new FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TContract>(
                FactoryFromBinderBase.BindFactoryClass(this, typeof(TFactory), typeof(TFactory), info), info);
        }

        public FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TContract> BindIFactory<TParam1, TParam2, TParam3, TParam4, TContract>()
        {
            var info = new FactoryInfo { ValueType = typeof(TContract) };
            return new FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TContract>(
                FactoryFromBinderBase.BindFactoryClass(this, typeof(IFactory<TParam1, TParam2, TParam3, TParam4, TContract>), typeof(PlaceholderFactory<TParam1, TParam2, TParam3, TParam4, TContract>), info), info);
        }


        public FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract> BindFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TContract, TFactory>()
            where TFactory : PlaceholderFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TContract>
        {
            var info = new FactoryInfo { ValueType = typeof(TContract) };
            return new FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract>(
                FactoryFromBinderBase.BindFactoryClass(this, typeof(TFactory), typeof(TFactory), info), info);
        }

        public FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract> BindIFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TContract>()
        {
            var info = new FactoryInfo { ValueType = typeof(TContract) };
            return new FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TContract>(
                FactoryFromBinderBase.BindFactoryClass(this, typeof(IFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TContract>), typeof(PlaceholderFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TContract>), info), info);
        }


        public FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract> BindFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract, TFactory>()
            where TFactory : PlaceholderFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract>
        {
            var info = new FactoryInfo { ValueType = typeof(TContract) };
            return new FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract>(
                FactoryFromBinderBase.BindFactoryClass(this, typeof(TFactory), typeof(TFactory), info), info);
        }

        public FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract> BindIFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract>()
        {
            var info = new FactoryInfo { ValueType = typeof(TContract) };
            return new FactoryToChoiceIdBinder<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract>(
                FactoryFromBinderBase.BindFactoryClass(this, typeof(IFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract>), typeof(PlaceholderFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TContract>), info), info);
        }

    }
}
