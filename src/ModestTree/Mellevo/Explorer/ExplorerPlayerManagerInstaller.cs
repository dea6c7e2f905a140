/*
 * Registers the player manager's shared services, serializers, asset loaders and signals in one
 * container, then builds the AR layer in its own subcontainer. The AR subcontainer loads its
 * installer from Resources and falls back to a mock. The parent exposes the AR camera manager and
 * device by reading them off the single ExplorerArFacade resolved from that subcontainer, so both
 * come from the same AR setup.
 */
using ModestTree.Common;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(
        fileName = "ExplorerPlayerManagerInstaller", menuName = "Installers/Explorer/PlayerManagerInstaller")]
    public class ExplorerPlayerManagerInstaller : ScriptableObjectInstaller<ExplorerPlayerManagerInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<ExplorerPlayerManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<LessonCommandsHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<LicenseHelper>().AsSingle();
            Container.BindInterfacesAndSelfTo<TeakAssemblyLoader>().AsSingle();
            Container.BindInterfacesAndSelfTo<TeakPersistentSettings>().AsSingle();
            Container.BindInterfacesAndSelfTo<FileManifestCache>().AsSingle();
            Container.BindInterfacesAndSelfTo<FileDownloadHelper>().AsSingle();
            Container.BindInterfacesAndSelfTo<RenderingPipelineManager>().AsSingle();

            MaterialCacheInstaller.InstallFromResource(Container);
            ToastInstaller.InstallFromResource(Container);
            FileSystemSerializersInstaller.Install(Container);
            SkyboxSerializationInstaller.Install(Container);
            UnitySerializationInstaller.Install(Container);
            ExplorerPlayerDataInstaller.Install(Container);
            TeakSerializerInstaller.Install(Container);
            ArSerializationInstaller.Install(Container);
            AsyncProcessorInstaller.Install(Container);
            SerializationInstaller.Install(Container);
            EventManagerInstaller.Install(Container);
            PortalHelperInstaller.Install(Container);
            ApplicationQuitOverrideHandlerInstaller.Install(Container);

            // Signals declared here can be fired and subscribed through the signal bus by objects
            // resolved from this container or its children.
            Container.DeclareSignal<LoadFrontendSignal>();
            Container.DeclareSignal<LoadLessonSignal>();
            Container.DeclareSignal<QuitSignal>();
            Container.DeclareSignal<ApplicationQuitSignal>();

            // Network asset loaders
            AssetManagmentInstaller.InstallFromResource(Container);
            HttpAssetProviderInstaller.Install(Container);

            // resources asset loaders
            ResourcesAssetProviderInstaller.Install(Container);
            ExplorerAssetLoadersInstaller.Install(Container);

            ArAssetLoaderInstaller.Install(Container);

            ExplorerMultiplayerInstaller.Install(Container);

            // Resolving the facade from a subcontainer keeps the AR installer's bindings inside
            // it. Only the facade, and what is read from it below, is visible here.
            Container.BindInterfacesAndSelfTo<ExplorerArFacade>().FromSubContainerResolve()
                .ByInstaller<ArSubInstaller>().AsSingle();
            // FromResolveGetter reads the property off the resolved ExplorerArFacade, so these
            // bindings follow whatever the loaded AR installer or the mock provides.
            Container.Bind<IArCameraManager>().FromResolveGetter<ExplorerArFacade>(wrapper => wrapper.ArCameraManager)
                .AsSingle();
            Container.Bind<IArDevice>().FromResolveGetter<ExplorerArFacade>(wrapper => wrapper.ArDevice)
                .AsSingle();
        }

        private class ArSubInstaller : Installer<ArSubInstaller>
        {
            public override void InstallBindings()
            {
                var arInstallers = Resources.LoadAll<ScriptableObjectInstaller>("Installers/" + "ExplorerArInstaller");

                // Exactly one installer is required; none or several both fall back to the mock,
                // so AR bindings exist either way.
                if (arInstallers.Length != 1)
                {
                    Log.Warn($"Found '{arInstallers.Length}' AR Installers. Installing Mock.");
                    MockArInstaller.InstallFromResource(Container);
                }
                else
                {
                    foreach (var installer in arInstallers)
                    {
                        // Installers loaded from Resources are not created by the container, so
                        // they are injected first and get their Container before InstallBindings
                        // runs.
                        Container.Inject(installer);
                        installer.InstallBindings();
                    }
                }

                Container.Bind<ExplorerArFacade>().AsSingle();

                // The subcontainer installs its own async processor bindings alongside the ones in
                // the parent.
                AsyncProcessorInstaller.Install(Container);
            }
        }
    }
}
