/*
 * Registers the password reset screen with Zenject. It binds a single shared PasswordResetHandler
 * under its own type and all its interfaces, and a factory for PasswordResetView whose UI factory
 * is supplied only to that view.
 */
using ModestTree.Util;
using ModestTree.Frontend;
using Zenject;

namespace ModestTree.Frontend
{
    public class PasswordResetInstaller : Installer<PasswordResetInstaller>
    {
        public override void InstallBindings()
        {
            Container
                .BindInterfacesAndSelfTo<PasswordResetHandler>()
                .AsSingle();

            Container
                .BindFactory<PasswordResetView, PasswordResetView.Factory>();

            Container
                .BindUiFactory("PasswordResetScreen@PasswordResetScreen")
                .WhenInjectedInto<PasswordResetView>();
        }
    }
}
