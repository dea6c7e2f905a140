/*
 * Registers hit-point resources from the serialized Settings asset: pools for HitPointView and for
 * LineRenderer instances built from a prefab, a mock UI object given only to HitPointView, and the
 * view settings.
 */
using System;
using ModestTree.Util;
using Zenject;

using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "ExplorerHitPointInstaller", menuName = "Installers/Explorer/HitpointInstaller")]
    // HitpointInstaller installs dependencies for hitpoint views
    public class HitPointInstaller : ScriptableObjectInstaller<HitPointInstaller>
    {
        [SerializeField]
        private Settings _settings;

        [Serializable]
        public class Settings
        {
            public GameObject HitPointMock;
            public LineRenderer LineRendererPrefab;
            public HitPointView.Settings HitPointView;
        }

        public override void InstallBindings()
        {
            Container.BindMemoryPool<HitPointView, HitPointView.Pool>();
            // Each LineRenderer the pool creates is a new instance of LineRendererPrefab.
            Container.BindMemoryPool<LineRenderer, HitPointView.LineRendererPool>().FromComponentInNewPrefab(_settings.LineRendererPrefab);

            Container.BindUiFactoryMock(_settings.HitPointMock).WhenInjectedInto<HitPointView>();

            Container.BindInstance(_settings.HitPointView);
        }
    }
}
