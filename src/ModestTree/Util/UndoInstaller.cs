/*
 * Zenject installer that binds the undo infrastructure. UndoManager and UndoableFactory are
 * cached, UndoWrapper is cached and copied into every subcontainer, and the undoable collection
 * types are transient. Undoable<> is built by a method that asks UndoableFactory for the generic
 * argument. The installer can turn UndoManager off through the "Enabled" id, then runs the Rx
 * installers and registers default initial values. The extension methods store each default as a
 * (Type, factory) tuple that only UndoableFactory can receive.
 */
using System;
using UnityEngine;
using Zenject;
using ModestTree;
using System.Collections.Generic;
using ModestTree.Util;
using System.Reflection;

namespace ModestTree.Util
{
    public static class UndoInstallerExtensions
    {
        /// <summary>
        /// The lambda returns the same captured value every time, so for a reference type every use
        /// shares one instance.
        /// </summary>
        public static void BindUndoableDefault<T>(this DiContainer container, T defaultValue)
        {
            container.BindUndoableDefault(typeof(T), type => defaultValue);
        }

        /// <summary>
        /// The lambda calls defaultValueFactory on every invocation, so each use can get a new
        /// value.
        /// </summary>
        public static void BindUndoableDefault<T>(this DiContainer container, Func<T> defaultValueFactory)
        {
            container.BindUndoableDefault(typeof(T), type => defaultValueFactory());
        }

        public static void BindUndoableDefault<T>(this DiContainer container, Func<Type, T> defaultValueFactory)
        {
            container.BindUndoableDefault(typeof(T), type => defaultValueFactory(type));
        }

        public static void BindUndoableDefault(this DiContainer container, Type valueType, Func<Type, object> defaultValueFactory)
        {
            container.BindUndoableDefault(new Type[] { valueType }, defaultValueFactory);
        }

        /// <summary>
        /// Binds one tuple per type, each limited by WhenInjectedInto to UndoableFactory, so no
        /// other consumer receives these tuples.
        /// </summary>
        public static void BindUndoableDefault(this DiContainer container, IEnumerable<Type> valueTypes, Func<Type, object> defaultValueFactory)
        {
            foreach (var valueType in valueTypes)
            {
                container.BindInstance(Tuple.Create(valueType, defaultValueFactory)).WhenInjectedInto<UndoableFactory>();
            }
        }
    }

    public class UndoInstaller : Installer<UndoInstaller>
    {
        [Inject]
        LazyInject<UndoableFactory> _undoFactory = null;

        // Only useful if you want to allow undo but you don't want to incur the cost of the overhead of undoable objects
        // because you know the user won't be using undo
        [Inject(Optional = true, Id = "Enabled")]
        public bool Enabled = true;

        object CreateUndoable(InjectContext context)
        {
            // The requested member type is Undoable<X>, and X is what gets passed to the factory;
            // for example, Undoable<string> asks for a string undoable.
            return _undoFactory.Value.CreateUntyped(context.MemberType.GenericArguments()[0]);
        }

        public override void InstallBindings()
        {
            Container.Bind(typeof(Undoable<>)).FromMethodUntyped(CreateUndoable).AsTransient();
            Container.Bind(typeof(UndoableReactiveSet<>)).AsTransient();
            Container.Bind(typeof(UndoableList<>)).AsTransient();
            Container.Bind(typeof(UndoableDictionary<,>)).AsTransient();
            Container.Bind(typeof(UndoableSet<>)).AsTransient();
            Container.Bind(typeof(UndoableListWrapper<>)).AsTransient();
            Container.Bind(typeof(UndoableSetWrapper<>)).AsTransient();
            Container.Bind<UndoWrapper>().AsCached().CopyIntoAllSubContainers();
            Container.Bind<UndoManager>().AsCached();
            Container.Bind<UndoableFactory>().AsCached();

            if (!Enabled)
            {
                // The false value reaches UndoManager only under the "Enabled" id; when Enabled is
                // true, nothing is bound here.
                Container.BindInstance(false).WithId("Enabled").WhenInjectedInto<UndoManager>();
            }

            UndoableRxInstaller.Install(Container);
            RxInstaller.Install(Container);

            InstallDefaults();
        }

        void InstallDefaults()
        {
            Container.BindUndoableDefault(String.Empty);
            Container.BindUndoableDefault(Quaternion.identity);
            // The keys are open generic types; the factory builds a Dictionary from the requested
            // type's arguments, so IReadOnlyDictionary<string,int> yields a new
            // Dictionary<string,int>.
            Container.BindUndoableDefault(
                new Type[] { typeof(IReadOnlyDictionary<,>), typeof(Dictionary<,>) },
                valueType => Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(valueType.GetGenericArguments())));
            // The same approach for sequences: IEnumerable<int>, List<int> and IReadOnlyList<int>
            // each yield a new List<int>.
            Container.BindUndoableDefault(
                new Type[] { typeof(IEnumerable<>), typeof(List<>), typeof(IReadOnlyList<>) },
                valueType => Activator.CreateInstance(typeof(List<>).MakeGenericType(valueType.GetGenericArguments())));
        }
    }
}
