/*
 * Registers the avatar services with the Zenject container, choosing the VR or non-VR avatar
 * handler from the current scene's project settings at install time. One serialized Settings
 * object is split into its four groups, and each group is handed to the class that uses it. The
 * pool and handler groups are bound with WhenInjectedInto so they reach only their intended
 * consumer. The AvatarInfo settings are bound container-wide so the AvatarInfo factory can use
 * them.
 */
using System;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "AvatarInstaller", menuName = "Installers/Explorer/AvatarInstaller")]
    public class AvatarInstaller : ScriptableObjectInstaller<AvatarInstaller>
    {
        public Settings AvatarSettings;

        public override void InstallBindings()
        {
            // Only one handler is bound, so anything resolving the shared handler interfaces gets
            // the mode that was selected when this installer ran.
            if(ProductSceneSettings.GetSceneSettings().Project.IsVrSelected)
            {
                Container.BindInterfacesAndSelfTo<AvatarHandlerVr>().AsSingle();
            }
            else
            {
                Container.BindInterfacesAndSelfTo<AvatarHandlerNonVr>().AsSingle();
            }

            Container.BindInterfacesAndSelfTo<AvatarModelPool>().AsSingle();

            Container.Bind<AvatarModelPool.Settings>()
                .FromInstance(AvatarSettings.AvatarModelPool)
                .WhenInjectedInto<AvatarModelPool>();

            Container.Bind<AvatarHandlerNonVr.NonVrSettings>()
                .FromInstance(AvatarSettings.AvatarHandlerNonVr)
                .WhenInjectedInto<AvatarHandlerNonVr>();

            Container.Bind<AvatarHandlerBase.Settings>()
                .FromInstance(AvatarSettings.AvatarHandlerBase)
                .WhenInjectedInto<AvatarHandlerBase>();

            Container.Bind<AvatarHandlerBase.AvatarInfo.Settings>()
                .FromInstance(AvatarSettings.AvatarInfo)
                .AsSingle();

            // The factory builds an AvatarInfo from an ExplorerUser and draws its settings from
            // the binding above.
            Container.BindFactory<ExplorerUser, AvatarHandlerBase.AvatarInfo, AvatarHandlerBase.AvatarInfo.Factory>()
            .AsSingle();
        }

        [Serializable]
        public class Settings
        {
            public AvatarModelPool.Settings AvatarModelPool;
            public AvatarHandlerBase.Settings AvatarHandlerBase;
            public AvatarHandlerNonVr.NonVrSettings AvatarHandlerNonVr;
            public AvatarHandlerBase.AvatarInfo.Settings AvatarInfo;
        }
    }
}
