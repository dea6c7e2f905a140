/*
 * Zenject installer asset that binds the VR keyboard as a single instance with its interfaces. It
 * also binds a view factory and a UI factory for the keyboard. The keyboard canvas is instantiated
 * from a prefab held in the asset's serialized settings, and each of these bindings serves only
 * its named consumer.
 */
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "VrKeyboardInstaller", menuName = "Installers/Explorer/VrKeyboardInstaller")]
    public class VrKeyboardInstaller : ScriptableObjectInstaller<VrKeyboardInstaller>
    {
        [SerializeField]
        Settings _settings = null;

        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<VrKeyboard>().AsSingle();
            Container.BindFactory<MgCanvas, VrKeyboardView, VrKeyboardView.Factory>()
                .WhenInjectedInto<VrKeyboard>();

            Container.BindUiFactory("VrKeyboard@VrKeyboard")
                .WhenInjectedInto<VrKeyboardView>();

            // AsCached makes this binding reuse one instantiated canvas.
            Container.Bind<MgCanvas>()
                .FromComponentInNewPrefab(_settings.KeyboardCanvas)
                .AsCached()
                .WhenInjectedInto<VrKeyboard>();
        }

        [System.Serializable]
        public class Settings
        {
            public MgCanvas KeyboardCanvas;
        }
    }
}
