/*
 * Registers the AR Foundation services with the Zenject container: the device and camera manager
 * as singletons, factories for plane and image trackers, a shared root transform, and the settings
 * held by this asset. The factories let trackers be created later with their manager and mode or
 * image name supplied at runtime, while the settings bound here fill the rest of their
 * constructors.
 */
using System;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using Zenject;

namespace ModestTree.Mellevo
{
    [CreateAssetMenu(fileName = "ArFoundationInstaller", menuName = "Installers/AR/ArFoundationInstaller")]
    public class ArFoundationInstaller : ScriptableObjectInstaller<ArFoundationInstaller>
    {
		/// <summary>
		/// Assigned in the inspector; InstallSettings reads its fields, so the asset must have it
		/// set.
		/// </summary>
		[SerializeField]
		Settings _settings = null;

        /// <summary>
        /// Filled by the container's injection before InstallBindings runs, which uses it to create
        /// the root object.
        /// </summary>
        [InjectAttribute]
        IInstantiator _instantiator;

        public override void InstallBindings()
        {
            // BindInterfacesAndSelfTo also exposes the class through each interface it implements,
            // and all of these resolve to the one instance.
            Container.BindInterfacesAndSelfTo<ArFoundationDevice>().AsSingle();
            Container.BindInterfacesAndSelfTo<ArFoundationCameraManager>().AsSingle();

            Container.BindFactory<
                ARPlaneManager
                , ArTrackingMode 
                , ArFoundationPlaneTracker
                , ArFoundationPlaneTracker.Factory>();

            Container.BindFactory<
                ARTrackedImageManager
                , string
                , ArFoundationImageTracker
                , ArFoundationImageTracker.Factory>();

            // Create an empty game object to be used as the parent of all AR game objects
            var arRootGameObject = _instantiator.CreateEmptyGameObject("ARRoot");

            // Used as the parent transform for all ar objects for scaling
            Container.Bind<Transform>().WithId("ARRoot").FromInstance(arRootGameObject.transform).AsCached();

            InstallSettings();
        }

        void InstallSettings()
        {
            // Each settings object is bound as the single instance of its own type, which is how
            // the image and plane trackers receive their Settings parameter.
            Container.BindInstance(_settings.ArDeviceSettings).AsSingle();
            Container.BindInstance(_settings.ArImageTrackerSettings).AsSingle();
            Container.BindInstance(_settings.ArPlaneTrackerSettings).AsSingle();
        }

        [Serializable]
        public class Settings
        {
            public ArFoundationDevice.Settings ArDeviceSettings;
            public ArFoundationPlaneTracker.Settings ArPlaneTrackerSettings;
            public ArFoundationImageTracker.Settings ArImageTrackerSettings;
        }
    }
}
