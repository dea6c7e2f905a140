/*
 * Zenject installer that wires up the UI input stack. It binds the input settings chosen by the
 * input type, the input manager as a singleton, a pool of raycast hits, the tooltip subcontainer,
 * the canvas and camera registries and a row factory. Outside VR it also binds a touch-based mouse
 * state provider when the device reports touch support or runs on Android or iOS.
 */
using Zenject;
using UnityEngine;
using ModestTree.Util;

namespace ModestTree.Dalrelor
{
    public class MguiInstaller : ScriptableObjectInstaller<MguiInstaller>
    {
        /// <summary>
        /// Optional injection: when nothing binds InputType, the field keeps its default value,
        /// Default, so PC settings are installed.
        /// </summary>
        [InjectOptional]
        InputType _inputType;

        [SerializeField]
        private Settings _settings;

        public override void InstallBindings()
        {
            InstallSettings();

            Container.BindInterfacesAndSelfTo<MgInputManager>()
                .AsSingle();
            // Ten hits are created up front.
            Container.BindMemoryPool<MgRaycastHit, MgRaycastHit.Pool>()
                .WithInitialSize(10);

            // make sure MgInputManager happens before MgTooltipFacade
            Container.BindExecutionOrder<MgInputManager>(int.MinValue + 10);

            // The tooltip Kernel is resolved from its own subcontainer built by MgTooltipInstaller
            // and parented under a GameObject named MgTooltipFacade; only its interfaces are bound
            // here.
            Container.BindInterfacesTo<Kernel>().FromSubContainerResolve().ByInstaller<MgTooltipInstaller>()
                .WithDefaultGameObjectParent("MgTooltipFacade")
                .AsCached();

            Container.Bind<MgCanvasRegistry>().AsSingle();
            Container.Bind<MgCameraRegistry>().AsSingle();
            Container.BindFactory<Transform, UiView, UiPrefabListRowFactory, UiPrefabListRowFactory.Factory>();

            if (_inputType != MguiInstaller.InputType.Vr)
            {
                if (UnityEngine.Input.touchSupported || UnityPlatformHelper.IsAndroid || UnityPlatformHelper.IsIos)
                {
                    Container.BindInterfacesAndSelfTo<SimpleTouchMouseStateProvider>()
                        .AsSingle();
                }
            }

            // workaround in case the application restarts
            // (ex: restart the game from within the game itself)
            MgCanvasUpdateRegistry.instance.ClearQueue();
        }

        private void InstallSettings()
        {
            switch (_inputType)
            {
                case InputType.Default:
                    Container.BindInstance( _settings.MgInputPcSettings );
                    break;
                case InputType.Mobile:
                    Container.BindInstance( _settings.MgInputMobileSettings );
                    break;
                case InputType.Vr:
                    Container.BindInstance( _settings.MgInputVrSettings );
                    break;
                // Reached only for values outside the enum, such as an integer cast; it logs a
                // warning and falls back to PC settings.
                default:
                    Log.Warn("No case for InputType '{0}' found in MguiInstaller. Installing PC Settings", _inputType);
                    Container.BindInstance( _settings.MgInputPcSettings );
                    break;
            }
            Container.BindInstance(_settings.MgTooltipInstaller);
        }

        [System.Serializable]
        public class Settings
        {
            public MgInputManager.Settings MgInputPcSettings;
            public MgInputManager.Settings MgInputVrSettings;
            public MgInputManager.Settings MgInputMobileSettings;

            public MgTooltipInstaller.Settings MgTooltipInstaller;
        }

        public enum InputType
        {
            Default,
            Mobile,
            Vr
        }
    }
}
