/*
 * Sets up the dependency-injection container for the Explorer player: shared services are bound as
 * singletons, common installers are run, and ExplorerPlayerFacade instances come from a factory
 * that builds a new subcontainer through the nested ExplorerPlayerSubInstaller. The serialized
 * settings field is bound into this container so that subinstaller can receive it in its
 * constructor. The subinstaller then picks a VR or non-VR setup from the project scene settings.
 */
using System;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerRunnerInstaller : MonoInstaller<ExplorerPlayerRunnerInstaller>
    {
        /// <summary>
        /// Filled in the Unity inspector; its VrInstallerPrefab is what the VR branch of the
        /// subinstaller instantiates.
        /// </summary>
        [SerializeField]
        ExplorerPlayerSubInstaller.Settings _installerSettings;

        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<ExplorerPlayerManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<LessonCommandsHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<MaterialCache>().AsSingle();
            Container.BindInterfacesAndSelfTo<LicenseHelper>().AsSingle();

            // Each Create call builds a fresh subcontainer run by ExplorerPlayerSubInstaller and
            // resolves the facade from it, so every facade gets its own bindings.
            Container.BindFactory<ExplorerPlayerFacade, ExplorerPlayerFacade.Factory>()
                .FromSubContainerResolve().ByInstaller<ExplorerPlayerSubInstaller>();

            ModestTree.Mellevo.MellevoCommonSerializationInstaller.Install(Container);
            ExplorerPlayerDataInstaller.Install(Container);
            PortalHelperInstaller.Install(Container);
            EventManagerInstaller.Install(Container);
            SerializationInstaller.Install(Container);
            AsyncProcessorInstaller.Install(Container);
            UnitySerializationInstaller.Install(Container);

            // ExplorerPlayerSubInstaller takes Settings in its constructor and resolves it from
            // this container when the factory builds its subcontainer.
            Container.BindInstance(_installerSettings).AsSingle();

            // NonLazy makes Zenject create the handler and its new GameObject when the container
            // starts, even if nothing injects it.
            Container.Bind<ApplicationQuitOverrideHandler>().FromNewComponentOnNewGameObject().WithGameObjectName("ApplicationQuitOverrideHandler").AsSingle().NonLazy();
            Container.DeclareSignal<ApplicationQuitSignal>();
            Container.DeclareSignal<LoadCriticalErrorSignal>();
            Container.DeclareSignal<LoadFrontendSignal>();
            Container.DeclareSignal<LoadLessonSignal>();
            Container.DeclareSignal<QuitSignal>();

            // The lambda receives a container and fills it, running the data and common
            // serialization installers on it again even though they were already run on Container.
            HttpAssetManagerInstaller.Install(Container, (subcontainer) =>
            {
                ModestTree.Mellevo.TorviVikInstaller.Install(subcontainer);
                ExplorerPlayerDataInstaller.Install(subcontainer);
                ExplorerAssetLoadersInstaller.Install(subcontainer);
                ModestTree.Mellevo.FileSystemSerializersInstaller.Install(subcontainer);
                ModestTree.Mellevo.MellevoCommonSerializationInstaller.Install(subcontainer);
            });

        }

        class ExplorerPlayerSubInstaller : Installer<ExplorerPlayerSubInstaller>
        {
            readonly Settings _settings;

            public ExplorerPlayerSubInstaller(Settings settings)
            {
                _settings = settings;
            }

            public override void InstallBindings()
            {
                Container.Bind<ExplorerPlayerFacade>().AsSingle();

                // Checked each time a facade is created. VR projects resolve
                // IExplorerPlayerInitHander from a new instance of the configured prefab's
                // context. Other projects load the non-VR installer asset from Resources.
                if (ProductSceneSettings.GetSceneSettings().Project.IsVrSelected)
                {
                    Container.Bind<IExplorerPlayerInitHander>().FromSubContainerResolve()
                        .ByNewContextPrefab(_settings.VrInstallerPrefab).AsSingle();
                }
                else
                {
                    ScriptableObjectInstaller<ExplorerPlayerNonVrInstaller>.InstallFromResource(Container);
                }
            }

            [Serializable]
            public class Settings
            {
                public GameObject VrInstallerPrefab;
            }
        }
    }
}
