using Zenject;

namespace ModestTree.Util
{
    public static class UiPrefabFactoryDiContainerExtensions
    {
        /// <summary>
        /// Binds IUiPrefabFactory to one UiPrefabFactory for the given prefab, shared by every
        /// resolve of the binding.
        /// </summary>
        public static ConditionCopyNonLazyBinder BindUiPrefabFactory<TView>(
            this DiContainer container, TView prefab)
            where TView : UiView
        {
            return container.Bind<IUiPrefabFactory>()
                .FromMethod(c => c.Container.Instantiate<UiPrefabFactory>(new object[] { prefab }))
                .AsCached();
        }

        /// <summary>
        /// As above, under the given id, for a view that injects several factories by name.
        /// </summary>
        public static ConditionCopyNonLazyBinder BindUiPrefabFactory<TView>(
            this DiContainer container, TView prefab, object id)
            where TView : UiView
        {
            return container.Bind<IUiPrefabFactory>().WithId(id)
                .FromMethod(c => c.Container.Instantiate<UiPrefabFactory>(new object[] { prefab }))
                .AsCached();
        }
    }
}
