/*
 * Color picker popup without alpha: it adds a ColorPicker to the picker UI root and stretches it
 * over its parent. It then wires the gradient box, the hue slider, the red, green and blue rows,
 * and a hex field built with alpha turned off.
 */
using AdvancedColorPicker;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using UniRx;

using UiObjectRegistry = ModestTree.Util.UiObjectRegistry;

namespace ModestTree.Mellevo
{
    public class PopupColorPickerNoAlpha : PopupColorPickerBase
    {
        protected override void InitializeColorPicker(UiObjectRegistry ui)
        {
            var mgMask = ui.Root.GetComponent<RectTransform>();
            _colorPicker = mgMask.gameObject.AddComponent<ColorPicker>();
            mgMask.FillToParent();
            InitializeGradientBox(ui);
            InitializeHue(ui);
            InitializeR(ui);
            InitializeG(ui);
            InitializeB(ui);
            InitializeHex(ui, false);
        }

        public class Factory : PlaceholderFactory<PopupColorPickerNoAlpha>
        {
        }
    }
}
