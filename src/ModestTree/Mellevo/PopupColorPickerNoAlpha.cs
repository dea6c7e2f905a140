/*
 * The RGB-only variant: a saturation/value box, a hue slider, R, G and B fields, and a hex field
 * limited to RGB, with no alpha slider. The picker is created on the root of the picker UI before
 * the helpers run, because each helper binds to it.
 */
using AdvancedColorPicker;
using UnityEngine;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class PopupColorPickerNoAlpha : PopupColorPickerBase
    {
        public class Factory : PlaceholderFactory<PopupColorPickerNoAlpha>
        { }

        protected override void InitializeColorPicker(IUiRegistry ui)
        {
            var canvas = ui.Root.GetComponent<RectTransform>();
            _colorPicker = canvas.gameObject.AddComponent<ColorPicker>();
            canvas.FillToParent();

            InitializeColorPreview(ui);
            InitializeGradientBox(ui);
            InitializeHue(ui);
            InitializeRField(ui);
            InitializeGField(ui);
            InitializeBField(ui);
            InitializeHexField(ui, false);
        }
    }
}
