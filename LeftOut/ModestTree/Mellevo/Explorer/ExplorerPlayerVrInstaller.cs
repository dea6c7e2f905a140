/*
 * Configures the Zenject container for the VR explorer player. It binds the VR init handler,
 * reuses the standalone explorer bindings, then adds VR controllers, menus, tools, content windows
 * and a camera chosen from the detected XR device. Most scene objects come from the serialized
 * Settings and are limited with WhenInjectedInto or ids, so each reaches only its intended
 * consumer. InstallBindings also supplies a watermark handler with its own canvas, the menu canvas
 * as the "RootPanel", and refresh-rate and sleep-timeout values for QualitySettingsManager,
 * choosing the timeout by platform.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

using ModestTree;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerVrInstaller : MonoInstaller<ExplorerPlayerVrInstaller>
    {
        [SerializeField]
        private Settings _settings;

        /// <summary>
        /// These fields are filled in the Unity inspector, and each one is handed to the container
        /// in InstallVR, InstallCamera or InstallSettings.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public VrControllerHandler LeftController;
            public VrControllerHandler RightController;
            public MgCanvas VrWindowCanvas;
            public MgCanvas VrMenuCanvas;
            public MgCanvas VrContentWindowCanvas;
            public Camera OculusCamera;
            public Camera SteamCamera;
            public Camera SimulatorCamera;
            public Camera VrUiRenderCamera;
            public VrHeadsetHandler.Settings VrHeadsetHandler;
            public VrTeleportHandler.Settings VrTeleportHandler;
            public VrOverlayMessageHandler.Settings VrOverlayMessageHandler;
            public BaseVrMenuHandler.Settings VrMenuMesh;
            public GameObject VrUiGameObject;
        }

        public override void InstallBindings()
        {
            Log.Info("INSTALLING VR USER INTERFACE");

            // Bind the explorer side initialized as the VR startup.  This is needed to bind things properly when we are
            // initializing into VR (because the base Product Scene doesn't know you're in VR when it's initializing)
            Container.BindInterfacesAndSelfTo<ExplorerPlayerVrInitHandler>().AsSingle();
            // Only ExplorerPlayerVrInitHandler receives this installer's GameObject; other
            // GameObject requests are not answered by this binding.
            Container.BindInstance(gameObject).WhenInjectedInto<ExplorerPlayerVrInitHandler>();

            // Adds the standalone installer's bindings to this same container, so the VR bindings
            // below extend that set.
            ExplorerPlayerStandaloneInstaller.Install(Container);
            InstallVR();
            InstallCamera();
            InstallSettings();

            Container.BindUiFactory("ExplorerWatermark@ExplorerWatermark").WhenInjectedInto<ExplorerWatermarkHandler>();

            // The watermark handler gets a fresh canvas created from the resource prefab, separate
            // from the VR canvases in Settings.
            Container.Bind<MgCanvas>().FromComponentInNewPrefabResource("Talsalio/StandardBlankCanvas").WhenInjectedInto<ExplorerWatermarkHandler>();
            Container.BindInterfacesAndSelfTo<ExplorerWatermarkHandler>().AsSingle();

            // Bind the VR menu canvas RectTransform as the RootPanel
            Container.BindInstance(_settings.VrMenuCanvas.RectTransform).WithId("RootPanel").AsSingle();
            // The integer 90 reaches QualitySettingsManager only when it is requested with the
            // "RefreshRate" id.
            Container.BindInstance(90).WithId("RefreshRate").WhenInjectedInto<QualitySettingsManager>();

            // Mobile builds get NeverSleep and other platforms get the Default timeout; both
            // bindings are scoped to QualitySettingsManager.
            if (UnityPlatformHelper.IsMobile)
            {
                Container.BindInstance(QualitySettingsManager.SleepTimeout.NeverSleep).WhenInjectedInto<QualitySettingsManager>();
            }
            else
            {
                Container.BindInstance(QualitySettingsManager.SleepTimeout.Default).WhenInjectedInto<QualitySettingsManager>();
            }
        }

        private void InstallVR()
        {
            // Both controllers share the VrControllerHandler type, so consumers must ask for one
            // by the "LeftController" or "RightController" id.
            Container.Bind<VrControllerHandler>().WithId("LeftController").FromInstance(_settings.LeftController).AsCached();
            Container.Bind<VrControllerHandler>().WithId("RightController").FromInstance(_settings.RightController).AsCached();

            // AsSingle makes one VrStateManager serve all four contracts. Listing IInitializable
            // and IDisposable lets the container drive its initialize and dispose calls.
            Container.Bind<VrStateManager, VrControllerStateManager, IInitializable, IDisposable>().To<VrStateManager>().AsSingle();

            VrToolWheelInstaller.InstallFromResource(Container);

            Container.BindInstance(_settings.VrUiRenderCamera).WithId("UiRenderCamera").AsCached();

            Container.BindInstance(_settings.VrUiGameObject.transform).WithId("UiGameObject").AsCached();

            Container.BindInstance(_settings.VrMenuCanvas).WithId("VrMenuCanvas").AsCached();
            Container.BindInstance(_settings.VrMenuMesh).AsSingle();

            Container.BindInterfacesAndSelfTo<SceneInteractionHandler>().AsSingle();

            Container.BindInterfacesAndSelfTo<VrOverlayMessageHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<VrGroupTeleportHandler>().AsSingle();

            Container.BindInterfacesAndSelfTo<VrBeaconToolHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<VrCustomRaycaster>().AsSingle();
            Container.BindInterfacesAndSelfTo<VrTeleportHandler>().AsSingle();

            Container.BindInterfacesAndSelfTo<VrHeadsetHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<VrContentWindow>().AsSingle();
            Container.BindInterfacesAndSelfTo<VrMenuHandler>().AsSingle();

            Container.BindInterfacesAndSelfTo<VrDrawHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<VrToolWheel>().AsSingle();

            // Declares the teleport signals so that handlers can fire them and subscribe to them
            // through the container.
            Container.DeclareSignalOld<UpdateTeleportingState>();
            Container.DeclareSignalOld<CancelTeleportingState>();

            // Each factory takes a canvas and a parent Transform and is limited to the handler
            // that spawns those views.
            Container.BindFactory<MgCanvas, Transform, NotificationWindowView, NotificationWindowView.Factory>().WhenInjectedInto<VrOverlayMessageHandler>();
            Container.BindFactory<MgCanvas, Transform, ImageUiView, ImageUiView.Factory>().WhenInjectedInto<VrContentWindow>();
            Container.BindFactory<MgCanvas, Transform, FactsUiView, FactsUiView.Factory>().WhenInjectedInto<VrContentWindow>();
            Container.BindFactory<MgCanvas, Transform, VideoUiView, VideoUiView.Factory>().WhenInjectedInto<VrContentWindow>();
        }

        /// <summary>
        /// Scopes each settings object to its one consumer; VrMenuMesh is instead bound without
        /// restriction in InstallVR.
        /// </summary>
        private void InstallSettings()
        {
            Container.BindInstance(_settings.VrHeadsetHandler).WhenInjectedInto<VrHeadsetHandler>();
            Container.BindInstance(_settings.VrOverlayMessageHandler).WhenInjectedInto<VrOverlayMessageHandler>();
            Container.BindInstance(_settings.VrContentWindowCanvas).WhenInjectedInto<VrContentWindow>();
            Container.Bind<VrTeleportHandler.Settings>().FromInstance(_settings.VrTeleportHandler).WhenInjectedInto<VrTeleportHandler>();
        }

        private void InstallCamera()
        {
            ProductSceneSettings sceneSettings = ProductSceneSettings.GetSceneSettings();
            Camera camera = null;

            Log.Info("InstallCamera - Loaded Device: {0}", sceneSettings.Devices.XrDevice);

            // Maps the device name to a camera: "OpenVR" selects SteamCamera, "Oculus" selects
            // OculusCamera, and any other value, null included, falls back to SimulatorCamera
            // rather than failing.
            switch (sceneSettings.Devices.XrDevice)
            {
                case "OpenVR":
                    camera = _settings.SteamCamera;
                    break;
                case "Oculus":
                    camera = _settings.OculusCamera;
                    break;
                default:
                    camera = _settings.SimulatorCamera;
                    break;
            }

            // The chosen camera is injected only into MtCamera, which is then exposed to
            // everything else through its interfaces.
            Container.Bind<Camera>().FromInstance(camera).AsCached().WhenInjectedInto<MtCamera>();

            Container.BindInterfacesAndSelfTo<MtCamera>().AsSingle();
        }
    }
}
