/*
 * Condensed color picker popup: it adds a ColorPicker to the picker UI root, stretches it over its
 * parent, and wires only the saturation/value gradient box and the hue slider, with no channel
 * rows or hex field.
 */
using AdvancedColorPicker;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using UniRx;

using UiObjectRegistry = ModestTree.Util.UiObjectRegistry;

namespace ModestTree.Mellevo
{
    public class PopupColorPickerCondensed : PopupColorPickerBase
    {
        protected override void InitializeColorPicker(UiObjectRegistry ui)
        {
            var mgMask = ui.Root.GetComponent<RectTransform>();
            _colorPicker = mgMask.gameObject.AddComponent<ColorPicker>();
            mgMask.FillToParent();
            InitializeGradientBox(ui);
            InitializeHue(ui);
        }

        public class Factory : PlaceholderFactory<PopupColorPickerCondensed>
        {
        }
    }
}
