/*
 * Registers the portal login screen with Zenject. It binds one shared PortalLoginHandler under its
 * own type and its interfaces, plus a LoginView factory. The login screen's UI factory is supplied
 * only to LoginView.
 */
using ModestTree.Util;
using ModestTree.Frontend;
using Zenject;

namespace ModestTree.Frontend
{
    public class PortalLoginInstaller : Installer<PortalLoginInstaller>
    {
        public override void InstallBindings()
        {
            Container
                .BindInterfacesAndSelfTo<PortalLoginHandler>()
                .AsSingle();

            Container
                .BindFactory<LoginView, LoginView.Factory>();

            Container
                .BindUiFactory("LoginScreen@LoginScreen")
                .WhenInjectedInto<LoginView>();
        }
    }
}
