/*
 * Creates and sets up the four color picker popup variants through their injected factories. Each
 * Show* method creates a popup and titles it "Select Color". It then sets the color, window size
 * and CloseOnBlockedClick, shows the popup, and returns it so the caller can listen to
 * ResultStream or the click events. ShowColorPickerNoFieldPopup is the exception: it only creates
 * and titles a popup, and ShowPickerNoField builds on it.
 */
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class PopupColorPickerHandler
    {
        PopupColorPicker.Factory _popupColorPicker;
        PopupColorPickerNoField.Factory _popupColorPickerNoField;
        PopupColorPickerNoAlpha.Factory _popupColorPickerNoAlpha;
        PopupColorPickerNoFieldNoAlpha.Factory _popupColorPickerNoFieldNoAlpha;

        public PopupColorPickerHandler(
            PopupColorPicker.Factory popupColorPicker,
            PopupColorPickerNoField.Factory popupColorPickerNoField,
            PopupColorPickerNoAlpha.Factory popupColorPickerNoAlpha,
            PopupColorPickerNoFieldNoAlpha.Factory popupColorPickerNoFieldNoAlpha)
        {
            _popupColorPicker = popupColorPicker;
            _popupColorPickerNoField = popupColorPickerNoField;
            _popupColorPickerNoAlpha = popupColorPickerNoAlpha;
            _popupColorPickerNoFieldNoAlpha = popupColorPickerNoFieldNoAlpha;
        }

        /// <summary>
        /// Uses the full variant. The color is set after Create, once injection has run
        /// InitializeApearance and the picker exists.
        /// </summary>
        public PopupColorPickerBase ShowPicker(Color color, float width, float height, bool closeOnBlockedClick)
        {
            var popup = _popupColorPicker.Create();
            popup.SetTitle("Select Color");
            popup.Color = color;
            popup.WindowWidth = width;
            popup.WindowHeight = height;
            popup.CloseOnBlockedClick = closeOnBlockedClick;

            // Show is called last so the window opens with the settings already applied.
            popup.Show();
            return popup;
        }

        /// <summary>
        /// Returns the popup unshown, with its default color and size, so the caller must configure
        /// it and call Show.
        /// </summary>
        public PopupColorPickerBase ShowColorPickerNoFieldPopup()
        {
            var popup = _popupColorPickerNoField.Create();
            popup.SetTitle("Select Color");
            return popup;            
        }

        public PopupColorPickerBase ShowPickerNoField(Color color, float width, float height, bool closeOnBlockedClick)
        {
            var popup = ShowColorPickerNoFieldPopup();
            popup.Color = color;
            popup.WindowWidth = width;
            popup.WindowHeight = height;
            popup.CloseOnBlockedClick = closeOnBlockedClick;

            popup.Show();
            return popup;
        }

        public PopupColorPickerBase ShowPickerNoAlpha(Color color, float width, float height, bool closeOnBlockedClick)
        {
            var popup = _popupColorPickerNoAlpha.Create();
            popup.SetTitle("Select Color");
            popup.Color = color;
            popup.WindowWidth = width;
            popup.WindowHeight = height;
            popup.CloseOnBlockedClick = closeOnBlockedClick;

            popup.Show();
            return popup;
        }

        public PopupColorPickerBase ShowPickerNoFieldNoAlpha(Color color, float width, float height, bool closeOnBlockedClick)
        {
            var popup = _popupColorPickerNoFieldNoAlpha.Create();
            popup.SetTitle("Select Color");
            popup.Color = color;
            popup.WindowWidth = width;
            popup.WindowHeight = height;
            popup.CloseOnBlockedClick = closeOnBlockedClick;

            popup.Show();
            return popup;
        }
    }
}
