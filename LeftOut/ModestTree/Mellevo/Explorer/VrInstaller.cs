/*
 * Sets up a smaller VR binding set than ExplorerPlayerVrInstaller. It pulls in the headset
 * installer, binds the two controllers by id, and creates the UI render camera, menu canvas and UI
 * root from prefabs. It also adds the menu mesh settings, a custom raycaster and an MtCamera. The
 * camera is picked from the XR device named in the product scene settings, and only OpenVR and
 * Oculus are accepted.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using ModestTree;

namespace ModestTree.Mellevo.Explorer
{
    public class VrInstaller : MonoInstaller<VrInstaller>
    {
        [SerializeField]
        private Settings _settings;

        [Serializable]
        public class Settings
        {
            public VrControllerHandler LeftController;
            public VrControllerHandler RightController;
            public Camera OculusCamera;
            public Camera SteamCamera;
            public BaseVrMenuHandler.Settings VrMenuMesh;
            public GameObject VrUiRenderCameraPrefab;
            public GameObject VrMenuCanvasPrefab;
            public GameObject VrUiPrefab;
        }

        public override void InstallBindings()
        {
            VrHeadsetInstaller.InstallFromResource(Container);

            Container.Bind<VrControllerHandler>().WithId("LeftController").FromInstance(_settings.LeftController).AsCached();
            Container.Bind<VrControllerHandler>().WithId("RightController").FromInstance(_settings.RightController).AsCached();

            // FromComponentInNewPrefab with AsCached instantiates each prefab once and reuses that
            // component for every request of the same id.
            Container.Bind<Camera>().WithId("UiRenderCamera").FromComponentInNewPrefab(_settings.VrUiRenderCameraPrefab).AsCached();
            Container.Bind<MgCanvas>().WithId("VrMenuCanvas").FromComponentInNewPrefab(_settings.VrMenuCanvasPrefab).AsCached();
            Container.Bind<Transform>().WithId("UiGameObject").FromComponentInNewPrefab(_settings.VrUiPrefab).AsCached();

            Container.BindInstance(_settings.VrMenuMesh).AsSingle();
            Container.BindInterfacesAndSelfTo<VrCustomRaycaster>().AsSingle();

            InstallCamera();
        }

        private void InstallCamera()
        {
            ProductSceneSettings sceneSettings = ProductSceneSettings.GetSceneSettings();
            Camera camera = null;

            switch (sceneSettings.Devices.XrDevice)
            {
                case "OpenVR":
                    camera = _settings.SteamCamera;
                    break;
                case "Oculus":
                    camera = _settings.OculusCamera;
                    break;
                // Unlike the explorer player installer there is no simulator fallback: any device
                // name other than OpenVR or Oculus stops installation with an exception, so no
                // camera is bound.
                default: throw Assert.CreateException("XrDevice '{0}' is not supported.", sceneSettings.Devices.XrDevice);
            }

            // As in the player installer, the raw Camera is visible only to MtCamera.
            Container.Bind<Camera>().FromInstance(camera).AsCached().WhenInjectedInto<MtCamera>();

            Container.BindInterfacesAndSelfTo<MtCamera>().AsSingle();
        }
    }
}
