/*
 * Binds the explorer's avatar services from one serialized settings asset. AvatarModelPool is a
 * single instance under its interfaces, each settings block goes only to the type that consumes
 * it, and a factory builds AvatarHandlerBase.AvatarInfo from an ExplorerUser.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
  [CreateAssetMenu(fileName = "AvatarInstaller", menuName = "Installers/Explorer/AvatarInstaller")]
  public class AvatarInstaller : ScriptableObjectInstaller<AvatarInstaller>
  {
    public Settings AvatarSettings;

    [System.Serializable]
    public class Settings
    {
      public AvatarModelPool.Settings AvatarModelPool;
      public AvatarHandlerBase.Settings AvatarHandlerBase;
      public AvatarHandler.NonVrSettings AvatarHandlerNonVr;
      public AvatarHandlerBase.AvatarInfo.Settings AvatarInfo;
    }

    public override void InstallBindings()
    {
      Container.BindInterfacesAndSelfTo<AvatarModelPool>().AsSingle();
      // WhenInjectedInto stops this settings instance from satisfying any other request for the
      // same type.
      Container.Bind<AvatarModelPool.Settings>().FromInstance(AvatarSettings.AvatarModelPool).WhenInjectedInto<AvatarModelPool>();

      Container.Bind<AvatarHandler.NonVrSettings>().FromInstance(AvatarSettings.AvatarHandlerNonVr).WhenInjectedInto<AvatarHandler>();

      Container.Bind<AvatarHandlerBase.Settings>().FromInstance(AvatarSettings.AvatarHandlerBase).WhenInjectedInto<AvatarHandlerBase>();

      // Unlike the blocks above, this binding has no WhenInjectedInto, so any class can receive
      // these settings, not just AvatarInfo.
      Container.Bind<AvatarHandlerBase.AvatarInfo.Settings>().FromInstance(AvatarSettings.AvatarInfo).AsSingle();
      Container.BindFactory<ExplorerUser, AvatarHandlerBase.AvatarInfo, AvatarHandlerBase.AvatarInfo.Factory>().AsSingle();
    }
  }
}
