/*
 * Registers the server select screen with Zenject. It binds a single shared ServerSelectScreen
 * under its own type and interfaces, and a ServerSelectView factory whose UI factory binding is
 * supplied only to that view.
 */
using ModestTree.Util;
using ModestTree.Frontend;
using Zenject;

namespace ModestTree.Frontend
{
    public class PortalServerSelectInstaller : Installer<PortalServerSelectInstaller>
    {
        public override void InstallBindings()
        {
            Container
                .BindInterfacesAndSelfTo<ServerSelectScreen>()
                .AsSingle();

            Container
                .BindFactory<ServerSelectView, ServerSelectView.Factory>();

            Container
                .BindUiFactory("ServerSelectScreen@ServerSelectScreen")
                .WhenInjectedInto<ServerSelectView>();
        }
    }
}
