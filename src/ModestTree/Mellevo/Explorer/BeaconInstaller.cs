/*
 * Sets up client-side beacons: group teleport and beacon handlers as single instances, a pool of
 * BeaconView prefab instances parented under a new "Beacons" scene object, and the serialized
 * beacon settings. BeaconClientHandler receives that root object by the id "BeaconPoolRoot".
 */
using UnityEngine;
using Zenject;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
  [CreateAssetMenu(fileName = "BeaconInstaller", menuName = "Installers/Explorer/BeaconInstaller")]
  public class BeaconInstaller : ScriptableObjectInstaller<BeaconInstaller>
  {
    [SerializeField]
    private Settings _settings = null;

    [System.Serializable]
    public class Settings
    {
      public BeaconView BeaconPrefab;
      public BeaconView.Settings BeaconSettings;
    }

    [Preserve]
    public static void PreserveHack()
    {
      new ListSerializer<BeaconTeleportData>();
    }

    public override void InstallBindings()
    {
      Container.BindInterfacesAndSelfTo<GroupTeleportClientHandler>().AsSingle();
      Container.BindInterfacesAndSelfTo<BeaconClientHandler>().AsSingle();

      var beaconGroupView = Container.CreateEmptyGameObject("Beacons");

      // WithInitialSize(2) makes the pool instantiate two beacon views up front, before any is
      // requested.
      Container.BindMemoryPool<BeaconView, BeaconView.Pool>()
        .WithInitialSize(2)
        .FromComponentInNewPrefab(_settings.BeaconPrefab)
        .UnderTransform(beaconGroupView.transform);

      Container.Bind<GameObject>().WithId("BeaconPoolRoot").FromInstance(beaconGroupView).WhenInjectedInto<BeaconClientHandler>();

      Container.BindInstance(_settings.BeaconSettings).AsSingle();
    }
  }
}
