/*
 * Binds the AR device controller and a tracker factory into the Zenject container, then installs
 * exactly one AR backend into that same container. A VR project gets the mock backend. Otherwise
 * the current platform is looked up in the serialized platform list, and the SDK of the first
 * entry that matches is installed; the mock is used when no entry matches. The ArFoundation and
 * mock backends install from resources, while ArCore and ArKit throw during binding.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;
using ModestTree.Util;
using ModestTree.Common;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "ExplorerArInstaller", menuName = "Installers/Explorer/ArInstaller")]
    public class ExplorerArInstaller : ScriptableObjectInstaller<ExplorerArInstaller>
    {
        /// <summary>
        /// Serialized on the asset. Platforms is iterated without a null check, so the asset must
        /// set it.
        /// </summary>
        [SerializeField]
        Settings _settings = null;

        /// <summary>
        /// Injected before InstallBindings runs; its Project VR flag is read first and overrides
        /// the platform list.
        /// </summary>
        [Inject]
        ProductSceneSettings _sceneSettings = null;

        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<ArDeviceController>().AsSingle();
            // The factory builds an ArTrackerController from an IArTracker argument supplied at
            // creation time.
            Container.BindFactory<IArTracker, ArTrackerController, ArTrackerController.Factory>().AsSingle();
            InstallAr(Container);
        }

        private void InstallAr(DiContainer subContainer)
        {
            // VR builds always get the mock AR setup, whatever the platform list says.
            if (_sceneSettings.Project.IsVrSelected)
            {
                Log.Info("ExplorerArInstaller: Launching into VR, AR not applicable");
                InstallArSdk(ArSdk.None);
                return;
            }

            InstallSdkForPlatform(UnityPlatformHelper.CurrentPlatform);
        }

        /// <summary>
        /// The first matching entry wins. Platforms with no entry fall back to the mock.
        /// </summary>
        private void InstallSdkForPlatform(UnityPlatformHelper.Platform platform)
        {
            // For example, with [Android→ArFoundation, Android→None] on Android, only ArFoundation
            // is installed, because the loop breaks on the first match.
            bool found = false;
            foreach (var i in _settings.Platforms)
            {
                if (i.Platform == platform)
                {
                    found = true;
                    InstallArSdk(i.Sdk);
                    break;
                }
            }
            if (!found)
            {
                InstallArSdk(ArSdk.None);
            }
        }

        private void InstallArSdk(ArSdk sdk)
        {
            switch (sdk)
            {
                case ArSdk.None:
                    {
                        MockArInstaller.InstallFromResource(Container);
                        Log.Info("Installing ArMock");
                    }
                    break;
                // ARCore and ARKit have no installer, so listing them in settings throws during
                // binding.
                case ArSdk.ArCore:
                    {
                        throw Assert.CreateException("AR: No SDK to install for ARCore");
                    }
                case ArSdk.ArKit:
                    {
                        throw Assert.CreateException("AR: No SDK to install for ARKit");
                    }
                case ArSdk.ArFoundation:
                    {
                        ArFoundationInstaller.InstallFromResource(Container);
                        Log.Info("AR: Installing SDK Galmelia.ArFoundation");
                    }
                    break;
            }
        }
        
        [System.Serializable]
        public class Settings
        {
            public List<ArPlatforms> Platforms;
        }

        [System.Serializable]
        public class ArPlatforms
        {
            public UnityPlatformHelper.Platform Platform;
            public ArSdk Sdk;
        }

        /// <summary>
        /// None selects the mock backend rather than skipping AR bindings.
        /// </summary>
        public enum ArSdk
        {
            None,
            ArCore,
            ArKit,
            ArFoundation,
        }
    }
}
