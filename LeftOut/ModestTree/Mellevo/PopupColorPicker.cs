/*
 * Full color picker popup: it adds a ColorPicker to the picker UI root and stretches it over its
 * parent. It then wires the gradient box, the hue slider, the red, green, blue and alpha rows, and
 * an alpha-enabled hex field to that picker.
 */
using AdvancedColorPicker;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using UniRx;

using UiObjectRegistry = ModestTree.Util.UiObjectRegistry;

namespace ModestTree.Mellevo
{
    public class PopupColorPicker : PopupColorPickerBase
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
            InitializeA(ui);
            InitializeHex(ui);
        }

        public class Factory : PlaceholderFactory<PopupColorPicker>
        {
        }
    }
}
