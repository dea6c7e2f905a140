/*
 * Binds what hit point views need from a ScriptableObject asset: a memory pool of HitPointView,
 * factories for its image, text and target line layers, a UI mock object, and each layer's
 * settings. Every binding except the pool is limited with WhenInjectedInto. The layer factories
 * and the mock therefore reach only HitPointView, and each settings object reaches only its own
 * layer view.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "ExplorerHitPointInstaller", menuName = "Installers/Explorer/HitpointInstaller")]
    public class HitPointInstaller : ScriptableObjectInstaller<HitPointInstaller>
    {
        [SerializeField]
        private Settings _settings;

        public override void InstallBindings()
        {
            Container.BindMemoryPool<HitPointView, HitPointView.Pool>();


            // Each layer factory takes the parent Transform and the owning HitPointView.
            Container.BindFactory<Transform, HitPointView, HitPointView.ImageLayerView, HitPointView.ImageLayerView.Factory>()
                .WhenInjectedInto<HitPointView>();
            Container.BindFactory<Transform, HitPointView, HitPointView.TextLayerView, HitPointView.TextLayerView.Factory>()
                .WhenInjectedInto<HitPointView>();
            Container.BindFactory<Transform, HitPointView, HitPointView.TargetLineLayerView, HitPointView.TargetLineLayerView.Factory>()
                .WhenInjectedInto<HitPointView>();
            Container.BindUiFactoryMock(_settings.HitPointMock)
                .WhenInjectedInto<HitPointView>();


            Container.BindInstance(_settings.ImageLayerSettings)
                .WhenInjectedInto<HitPointView.ImageLayerView>();
            Container.BindInstance(_settings.TextLayerSettings)
                .WhenInjectedInto<HitPointView.TextLayerView>();
            Container.BindInstance(_settings.TargetLineLayerSettings)
                .WhenInjectedInto<HitPointView.TargetLineLayerView>();
        }

        /// <summary>
        /// Serialized so the asset stores these values, which the bindings above then hand out.
        /// </summary>
        [System.Serializable]
        public class Settings
        {
            public GameObject HitPointMock;
            public HitPointView.ImageLayerView.Settings ImageLayerSettings;
            public HitPointView.TextLayerView.Settings TextLayerSettings;
            public HitPointView.TargetLineLayerView.Settings TargetLineLayerSettings;
        }
    }


}
