/*
 * Registers the account registration screen with Zenject. It binds one shared
 * AccountRegisterHandler under its own type and its interfaces, and a factory for
 * AccountRegisterView. The UI factory for the screen is supplied only to AccountRegisterView.
 */
using ModestTree.Util;
using ModestTree.Frontend;
using Zenject;

namespace ModestTree.Frontend
{
    public class AccountRegisterInstaller : Installer<AccountRegisterInstaller>
    {
        public override void InstallBindings()
        {
            Container
                .BindInterfacesAndSelfTo<AccountRegisterHandler>()
                .AsSingle();

            Container
                .BindFactory<AccountRegisterView, AccountRegisterView.Factory>();

            // WhenInjectedInto limits this UI factory to AccountRegisterView, so other types that
            // ask for a UI factory never receive this screen's binding.
            Container
                .BindUiFactory("AccountRegisterScreen@AccountRegisterScreen")
                .WhenInjectedInto<AccountRegisterView>();
        }
    }
}
