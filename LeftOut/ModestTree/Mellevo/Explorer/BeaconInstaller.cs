/*
 * Binds the beacon and group-teleport client handlers, and a memory pool of beacon views created
 * from a prefab and parented under a new "Beacons" scene object. The same object is passed to
 * BeaconClientHandler. _settings must be assigned on the asset, because InstallBindings reads the
 * prefab and beacon settings from it directly.
 */
using System;
using UnityEngine;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "BeaconInstaller", menuName = "Installers/Explorer/BeaconInstaller")]
    public class BeaconInstaller : ScriptableObjectInstaller<BeaconInstaller>
    {
        [SerializeField]
        Settings _settings = null;

        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<GroupTeleportClientHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<BeaconClientHandler>().AsSingle();

            var beaconsContainer = Container.CreateEmptyGameObject("Beacons");

            // The pool creates two beacon views up front, each parented under the Beacons object.
            Container.BindMemoryPool<BeaconView, BeaconView.Pool>()
                .WithInitialSize(2)
                .FromComponentInNewPrefab(_settings.BeaconPrefab)
                .UnderTransform(beaconsContainer.transform);

            Container.Bind<GameObject>()
                .FromInstance(beaconsContainer)
                .WhenInjectedInto<BeaconClientHandler>();

            Container.BindInstance(_settings.BeaconSettings).AsSingle();
        }

        /// <summary>
        /// The body only constructs a ListSerializer&lt;BeaconTeleportData&gt; and discards it.
        /// </summary>
        [Preserve]
        public static void PreserveHack()
        {
            new ListSerializer<BeaconTeleportData>();
        }

        [Serializable]
        public class Settings
        {
            public BeaconView BeaconPrefab;
            public BeaconView.Settings BeaconSettings;
        }
    }
}
