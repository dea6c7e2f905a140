/*
 * Creates and configures color picker popups on request. It holds one Zenject factory per variant:
 * full, condensed and no-alpha. Each Show method creates a fresh popup from its factory, titles it
 * "Select Color", and applies the initial color, window size and blocked-click setting. It returns
 * the popup as PopupColorPickerBase, so callers can listen on ResultStream or on the OK and Cancel
 * events.
 */
using AdvancedColorPicker;
using UnityEngine;
using Zenject;
using UniRx;

namespace ModestTree.Mellevo
{
    public class PopupColorPickerHandler
    {
        PopupColorPicker.Factory _popupColorPicker;
        PopupColorPickerCondensed.Factory _popupColorPickerCondensed;
        PopupColorPickerNoAlpha.Factory _popupColorPickerNoAlpha;

        public PopupColorPickerHandler(
            PopupColorPicker.Factory popupColorPicker,
            PopupColorPickerCondensed.Factory popupColorPickerCondensed,
            PopupColorPickerNoAlpha.Factory popupColorPickerNoAlpha)
        {
            _popupColorPicker = popupColorPicker;
            _popupColorPickerCondensed = popupColorPickerCondensed;
            _popupColorPickerNoAlpha = popupColorPickerNoAlpha;
        }

        public PopupColorPickerBase ShowPicker(Color color, float width, float height, bool closeOnBlockedClick)
        {
            // Create runs the popup's [Inject] initialization, so its ColorPicker exists before
            // Color is assigned.
            var pane = _popupColorPicker.Create();
            pane.SetTitle("Select Color");
            pane.Color = color;
            pane.WindowWidth = width;
            pane.WindowHeight = height;
            pane.CloseOnBlockedClick = closeOnBlockedClick;

            return pane;
        }

        /// <summary>
        /// Same configuration steps as ShowPicker; only the factory differs.
        /// </summary>
        public PopupColorPickerBase ShowPickerCondensed(Color color, float width, float height, bool closeOnBlockedClick)
        {
            var pane = _popupColorPickerCondensed.Create();
            pane.SetTitle("Select Color");
            pane.Color = color;
            pane.WindowWidth = width;
            pane.WindowHeight = height;
            pane.CloseOnBlockedClick = closeOnBlockedClick;

            return pane;
        }

        public PopupColorPickerBase ShowPickerNoAlpha(Color color, float width, float height, bool closeOnBlockedClick)
        {
            var pane = _popupColorPickerNoAlpha.Create();
            pane.SetTitle("Select Color");
            pane.Color = color;
            pane.WindowWidth = width;
            pane.WindowHeight = height;
            pane.CloseOnBlockedClick = closeOnBlockedClick;

            return pane;
        }
    }
}
