/*
 * Registers LoadingScreen as a single instance under its type and interfaces, with a UI factory
 * for "LoadingScreen@LoadingScreen" injected only into it.
 */
using ModestTree.Util;
using Zenject;
using ModestTree.Common;

namespace ModestTree.Mellevo
{
    public class LoadingScreenInstaller : Installer
    {
        public override void InstallBindings()
        {
            Container.BindUiFactory("LoadingScreen@LoadingScreen")
                .WhenInjectedInto<LoadingScreen>();

            Container.BindInterfacesAndSelfTo<LoadingScreen>().AsSingle();
        }
    }
}
