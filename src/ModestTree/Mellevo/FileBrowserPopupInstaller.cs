/*
 * Registers the FileBrowserPopup bindings in a Zenject container: two UI factories that
 * WhenInjectedInto limits to that popup, and a factory that builds each popup from an
 * EventCallbacks set.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;
using static ModestTree.Util.UiImporterDiContainerExtensions;

namespace ModestTree.Mellevo
{
    public class FileBrowserPopupInstaller : Installer<FileBrowserPopupInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindUiFactory(
                "PopupWindow", "Popups@PopupWindow").WhenInjectedInto<FileBrowserPopup>();

            Container.BindUiFactory(
                "PopupAppearance", "Popups@FileBrowserPopup").WhenInjectedInto<FileBrowserPopup>();

            Container.BindFactory<FileBrowserPopup.EventCallbacks, FileBrowserPopup, FileBrowserPopup.Factory>();
        }
    }
}
