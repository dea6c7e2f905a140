/*
 * Adds DiContainer shortcuts that bind IUiFactory, optionally under an identifier. The binding
 * targets either a UiFactoryExternal built for a UI key or a UiFactoryPrefabMock built from a
 * prefab. Each binding is AsCached, so one factory is created on first resolve and reused for that
 * binding. The overloads without an identifier pass null, which gives the unnamed binding. The
 * resource overload first loads a mock prefab from Resources and then delegates to the prefab
 * overload.
 */
using Zenject;
using UnityEngine;

namespace ModestTree.Util
{
    public static class UiImporterDiContainerExtensions
    {
        public static ConditionCopyNonLazyBinder BindUiFactory(
            this DiContainer container, string uiKey)
        {
            return container.BindUiFactory(null, uiKey);
        }

        public static ConditionCopyNonLazyBinder BindUiFactory(
            this DiContainer container, string identifier, string uiKey)
        {
            // The UI key is handed to Instantiate as an extra argument, so Zenject injects it into
            // the UiFactoryExternal it creates.
            return container.Bind<IUiFactory>().WithId(identifier)
                .FromMethod(c => c.Container.Instantiate<UiFactoryExternal>(
                    new object[] { uiKey }))
                .AsCached();
        }

        public static ConditionCopyNonLazyBinder BindUiFactoryMockResource(
            this DiContainer container, string resourcePath)
        {
            return container.BindUiFactoryMockResource(null, resourcePath);
        }

        public static ConditionCopyNonLazyBinder BindUiFactoryMock(
            this DiContainer container, GameObject prefab)
        {
            return container.BindUiFactoryMock(null, prefab);
        }

        public static ConditionCopyNonLazyBinder BindUiFactoryMockResource(
            this DiContainer container, string identifier, string resourcePath)
        {
            // Example: "MyWindow" is loaded from the Resources path "UiMocks/MyWindow" and must be
            // a GameObject.
            var prefab = UiImporterInstaller.TryLoadMockPrefab(resourcePath);

            Assert.IsNotNull(prefab,
                "Could not find ui mock resource! Expected to find it at '{0}'", resourcePath);

            return container.BindUiFactoryMock(identifier, prefab);
        }

        public static ConditionCopyNonLazyBinder BindUiFactoryMock(
            this DiContainer container, string identifier, GameObject prefab)
        {
            // The prefab is checked here, when binding, rather than later when the factory is
            // first resolved.
            Assert.That(prefab != null,
                "Null prefab given to BindUiFactoryMock with id '{0}'", identifier);

            return container.Bind<IUiFactory>().WithId(identifier)
                .FromMethod(c => c.Container.Instantiate<UiFactoryPrefabMock>(
                    new object[] { prefab }))
                .AsCached();
        }
    }
}
