/*
 * Registers a single shared ProfileHeaderHandler with Zenject under its own type and interfaces.
 * It also adds two UI factory bindings, told apart by their first argument, and supplies both only
 * to that handler.
 */
using Zenject;
using ModestTree.Util;

namespace ModestTree.Frontend
{
    public class ProfileHeaderInstaller : Installer<ProfileHeaderInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<ProfileHeaderHandler>().AsSingle();

            Container
                .BindUiFactory("ProfileHeader", "ProfileHeader@ProfileHeader")
                .WhenInjectedInto<ProfileHeaderHandler>();
                
            Container
                .BindUiFactory("ProfileDropdownSprites", "ProfileDropdown@ProfileDropdownSprites")
                .WhenInjectedInto<ProfileHeaderHandler>();
        }

    }
}
