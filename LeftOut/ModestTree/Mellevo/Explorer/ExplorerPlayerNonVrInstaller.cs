/*
 * Installs the PC user interface for the non-VR player. It chains the camera and standalone
 * installers and binds handlers for scene interaction, group teleport and beacon tools. A root
 * panel is instantiated from a prefab, and the viewport, mouse drawing and watermark handler are
 * bound with it. QualitySettingsManager gets the screen's refresh rate and a sleep timeout chosen
 * by platform.
 */
using System;
using ModestTree.Util;
using Zenject;
using UnityEngine;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "ExplorerPlayerNonVrInstaller", menuName = "Installers/Explorer/PlayerNonVrInstaller")]
    public class ExplorerPlayerNonVrInstaller : ScriptableObjectInstaller<ExplorerPlayerNonVrInstaller>
    {
        /// <summary>
        /// Assigned on the installer asset; MainPanelPrefab is read from it during InstallBindings.
        /// </summary>
        [SerializeField]
        Settings _settings = null;

        public override void InstallBindings()
        {
            Log.Info("INSTALLING PC USER INTERFACE");

            // Loads the camera installer asset from Resources, so its camera and joystick bindings
            // land in this container.
            ScriptableObjectInstaller<ExplorerPlayerCameraInstaller>.InstallFromResource(Container);

            ExplorerPlayerStandaloneInstaller.Install(Container);

            Container.BindInterfacesAndSelfTo<SceneInteractionHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<StandaloneGroupTeleportToolHandler>().AsSingle();

            Container.BindInterfacesAndSelfTo<ExplorerPlayerNonVrInitHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<StandaloneBeaconToolHandler>().AsSingle();

            // The RootPanel RectTransform is taken from the instantiated MainPanelPrefab. AsSingle
            // keeps it to one panel for every consumer asking by that Id.
            Container.Bind<RectTransform>().WithId("RootPanel")
                .FromComponentInNewPrefab(_settings.MainPanelPrefab).AsSingle();

            Container.BindInterfacesAndSelfTo<ExplorerPlayerViewport>().AsSingle();
            Container.BindInterfacesAndSelfTo<MouseDrawHandler>().AsSingle();

            // The watermark gets its own template and canvas, both given only to
            // ExplorerWatermarkHandler.
            Container.BindUiFactory("ExplorerWatermark@ExplorerWatermark")
                .WhenInjectedInto<ExplorerWatermarkHandler>();

            Container.Bind<MgCanvas>()
                .FromComponentInNewPrefabResource("Talsalio/StandardBlankCanvas")
                .WhenInjectedInto<ExplorerWatermarkHandler>();

            Container.BindInterfacesAndSelfTo<ExplorerWatermarkHandler>().AsSingle();

            // The rate is read once at install time, so a 60 Hz display binds 60. The frontend's
            // non-VR path uses a fixed 30 instead.
            Container.BindInstance(Screen.currentResolution.refreshRate)
               .WithId("RefreshRate")
               .WhenInjectedInto<QualitySettingsManager>();

            // Mobile keeps the system sleep setting, while other platforms are kept awake.
            if (UnityPlatformHelper.IsMobile)
            {
                Container.BindInstance(QualitySettingsManager.SleepTimeout.SystemSetting)
                    .WhenInjectedInto<QualitySettingsManager>();
            }
            else
            {
                Container.BindInstance(QualitySettingsManager.SleepTimeout.NeverSleep)
                    .WhenInjectedInto<QualitySettingsManager>();
            }
        }

        [Serializable]
        public class Settings
        {
            public MgCanvas MainPanelPrefab;
        }
    }
}
