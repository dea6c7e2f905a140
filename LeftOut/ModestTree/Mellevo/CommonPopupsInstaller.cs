/*
 * Installs the shared popups into a Zenject container. It binds the UI factories first, then runs
 * the standard color picker and asset selection installers on the same container. Last, it adds
 * factories for both color picker menus, which take a Color, and for the file browser popup, which
 * takes its event callbacks.
 */
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public class CommonPopupsInstaller : Installer<CommonPopupsInstaller>
    {
        public override void InstallBindings()
        {
            BindUiFactories();
            PopupColorPickerStandardInstaller.Install(Container);

            AssetSelectionPopupInstaller.Install(Container);

            Container.BindFactory<
                UnityEngine.Color, ColorPickerMenu, ColorPickerMenu.Factory>();

            Container.BindFactory<
                UnityEngine.Color, ColorPickerWithoutAlphaMenu, ColorPickerWithoutAlphaMenu.Factory>();

            Container.BindFactory<
                FileBrowserPopup.EventCallbacks, FileBrowserPopup, FileBrowserPopup.Factory>();
        }

        /// <summary>
        /// Each binding is restricted with WhenInjectedInto, so the two "Menu" keys do not clash:
        /// each menu type receives only its own window.
        /// </summary>
        void BindUiFactories()
        {
            Container.BindUiFactory("Menu", "ColorPicker@ColorPickerWindow")
                .WhenInjectedInto<ColorPickerMenu>();

            Container.BindUiFactory("Menu", "ColorPicker@ColorPickerWithoutAlphaWindow")
                .WhenInjectedInto<ColorPickerWithoutAlphaMenu>();

            Container.BindUiFactory("PopupWindow", "Popups@PopupWindow")
                .WhenInjectedInto<FileBrowserPopup>();

            Container.BindUiFactory("PopupAppearance", "Popups@FileBrowserPopup")
                .WhenInjectedInto<FileBrowserPopup>();
        }
    }
}
