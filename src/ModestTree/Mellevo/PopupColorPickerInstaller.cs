/*
 * Registers the color picker popups with a Zenject container. It binds one shared handler, a
 * factory for each of four picker variants and a layout source for each variant. It also binds the
 * popup window, dialog, close-button sources and a bool flag chosen by the design passed in. The
 * design arrives as the installer's argument through the injected field, so it is set before
 * InstallBindings reads it.
 */
using UnityEngine;

using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
	public class PopupColorPickerInstaller : Installer<PopupColorPickerInstaller.BasePopupDesign, PopupColorPickerInstaller>
	{
		#region Inspector

        /// <summary>
        /// The aliases share the values 0 to 2, so the switch treats an alias exactly like its base
        /// design.
        /// </summary>
        public enum BasePopupDesign : int
        {
        	Fixed = 0,
            Scaled = 1,
            Transparent = 2,

            // The names the installers of the windows give the design they match: the docking
            // windows' fixed popup, the frontend's scaled one, the player's transparent one.
            DorriZa = Fixed,
            Frontend = Scaled,
            NeoPlayer = Transparent,
        }

        #endregion

        /// <summary>
        /// Filled with the argument given when this installer is installed.
        /// </summary>
        [Inject]
        private BasePopupDesign _popupDesign;

		/// <summary>
		/// Only the value assigned inside the switch is ever bound; the initial false is
		/// overwritten first.
		/// </summary>
		bool	_closeButtonExists	= false;

		public override void InstallBindings()
		{
			Container.Bind<PopupColorPickerHandler>().AsSingle();

			Container.BindFactory<PopupColorPicker, PopupColorPicker.Factory>();
			Container.BindFactory<PopupColorPickerNoField, PopupColorPickerNoField.Factory>();
			Container.BindFactory<PopupColorPickerNoAlpha, PopupColorPickerNoAlpha.Factory>();
			Container.BindFactory<PopupColorPickerNoFieldNoAlpha, PopupColorPickerNoFieldNoAlpha.Factory>();

			// All variants share the "ColorPicker" id, and the condition picks each one's layout:
			// a PopupColorPickerNoAlpha gets "ColorPicker@ColorPickerNoAlpha".
			Container.BindUiFactory("ColorPicker", "ColorPicker@ColorPicker").WhenInjectedInto<PopupColorPicker>();
			Container.BindUiFactory("ColorPicker", "ColorPicker@ColorPickerNoAlpha").WhenInjectedInto<PopupColorPickerNoAlpha>();
			Container.BindUiFactory("ColorPicker", "ColorPicker@ColorPickerNoField").WhenInjectedInto<PopupColorPickerNoField>();
			Container.BindUiFactory("ColorPicker", "ColorPicker@ColorPickerNoFieldNoAlpha").WhenInjectedInto<PopupColorPickerNoFieldNoAlpha>();

			// There is no default branch, so a value outside the three designs binds no window,
			// dialog, close button or flag.
			switch (_popupDesign)
			{
				case BasePopupDesign.Fixed:
						{
							_closeButtonExists = false;

							// Fixed takes its own window and dialog sources, and its flag is
							// false.
							Container.BindUiFactory("PopupWindow", "PopupBase@PopupWindow").WhenInjectedInto<PopupColorPickerBase>();
							Container.BindUiFactory("PopupDialog", "ColorPicker@ColorPickerDialog").WhenInjectedInto<PopupColorPickerBase>();
							Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton").WhenInjectedInto<PopupColorPickerBase>();

							// WhenInjectedInto also matches derived types, so PopupColorPicker
							// receives this flag.
							Container.BindInstance(_closeButtonExists).WhenInjectedInto<PopupColorPickerBase>();

							break;
						}

				case BasePopupDesign.Scaled:
						{
							_closeButtonExists = true;

							Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton").WhenInjectedInto<PopupColorPickerBase>();
							Container.BindUiFactory("PopupDialog", "EntryPointPopups@ColorPickerDialog").WhenInjectedInto<PopupColorPickerBase>();
							Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton").WhenInjectedInto<PopupColorPickerBase>();

							Container.BindInstance(_closeButtonExists).WhenInjectedInto<PopupColorPickerBase>();

							break;
						}

				// Transparent binds the same sources and flag as Scaled.
				case BasePopupDesign.Transparent:
						{
							_closeButtonExists = true;

							Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindowCloseButton").WhenInjectedInto<PopupColorPickerBase>();
							Container.BindUiFactory("PopupDialog", "EntryPointPopups@ColorPickerDialog").WhenInjectedInto<PopupColorPickerBase>();
							Container.BindUiFactory("PopupCloseButton", "EntryPointPopups@CloseWindowButton").WhenInjectedInto<PopupColorPickerBase>();

							Container.BindInstance(_closeButtonExists).WhenInjectedInto<PopupColorPickerBase>();

							break;
						}
			}
		}
	}
}
