/*
 * Gives LoadingScreen its own UI factory for the loading-screen resource, then binds one shared
 * LoadingScreen under its interfaces and its own type.
 */
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public class LoadingScreenInstaller : Installer
    {
        public override void InstallBindings()
        {
            Container.BindUiFactory("LoadingScreen@LoadingScreen").WhenInjectedInto<LoadingScreen>();
            Container.BindInterfacesAndSelfTo<LoadingScreen>().AsSingle();
        }
    }
}
