/*
 * Zenject installer for a UI test scene: installs the async processor and UI importer installers,
 * binds UiTesterRunner as a single instance that also runs as IInitializable, and binds the
 * Settings set in the inspector.
 */
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace ModestTree.Util
{
    public class UiTesterInstaller : MonoInstaller
    {
        public override void InstallBindings()
        {
            Container.Install<AsyncProcessorInstaller>();
            Container.Install<UiImporterInstaller>();
            Container.Install<UiImporterMguiInstaller>();

            Container.Bind<UiTesterRunner>().AsSingle();
            Container.Bind<IInitializable>().To<UiTesterRunner>().AsSingle();
            Container.BindInstance(_settings);
        }

        /// <summary>
        /// Serialized so the canvas and UI key can be set in the inspector; BindInstance then hands
        /// this object to the runner's constructor.
        /// </summary>
        [SerializeField]
        UiTesterRunner.Settings _settings;
    }
}
