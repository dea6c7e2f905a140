/*
 * Registers the pieces an AssetSelectionPopup needs in a Zenject container: two UI factories that
 * only that popup can receive, a factory that builds the popup from a bool, and one shared
 * handler.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;
using static ModestTree.Util.UiImporterDiContainerExtensions;

namespace ModestTree.Mellevo
{
    public class AssetSelectionPopupInstaller : Installer<AssetSelectionPopupInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindUiFactory(
                "PopupWindow", "Popups@PopupWindow").WhenInjectedInto<AssetSelectionPopup>();

            Container.BindUiFactory(
                "PopupAppearance", "AssetSelectionPopup@AssetSelectionPopup").WhenInjectedInto<AssetSelectionPopup>();

            Container.BindFactory<bool, AssetSelectionPopup, AssetSelectionPopup.Factory>();

            Container.Bind<AssetSelectionPopupHandler>().AsSingle();
        }
    }
}
