/*
 * Binds the frontend color picker popups. It binds one shared PopupColorPickerHandler, a factory
 * that makes an MgColorButton from an MgButton and a picker type, and factories for the full,
 * condensed and no-alpha pickers. Each picker type receives its own "ColorPicker" UI factory.
 */
using ModestTree.Util;
using Zenject;
using ModestTree.DorriZa;

namespace ModestTree.Mellevo
{
    public class PopupColorPickerFrontendInstaller : Installer<PopupColorPickerFrontendInstaller>
    {
        public override void InstallBindings()
        {
            Container.Bind<PopupColorPickerHandler>().AsSingle();

            Container.BindFactory<
                ModestTree.Dalrelor.MgButton, MgColorButton.ColorPickerType, MgColorButton, MgColorButton.Factory>();

            Container.BindFactory<PopupColorPicker, PopupColorPicker.Factory>();

            Container.BindFactory<
                PopupColorPickerCondensed, PopupColorPickerCondensed.Factory>();

            Container.BindFactory<
                PopupColorPickerNoAlpha, PopupColorPickerNoAlpha.Factory>();

            Container.BindUiFactory("ColorPicker", "ColorPicker@ColorPicker")
                .WhenInjectedInto<PopupColorPicker>();

            Container.BindUiFactory("ColorPicker", "ColorPicker@CondensedColorPicker")
                .WhenInjectedInto<PopupColorPickerCondensed>();

            Container.BindUiFactory("ColorPicker", "ColorPicker@ColorPickerWithoutAlpha")
                .WhenInjectedInto<PopupColorPickerNoAlpha>();

            // Window and dialog are shared by every type injected as or derived from
            // PopupColorPickerBase. Here both come from EntryPointPopups, whereas the standard
            // installer uses the common popup window.
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow")
                .WhenInjectedInto<PopupColorPickerBase>();

            Container.BindUiFactory("PopupDialog", "EntryPointPopups@ColorPickerDialog")
                .WhenInjectedInto<PopupColorPickerBase>();
        }
    }
}
