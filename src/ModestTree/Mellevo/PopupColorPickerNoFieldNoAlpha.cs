/*
 * The smallest variant: only the preview, the saturation/value box and the hue slider, bound to a
 * picker created on the root of the picker UI.
 */
using AdvancedColorPicker;
using UnityEngine;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class PopupColorPickerNoFieldNoAlpha : PopupColorPickerBase
    {
        public class Factory : PlaceholderFactory<PopupColorPickerNoFieldNoAlpha>
        { }

        protected override void InitializeColorPicker(IUiRegistry ui)
        {
            var canvas = ui.Root.GetComponent<RectTransform>();
            _colorPicker = canvas.gameObject.AddComponent<ColorPicker>();
            canvas.FillToParent();

            InitializeColorPreview(ui);
            InitializeGradientBox(ui);
            InitializeHue(ui);
        }
    }
}
