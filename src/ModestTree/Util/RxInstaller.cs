/*
 * Registers a shared container under the id "Rx". It is built by running InstallSubContainer on a
 * child container, cached, and injected only into IReactiveModelFactory implementations.
 */
using ModestTree.Util;
using Zenject;
using UniRx;

namespace ModestTree.Util
{
    public class RxInstaller : Installer<RxInstaller>
    {
        public override void InstallBindings()
        {
            Container.Bind<DiContainer>().WithId("Rx")
                .FromSubContainerResolve().ByMethod(InstallSubContainer)
                .AsCached()
                .WhenInjectedInto<IReactiveModelFactory>();
        }

        static void InstallSubContainer(DiContainer subContainer)
        {
            // Open generic bindings let closed types such as IReactiveSet<int> resolve, and
            // transient scope creates a new instance for each request.
            subContainer.Bind(typeof(IReactiveSet<>)).To(typeof(ReactiveSet<>)).AsTransient();
            subContainer.Bind(typeof(IReactiveProperty<>)).To(typeof(ReactiveProperty<>)).AsTransient();
            subContainer.Bind(typeof(IRxDictionary<,>)).To(typeof(RxDictionary<,>)).AsTransient();
        }
    }
}
