/*
 * Registers the asset selection popup with a Zenject container. It binds two string-keyed UI
 * factories that only AssetSelectionPopup receives, a factory that creates AssetSelectionPopup
 * instances, and one shared AssetSelectionPopupHandler.
 */
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public class AssetSelectionPopupInstaller : Installer<AssetSelectionPopupInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindUiFactory("PopupWindow", "Popups@PopupWindow")
                .WhenInjectedInto<AssetSelectionPopup>();

            Container.BindUiFactory("PopupAppearance", "AssetSelectionPopup@AssetSelectionPopup")
                .WhenInjectedInto<AssetSelectionPopup>();

            Container.BindFactory<AssetSelectionPopup, AssetSelectionPopup.Factory>();
            Container.Bind<AssetSelectionPopupHandler>().AsSingle();
        }
    }
}
