/*
 * Turns inspector fields on a scene object into container bindings. Most values go only to
 * IProductSettingsHandler and are told apart by ID, while the product and publish platform are
 * open to any class. The scene to load next goes only to the configuration runner, which is bound
 * last.
 */
using ModestTree.Common;
using Zenject;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ModestTree.Mellevo
{
    public class ProductConfigurationInstaller : MonoInstaller<ProductConfigurationInstaller>
    {
        public string NextSceneToLoad;

        public FileSystemSource FileSource;
        public MelleVoProduct Product;
        public string PublishPlatform;
        public bool IsLicenseRequired;
        public string FrontendScene;

        [Tooltip("if no project path is supplied, use this fallback path")]
        public string FallbackProjectPath;
        public string FallbackLessonPath;
        public string ReloadDeepLinkScene;

        public string XrDevice;
        public bool IsVrRequired;
        public bool IsVrSupported;
        public bool IsCameraSupported;

        public override void InstallBindings()
        {
            PortalHelperInstaller.Install(Container);

            // One shared instance that resolves both as its own class and as each interface it
            // implements.
            Container.BindInterfacesAndSelfTo<VrSelectionHandler>().AsSingle();

            // No WhenInjectedInto here, so any class can ask for the product under the
            // "ProductName" ID.
            Container
                .BindInstance<MelleVoProduct>(Product)
                .WithId("ProductName");

            Container
                .BindInstance<string>(PublishPlatform)
                .WithId("PublishPlatform");

            var sceneName = ReloadDeepLinkScene;
            // An empty field falls back to the scene active at install time, e.g. "Boot" when this
            // runs inside a scene named Boot.
            if (string.IsNullOrEmpty(sceneName))
            {
                sceneName = SceneManager.GetActiveScene().name;
            }

            Container
                .BindInstance<string>(sceneName)
                .WithId("EntryPointScene")
                .WhenInjectedInto<IProductSettingsHandler>();

            Container
                .BindInstance<string>(FrontendScene)
                .WithId("FrontendScene")
                .WhenInjectedInto<IProductSettingsHandler>();

            Container
                .BindInstance<string>(FallbackProjectPath)
                .WithId("FallbackProjectPath")
                .WhenInjectedInto<IProductSettingsHandler>();

            Container
                .BindInstance<string>(FallbackLessonPath)
                .WithId("FallbackLessonPath")
                .WhenInjectedInto<IProductSettingsHandler>();

            // Bound by type alone, so the handler takes this FileSystemSource without an ID.
            Container
                .BindInstance<FileSystemSource>(FileSource)
                .WhenInjectedInto<IProductSettingsHandler>();

            // The only bool here without an ID; a second untagged bool for the same handler would
            // make an untagged bool injection ambiguous.
            Container
                .BindInstance<bool>(IsLicenseRequired)
                .WhenInjectedInto<IProductSettingsHandler>();

            Container
                .BindInstance<bool>(IsVrRequired)
                .WithId("IsVrRequired")
                .WhenInjectedInto<IProductSettingsHandler>();

            Container
                .BindInstance<string>(XrDevice)
                .WithId("XrDevice")
                .WhenInjectedInto<IProductSettingsHandler>();

            Container
                .BindInstance<bool>(IsVrSupported)
                .WithId("IsVrSupported")
                .WhenInjectedInto<IProductSettingsHandler>();

            Container
                .BindInstance<bool>(IsCameraSupported)
                .WithId("IsCameraSupported")
                .WhenInjectedInto<IProductSettingsHandler>();

            // Do this one last since it is a signal and should happen after everything else,
            // so that nothing crashes
            Container
                .BindInterfacesTo<ProductConfigurationRunner>().AsSingle()
                .WithArguments(NextSceneToLoad);
        }
    }
}
