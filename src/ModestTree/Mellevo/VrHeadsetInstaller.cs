/*
 * Binds the inspector-set skybox settings for VrHeadsetHandler only, and registers the handler
 * once under all its interfaces, so Zenject calls its Initialize and Dispose.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.SceneManagement;
using Zenject;

namespace ModestTree.Mellevo {
    public class VrHeadsetInstaller : MonoInstaller<VrHeadsetInstaller> {
        public VrHeadsetHandler.Settings VrHeadsetSettings;

        public override void InstallBindings()
        {
            Container.BindInstance(VrHeadsetSettings).WhenInjectedInto<VrHeadsetHandler>();
            Container.BindInterfacesAndSelfTo<VrHeadsetHandler>().AsSingle();
        }
    }
}
