using ModestTree.Util;
using Zenject;
using ModestTree.DorriZa;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Binds the standard color picker popups, which CommonPopupsInstaller installs. It binds one
    /// shared handler, an MgColorButton factory taking an MgButton and a picker type, and factories
    /// for the full, condensed and no-alpha pickers. Each picker type gets its own "ColorPicker" UI
    /// factory.
    /// </summary>
    public class PopupColorPickerStandardInstaller : Installer<PopupColorPickerStandardInstaller>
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

            // We want to use common popups here
            Container.BindUiFactory("PopupWindow", "Popups@PopupWindow")
                .WhenInjectedInto<PopupColorPickerBase>();

            // The dialog still comes from ColorPicker, so only the window is taken from the common
            // popups. Both bindings reach every type injected as or derived from
            // PopupColorPickerBase.
            Container.BindUiFactory("PopupDialog", "ColorPicker@ColorPickerDialog")
                .WhenInjectedInto<PopupColorPickerBase>();
        }
    }
}
