/*
 * Registers the open generic fallback property types with the container, so each request for a
 * closed type such as ObjectFallbackProperty<string> gets a new instance. The installer reads the
 * value type from the injection target's first generic argument and hands it to
 * FallbackPropertyFactory. The factory closes the generic type by reflection and then injects the
 * instance, which runs its [Inject] Construct method.
 */
using System;
using ModestTree;
using Zenject;
using UniRx;

namespace ModestTree.Mellevo
{
    public class FallbackPropertyInstaller : Installer<FallbackPropertyInstaller>
    {
        /// <summary>
        /// Resolved on first use rather than when the installer is injected, by which time
        /// InstallBindings has bound the factory.
        /// </summary>
        [Inject]
        LazyInject<FallbackPropertyFactory> _fallbackFactory;

        object CreateObjectFallbackProperty(InjectContext context)
        {
            // For a request of ObjectFallbackProperty<string>, the first generic argument is
            // string, and the factory builds the property for that type.
            var valueType = context.MemberType.GenericArguments()[0];
            return _fallbackFactory.Value.CreateUntypedObjectFallback(valueType);
        }

        object CreateStructFallbackProperty(InjectContext context)
        {
            var valueType = context.MemberType.GenericArguments()[0];
            return _fallbackFactory.Value.CreateUntypedStructFallback(valueType);
        }

        public override void InstallBindings()
        {
            Container.Bind(typeof(ObjectFallbackProperty<>))
                .FromMethodUntyped(CreateObjectFallbackProperty).AsTransient();

            Container.Bind(typeof(StructFallbackProperty<>))
                .FromMethodUntyped(CreateStructFallbackProperty).AsTransient();

            Container.Bind<FallbackPropertyFactory>().AsCached();
        }
    }

    public class FallbackPropertyFactory
    {
        readonly DiContainer _container;

        public FallbackPropertyFactory(DiContainer container)
        {
            _container = container;
        }

        public object CreateUntypedObjectFallback(Type valueType)
        {
            var property = Activator.CreateInstance(
                typeof(ObjectFallbackProperty<>).MakeGenericType(valueType));
            // Injection runs Construct, which creates the undoable store; a property returned
            // without it would have no store to read.
            _container.Inject(property);
            return property;
        }

        public object CreateUntypedStructFallback(Type valueType)
        {
            var property = Activator.CreateInstance(
                typeof(StructFallbackProperty<>).MakeGenericType(valueType));
            _container.Inject(property);
            return property;
        }
    }
}
