using ModestTree;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Util
{
    // To set this up we use zenject's subcontainers
    // Normally, if you have multiple factories that create different types, you need to create one parent
    // factory for each type
    // With subcontainers, you just need one parent to create them all
    public class UndoableRxInstaller : Installer<UndoableRxInstaller>
    {
        public override void InstallBindings()
        {
            // The container is bound under the id "Rx" and only for injection into
            // IUndoableReactiveModelFactory, so other consumers keep resolving from the parent
            // container.
            Container.Bind<DiContainer>()
                .WithId("Rx")
                .FromSubContainerResolve()
                .ByMethod(InstallSubContainer)
                .AsCached()
                .WhenInjectedInto<IUndoableReactiveModelFactory>();
        }

        /// <summary>
        /// Open generic bindings let one subcontainer build undoable sets, properties and
        /// dictionaries for any element type.
        /// </summary>
        static void InstallSubContainer(DiContainer subContainer)
        {
            // Transient, so every resolve returns a fresh instance and no two models share state.
            subContainer.Bind(typeof(IReactiveSet<>))
                .To(typeof(UndoableReactiveSet<>))
                .AsTransient();

            subContainer.Bind(typeof(IReactiveProperty<>))
                .To(typeof(Undoable<>))
                .AsTransient();

            subContainer.Bind(typeof(IRxDictionary<,>))
                .To(typeof(UndoableDictionary<,>))
                .AsTransient();
        }
    }
}
