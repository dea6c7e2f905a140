/*
 * Installs the shared utility services for a scene: the signal bus, key and cursor managers, event
 * manager, GUI and Unity event hooks, and the async processor.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zenject;

namespace ModestTree.Util
{
    public class UnityUtilCommonInstaller : MonoInstaller<UnityUtilCommonInstaller>
    {
        [SerializeField]
        Settings _settings = null;

        public override void InstallBindings()
        {
            // Installed first so later bindings that depend on the signal bus can resolve it.
            SignalBusInstaller.Install(Container);

            Container.BindInterfacesAndSelfTo<KeyListenerManager>().AsSingle();
            // Creates a fresh GameObject carrying the component, once per container.
            Container.Bind<DebugDrawManager>().FromNewComponentOnNewGameObject().AsSingle();

            Container.BindInterfacesAndSelfTo<CursorManager>().AsSingle();
            // _settings must be assigned in the inspector. If it is null, reading
            // CursorManagerSettings throws during install.
            Container.BindInstance(_settings.CursorManagerSettings);

            EventManagerInstaller.Install(Container);

            Container.Bind<UnityGuiHook>().FromNewComponentOnNewGameObject().AsSingle();
            Container.BindInterfacesAndSelfTo<UnityEventManager>().FromNewComponentOnNewGameObject().AsSingle();

            AsyncProcessorInstaller.Install(Container);
        }

        [Serializable]
        public class Settings
        {
            public CursorManager.Settings CursorManagerSettings;
        }
    }
}
