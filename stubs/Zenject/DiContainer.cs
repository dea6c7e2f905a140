// Replacement of the DI container the program was written for: the container itself. It keeps
// bindings, builds objects through their [Inject] constructor, fields, properties and methods,
// and walks to its parent container for what it does not bind. Written from the callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zenject
{
    public interface IInstantiator
    {
        T Instantiate<T>();
        T Instantiate<T>(IEnumerable<object> extraArgs);
        object Instantiate(Type concreteType);
        object Instantiate(Type concreteType, IEnumerable<object> extraArgs);
        T InstantiateExplicit<T>(List<TypeValuePair> extraArgs);
        object InstantiateExplicit(Type concreteType, List<TypeValuePair> extraArgs);
        UnityEngine.GameObject InstantiatePrefab(UnityEngine.Object prefab);
        UnityEngine.GameObject InstantiatePrefab(UnityEngine.Object prefab, UnityEngine.Transform parentTransform);
        T InstantiatePrefabForComponent<T>(UnityEngine.Object prefab);
        T InstantiatePrefabForComponent<T>(UnityEngine.Object prefab, IEnumerable<object> extraArgs);
        T InstantiatePrefabForComponent<T>(UnityEngine.Object prefab, UnityEngine.Transform parentTransform);
        object InstantiatePrefabForComponentExplicit(Type componentType, UnityEngine.Object prefab, List<TypeValuePair> extraArgs);
        T InstantiateComponent<T>(UnityEngine.GameObject gameObject) where T : UnityEngine.Component;
        T InstantiateComponent<T>(UnityEngine.GameObject gameObject, IEnumerable<object> extraArgs) where T : UnityEngine.Component;
        T InstantiateComponentOnNewGameObject<T>() where T : UnityEngine.Component;
        T InstantiateComponentOnNewGameObject<T>(string gameObjectName) where T : UnityEngine.Component;
        UnityEngine.GameObject CreateEmptyGameObject(string name);
    }

    public partial class DiContainer : IInstantiator
    {
        readonly Dictionary<Type, List<Binding>> _bindings = new Dictionary<Type, List<Binding>>();
        readonly List<Binding> _allBindings = new List<Binding>();
        readonly Dictionary<Type, object> _singletons = new Dictionary<Type, object>();
        readonly List<object> _injectQueue = new List<object>();
        internal readonly Dictionary<Type, int> InitializableOrders = new Dictionary<Type, int>();
        internal readonly Dictionary<Type, int> TickableOrders = new Dictionary<Type, int>();
        internal readonly Dictionary<Type, int> DisposableOrders = new Dictionary<Type, int>();
        bool _rootsResolved;

        public DiContainer()
            : this(null)
        {
        }

        // A container made for validation is an ordinary one here: nothing is checked ahead
        public DiContainer(bool isValidating)
            : this(null)
        {
        }

        public DiContainer(DiContainer parentContainer)
        {
            ParentContainer = parentContainer;
            Bind(typeof(DiContainer), typeof(IInstantiator)).FromInstance(this);
            // Every container runs the IInitializable, ITickable and IDisposable that it binds
            // itself; a Kernel bound in a sub-container forwards its parent's calls to them.
            Bind<InitializableManager>().AsSingle();
            Bind<TickableManager>().AsSingle();
            Bind<DisposableManager>().AsSingle();
        }

        public DiContainer ParentContainer { get; }

        IEnumerable<DiContainer> AncestorContainers
        {
            get
            {
                for (var c = ParentContainer; c != null; c = c.ParentContainer)
                {
                    yield return c;
                }
            }
        }

        public DiContainer CreateSubContainer()
        {
            return new DiContainer(this);
        }

        // ------------------------------------------------------------------ binding

        internal Binding AddBinding(IEnumerable<Type> contracts)
        {
            var binding = new Binding(this);
            binding.Contracts.AddRange(contracts);
            foreach (var contract in binding.Contracts)
            {
                if (!_bindings.TryGetValue(contract, out var list))
                {
                    _bindings[contract] = list = new List<Binding>();
                }
                list.Add(binding);
            }
            _allBindings.Add(binding);
            return binding;
        }

        public ConcreteIdBinderGeneric<TContract> Bind<TContract>()
        {
            return new ConcreteIdBinderGeneric<TContract>(AddBinding(new[] { typeof(TContract) }));
        }

        public ConcreteIdBinderGeneric<object> Bind(params Type[] contractTypes)
        {
            return new ConcreteIdBinderGeneric<object>(AddBinding(contractTypes));
        }

        public ConcreteIdBinderGeneric<object> Bind<TContract1, TContract2>()
        {
            return Bind(typeof(TContract1), typeof(TContract2));
        }

        public void Install<TInstaller>()
            where TInstaller : InstallerBase
        {
            Instantiate<TInstaller>().InstallBindings();
        }

        public ConcreteIdBinderGeneric<TContract> Rebind<TContract>()
        {
            Unbind<TContract>();
            return Bind<TContract>();
        }

        public void Unbind<TContract>()
        {
            if (_bindings.TryGetValue(typeof(TContract), out var list))
            {
                list.RemoveAll(b => b.Id == null);
            }
        }

        public FromBinderGeneric<T> BindInterfacesTo<T>()
        {
            return new FromBinderGeneric<T>(BindInterfacesTo(typeof(T)).Binding);
        }

        public FromBinderGeneric<object> BindInterfacesTo(Type type)
        {
            var binding = AddBinding(type.GetInterfaces());
            binding.ConcreteType = type;
            return new FromBinderGeneric<object>(binding);
        }

        public FromBinderGeneric<T> BindInterfacesAndSelfTo<T>()
        {
            return new FromBinderGeneric<T>(BindInterfacesAndSelfTo(typeof(T)).Binding);
        }

        public FromBinderGeneric<object> BindInterfacesAndSelfTo(Type type)
        {
            var binding = AddBinding(type.GetInterfaces().Concat(new[] { type }));
            binding.ConcreteType = type;
            return new FromBinderGeneric<object>(binding);
        }

        public IdScopeConditionCopyNonLazyBinder BindInstance<TContract>(TContract instance)
        {
            var binding = AddBinding(new[] { typeof(TContract) });
            binding.SetInstance(instance);
            return new IdScopeConditionCopyNonLazyBinder(binding);
        }

        public bool HasBinding<TContract>()
        {
            return HasBinding(new InjectContext(this, typeof(TContract)));
        }

        bool HasBinding(InjectContext context)
        {
            return FindBindings(context, true).Count > 0;
        }

        public void BindExecutionOrder<T>(int order)
        {
            InitializableOrders[typeof(T)] = order;
            TickableOrders[typeof(T)] = order;
            DisposableOrders[typeof(T)] = order;
        }

        public void BindTickableExecutionOrder<T>(int order)
        {
            TickableOrders[typeof(T)] = order;
        }

        public void BindDisposableExecutionOrder<T>(int order)
        {
            DisposableOrders[typeof(T)] = order;
        }

        internal int FindOrder(Func<DiContainer, Dictionary<Type, int>> orders, Type type)
        {
            for (var c = this; c != null; c = c.ParentContainer)
            {
                foreach (var pair in orders(c))
                {
                    if (pair.Key.IsAssignableFrom(type))
                    {
                        return pair.Value;
                    }
                }
            }
            return 0;
        }

        // ------------------------------------------------------------------ resolving

        /// <summary>
        /// The bindings that answer a request: this container's own ones and the ones its
        /// ancestors copy into it; else the nearest ancestor's (unless the request is
        /// local). With all = true, every level is collected.
        /// </summary>
        internal List<(Binding binding, DiContainer container)> FindBindings(InjectContext context, bool all)
        {
            var result = new List<(Binding, DiContainer)>();
            var type = context.MemberType;
            var depth = 0;
            for (var c = this; c != null; c = c.ParentContainer, depth++)
            {
                if (depth > 0 && context.LocalOnly)
                {
                    break;
                }
                var before = result.Count;
                // bindings declared here
                c.CollectMatches(type, context, depth == 0 ? BindingVisibility.Own : BindingVisibility.Ancestor, this, result);
                if (result.Count > before && !all)
                {
                    break;
                }
            }
            return result;
        }

        enum BindingVisibility
        {
            Own,
            Ancestor,
        }

        void CollectMatches(Type type, InjectContext context, BindingVisibility visibility, DiContainer requester,
            List<(Binding, DiContainer)> result)
        {
            // Bindings copied into sub-containers are seen by the requester as its own.
            if (visibility == BindingVisibility.Own)
            {
                foreach (var ancestor in AncestorContainers)
                {
                    foreach (var b in ancestor.Candidates(type))
                    {
                        if (b.CopyMode != CopyModes.None && b.Matches(context))
                        {
                            result.Add((b, this));
                        }
                    }
                }
            }
            foreach (var b in Candidates(type))
            {
                if (b.CopyMode == CopyModes.Copy && visibility == BindingVisibility.Ancestor)
                {
                    // already counted as the requester's own copy
                    continue;
                }
                if (b.Matches(context))
                {
                    result.Add((b, this));
                }
            }
        }

        IEnumerable<Binding> Candidates(Type type)
        {
            if (_bindings.TryGetValue(type, out var list))
            {
                foreach (var b in list)
                {
                    yield return b;
                }
            }
            if (type.IsGenericType && !type.IsGenericTypeDefinition
                && _bindings.TryGetValue(type.GetGenericTypeDefinition(), out var open))
            {
                foreach (var b in open)
                {
                    yield return b;
                }
            }
        }

        public TContract Resolve<TContract>()
        {
            return (TContract)Resolve(new InjectContext(this, typeof(TContract)));
        }

        public object Resolve(Type contractType)
        {
            return Resolve(new InjectContext(this, contractType));
        }

        public TContract ResolveId<TContract>(object identifier)
        {
            return (TContract)Resolve(new InjectContext(this, typeof(TContract), identifier));
        }

        internal TContract TryResolve<TContract>()
            where TContract : class
        {
            return (TContract)Resolve(new InjectContext(this, typeof(TContract)) { Optional = true });
        }

        public List<TContract> ResolveAll<TContract>()
        {
            return ResolveAllInternal(new InjectContext(this, typeof(TContract))).Cast<TContract>().ToList();
        }

        internal IList ResolveAll(Type contractType)
        {
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(contractType));
            foreach (var item in ResolveAllInternal(new InjectContext(this, contractType)))
            {
                list.Add(item);
            }
            return list;
        }

        internal List<object> ResolveAllInternal(InjectContext context)
        {
            var found = new List<object>();
            foreach (var (binding, container) in FindBindings(context, true))
            {
                var instance = binding.GetInstance(container, context);
                if (binding.Multiple)
                {
                    found.AddRange(((IEnumerable)instance).Cast<object>());
                }
                else
                {
                    found.Add(instance);
                }
            }
            return found;
        }

        public object Resolve(InjectContext context)
        {
            if (context.Container == null)
            {
                context.Container = this;
            }
            var type = context.MemberType;
            var matches = FindBindings(context, false);
            if (matches.Count == 1 && !matches[0].binding.Multiple)
            {
                return matches[0].binding.GetInstance(matches[0].container, context);
            }
            if (matches.Count == 1)
            {
                var items = ((IEnumerable)matches[0].binding.GetInstance(matches[0].container, context)).Cast<object>().ToList();
                if (items.Count == 1)
                {
                    return items[0];
                }
                matches.AddRange(items.Skip(1).Select(i => matches[0]));
            }
            if (matches.Count > 1)
            {
                throw new ZenjectException(string.Format(
                    "Found {0} bindings for '{1}'{2} while building '{3}': expected one",
                    matches.Count, type, context.Identifier == null ? "" : " with id '" + context.Identifier + "'",
                    context.ObjectType));
            }
            if (type.IsGenericType)
            {
                var definition = type.GetGenericTypeDefinition();
                var arg = type.GetGenericArguments()[0];
                if (definition == typeof(LazyInject<>))
                {
                    var inner = context.CreateSubContext(arg, context.Identifier);
                    return Activator.CreateInstance(type, this, inner);
                }
                if (definition == typeof(List<>) || definition == typeof(IEnumerable<>)
                    || definition == typeof(IList<>) || definition == typeof(IReadOnlyList<>)
                    || definition == typeof(IReadOnlyCollection<>) || definition == typeof(ICollection<>))
                {
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(arg));
                    foreach (var item in ResolveAllInternal(context.CreateSubContext(arg, context.Identifier)))
                    {
                        list.Add(item);
                    }
                    return list;
                }
            }
            if (type.IsArray)
            {
                var items = ResolveAllInternal(context.CreateSubContext(type.GetElementType(), context.Identifier));
                var array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (var i = 0; i < items.Count; i++)
                {
                    array.SetValue(items[i], i);
                }
                return array;
            }
            if (context.Optional)
            {
                if (context.KeepIfUnbound)
                {
                    return NotSet;
                }
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            throw new ZenjectException(string.Format(
                "Unable to resolve '{0}'{1}{2}", type,
                context.Identifier == null ? "" : " with id '" + context.Identifier + "'",
                context.ObjectType == null ? "" : " while building '" + context.ObjectType + "'"));
        }

        /// <summary>
        /// Builds every binding marked NonLazy and injects the objects queued for injection.
        /// Installers call it once their bindings are in.
        /// </summary>
        public void ResolveRoots()
        {
            FlushInjectQueue();
            if (_rootsResolved)
            {
                return;
            }
            _rootsResolved = true;
            foreach (var binding in _allBindings.ToList())
            {
                if (binding.NonLazy)
                {
                    foreach (var contract in binding.Contracts.Take(1))
                    {
                        binding.GetInstance(this, new InjectContext(this, contract, binding.Id));
                    }
                }
            }
        }

        internal void QueueForInject(object instance)
        {
            _injectQueue.Add(instance);
        }

        internal void FlushInjectQueue()
        {
            while (_injectQueue.Count > 0)
            {
                var instance = _injectQueue[0];
                _injectQueue.RemoveAt(0);
                Inject(instance);
            }
        }

        // ------------------------------------------------------------------ building objects

        public void Inject(object injectable)
        {
            Inject(injectable, null);
        }

        public void Inject(object injectable, IEnumerable<object> extraArgs)
        {
            InjectMembers(injectable, injectable.GetType(), InjectUtil.CreateArgList(extraArgs), null);
        }

        public T Instantiate<T>()
        {
            return (T)Instantiate(typeof(T), null);
        }

        public T Instantiate<T>(IEnumerable<object> extraArgs)
        {
            return (T)Instantiate(typeof(T), extraArgs);
        }

        public object Instantiate(Type concreteType)
        {
            return Instantiate(concreteType, null);
        }

        public object Instantiate(Type concreteType, IEnumerable<object> extraArgs)
        {
            return InstantiateInternal(concreteType, InjectUtil.CreateArgList(extraArgs), null, null);
        }

        public T InstantiateExplicit<T>(List<TypeValuePair> extraArgs)
        {
            return (T)InstantiateExplicit(typeof(T), extraArgs);
        }

        public object InstantiateExplicit(Type concreteType, List<TypeValuePair> extraArgs)
        {
            return InstantiateInternal(concreteType, new List<TypeValuePair>(extraArgs ?? new List<TypeValuePair>()), null, null);
        }

        public Lazy<T> InstantiateLazy<T>(Type concreteType)
        {
            var context = new InjectContext(this, typeof(T));
            var lazy = new LazyBuild(this, concreteType);
            var inject = new LazyInject<T>(lazy.Container, context);
            return new Lazy<T>(() => inject.Value);
        }

        sealed class LazyBuild
        {
            public LazyBuild(DiContainer parent, Type concreteType)
            {
                Container = parent.CreateSubContainer();
                Container.Bind(typeof(object), concreteType).To(concreteType).AsCached();
            }

            public DiContainer Container { get; }
        }

        [ThreadStatic]
        static int _buildDepth;

        internal object InstantiateInternal(Type type, List<TypeValuePair> args, InjectContext parentContext,
            Action<object> onConstructed)
        {
            // In this stub, a cycle is only caught once builds nest more than 200 deep on the
            // current thread, and only builds through this method are counted. Zenject instead
            // tracks the resolves that are in progress and throws on the first repeat.
            if (_buildDepth > 200)
            {
                throw new ZenjectException("Circular dependency while building '" + type + "'");
            }
            _buildDepth++;
            try
            {
                return Build(type, args, parentContext, onConstructed);
            }
            finally
            {
                _buildDepth--;
            }
        }

        object Build(Type type, List<TypeValuePair> args, InjectContext parentContext, Action<object> onConstructed)
        {
            if (type.IsAbstract || type.IsInterface)
            {
                throw new ZenjectException("Cannot build '" + type + "': it is abstract");
            }
            if (typeof(UnityEngine.Component).IsAssignableFrom(type))
            {
                throw new ZenjectException("Cannot build the component '" + type + "' with new: bind it on a game object");
            }
            object instance;
            if (typeof(UnityEngine.ScriptableObject).IsAssignableFrom(type))
            {
                instance = UnityEngine.ScriptableObject.CreateInstance(type);
            }
            else
            {
                var constructor = PickConstructor(type);
                if (constructor == null)
                {
                    instance = Activator.CreateInstance(type);
                }
                else
                {
                    var parameters = constructor.GetParameters();
                    var values = new object[parameters.Length];
                    for (var i = 0; i < parameters.Length; i++)
                    {
                        var p = parameters[i];
                        values[i] = ResolveMember(p.ParameterType, p.Name, p.GetCustomAttribute<InjectAttribute>(),
                            p.HasDefaultValue, p.HasDefaultValue ? p.DefaultValue : null, type, null, args, parentContext);
                    }
                    try
                    {
                        instance = constructor.Invoke(values);
                    }
                    catch (TargetInvocationException e)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                        throw;
                    }
                }
            }
            onConstructed?.Invoke(instance);
            InjectMembers(instance, type, args, parentContext);
            return instance;
        }

        static ConstructorInfo PickConstructor(Type type)
        {
            var all = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var marked = all.FirstOrDefault(c => c.IsDefined(typeof(InjectAttribute), false));
            if (marked != null)
            {
                return marked;
            }
            var publics = all.Where(c => c.IsPublic).ToList();
            if (publics.Count == 1)
            {
                return publics[0];
            }
            if (publics.Count > 1)
            {
                return publics.OrderBy(c => c.GetParameters().Length).First();
            }
            return all.OrderBy(c => c.GetParameters().Length).FirstOrDefault();
        }

        object ResolveMember(Type memberType, string memberName, InjectAttribute attribute, bool hasDefault,
            object defaultValue, Type objectType, object objectInstance, List<TypeValuePair> args, InjectContext parentContext)
        {
            // Extra arguments carry no id, so a member that asks for an id is resolved by it.
            if (args != null && attribute?.Id == null)
            {
                for (var i = 0; i < args.Count; i++)
                {
                    if (args[i].Type == null ? !memberType.IsValueType : memberType.IsAssignableFrom(args[i].Type))
                    {
                        var value = args[i].Value;
                        args.RemoveAt(i);
                        return value;
                    }
                }
            }
            var context = new InjectContext(this, memberType, attribute?.Id)
            {
                KeepIfUnbound = true,
                MemberName = memberName,
                ObjectType = objectType,
                ObjectInstance = objectInstance,
                ParentContext = parentContext,
                Optional = (attribute != null && attribute.Optional) || hasDefault,
                LocalOnly = attribute != null && attribute.LocalOnly,
            };
            var result = Resolve(context);
            if (result == NotSet && objectInstance == null)
            {
                // a constructor or method parameter: its default value, else the type's default
                return hasDefault ? defaultValue : (memberType.IsValueType ? Activator.CreateInstance(memberType) : null);
            }
            return result;
        }

        static readonly object NotSet = new object();

        /// <summary>
        /// Extra arguments that no member takes are dropped silently here. Zenject throws when
        /// passed parameters are left unused after injection.
        /// </summary>
        internal void InjectMembers(object instance, Type type, List<TypeValuePair> args, InjectContext parentContext)
        {
            var hierarchy = new List<Type>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                hierarchy.Insert(0, t);
            }
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.DeclaredOnly;
            foreach (var t in hierarchy)
            {
                foreach (var field in t.GetFields(flags))
                {
                    var attribute = field.GetCustomAttribute<InjectAttribute>();
                    if (attribute == null)
                    {
                        continue;
                    }
                    var value = ResolveMember(field.FieldType, field.Name, attribute, false, null, type, instance,
                        args, parentContext);
                    // an optional field that nothing binds keeps its initial value
                    if (value != NotSet)
                    {
                        field.SetValue(instance, value);
                    }
                }
                foreach (var property in t.GetProperties(flags))
                {
                    var attribute = property.GetCustomAttribute<InjectAttribute>();
                    if (attribute == null)
                    {
                        continue;
                    }
                    var value = ResolveMember(property.PropertyType, property.Name, attribute, false, null, type,
                        instance, args, parentContext);
                    if (value != NotSet)
                    {
                        var setter = property.GetSetMethod(true);
                        if (setter != null)
                        {
                            setter.Invoke(instance, new[] { value });
                        }
                        else
                        {
                            // an auto-property without a setter: write its backing field
                            var backing = t.GetField("<" + property.Name + ">k__BackingField", flags);
                            backing?.SetValue(instance, value);
                        }
                    }
                }
            }
            foreach (var t in hierarchy)
            {
                foreach (var method in t.GetMethods(flags))
                {
                    if (!method.IsDefined(typeof(InjectAttribute), false))
                    {
                        continue;
                    }
                    var parameters = method.GetParameters();
                    var values = new object[parameters.Length];
                    for (var i = 0; i < parameters.Length; i++)
                    {
                        var p = parameters[i];
                        values[i] = ResolveMember(p.ParameterType, p.Name, p.GetCustomAttribute<InjectAttribute>(),
                            p.HasDefaultValue, p.HasDefaultValue ? p.DefaultValue : null, type, null, args, parentContext);
                    }
                    try
                    {
                        method.Invoke(instance, values);
                    }
                    catch (TargetInvocationException e)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                        throw;
                    }
                }
            }
        }

        internal object GetSingleton(Type type)
        {
            return _singletons.TryGetValue(type, out var value) ? value : null;
        }

        internal void SetSingleton(Type type, object value)
        {
            _singletons[type] = value;
        }
    }
}
