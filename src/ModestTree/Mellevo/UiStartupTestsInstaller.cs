/*
 * Zenject installer that adds the UI importer installers, binds UiStartupTestsRunner so it runs as
 * an IInitializable at startup, and exposes its inspector-set settings for injection.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class UiStartupTestsInstaller : MonoInstaller
    {
        [SerializeField]
        Settings _settings = null;

        public override void InstallBindings()
        {
            Container.Install<UiImporterInstaller>();
            Container.Install<UiImporterMguiInstaller>();

            Container.Bind<UiStartupTestsRunner>().AsSingle();
            Container.Bind<IInitializable>().To<UiStartupTestsRunner>().AsSingle();
            // Throws if _settings is not assigned in the inspector, since it defaults to null.
            Container.BindInstance(_settings.UiStartupTestsRunner);
        }

        [System.Serializable]
        public class Settings
        {
            public UiStartupTestsRunner.Settings UiStartupTestsRunner;
        }
    }
}
