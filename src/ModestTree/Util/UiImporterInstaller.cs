using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    // Helper class to do bindings making use of UiBuilder easier
    // Typical calling code will look like this
    // ModestTree.Util.UiImporterInstaller.Install(_container);
    // _container.BindUiFactoryMockResource("MyExistingWindow");
    public class UiImporterInstaller : Installer<string, UiImporterInstaller>
    {
        readonly string _schemeName;

        // The scheme names the folder under UiExports that the prefab builder loads from; null
        // keeps the scheme bound for the whole program as "UiSchemeName".
        [Inject]
        public UiImporterInstaller(string schemeName)
        {
            _schemeName = schemeName;
        }

        /// <summary>
        /// Paths are relative to a UiMocks folder under Resources. Returns null when nothing is
        /// found or the asset is not a GameObject.
        /// </summary>
        public static GameObject TryLoadMockPrefab(string resourcePath)
        {
            resourcePath = "UiMocks/" + resourcePath;

            return Resources.Load(resourcePath) as GameObject;
        }

        public override void InstallBindings()
        {
            Container.Bind<UiTemplateFactory>().AsSingle();
            Container.Bind<UiObjectBuilderFactory>().AsSingle();
            Container.Bind<ColorSchemeManager>().AsSingle();
            // BindInterfacesAndSelfTo also registers any interfaces UiBuilder implements, for
            // example lifecycle hooks.
            Container.BindInterfacesAndSelfTo<UiBuilder>().AsSingle();
            Container.Bind<IUiBuilder>().To<UiBuilderPrefab>().AsSingle()
                .WithArguments(new TypeValuePair(typeof(string), _schemeName));

            Container.BindFactory<GameObject, UiFactoryPrefabMock, UiFactoryPrefabMock.Factory>();

            // Binding its interfaces registers IDisposable, so the container calls Dispose and the
            // cached atlas textures get destroyed.
            Container.BindInterfacesAndSelfTo<SpriteAtlasManager>().AsSingle();

            // Only adds the Resources-based loader as a fallback, so a custom IUiResourceLoader
            // must be bound before Install is called.
            if (!Container.HasBinding<IUiResourceLoader>())
            {
                Container.Bind<IUiResourceLoader>()
                    .To<UiResourceLoaderResources>().AsSingle();
            }
        }
    }
}
