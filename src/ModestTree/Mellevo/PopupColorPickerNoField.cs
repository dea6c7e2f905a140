/*
 * A variant without numeric or hex fields. It offers the saturation/value box, the hue slider and
 * a vertical alpha slider, and exposes the alpha label and optional min/max labels.
 */
using AdvancedColorPicker;
using UnityEngine;
using Zenject;
using ModestTree.Util;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo
{
    public class PopupColorPickerNoField : PopupColorPickerBase
    {
        public class Factory : PlaceholderFactory<PopupColorPickerNoField>
        { }

        /// <summary>
        /// These labels are looked up in InitializeColorPicker, so AlphaText, SetAlphaMinMax and
        /// HideAlphaMinMax work only after injection has run.
        /// </summary>
        private IMgText _alphaText;
        private IMgText _minAlphaText;
        private IMgText _maxAlphaText;

        public string AlphaText
        {
            get { return _alphaText.Text; }
            set { _alphaText.Text = value; }
        }

        public void SetAlphaMinMax(float min, float max)
        {
            _minAlphaText.gameObject.SetActive(true);
            _maxAlphaText.gameObject.SetActive(true);

            // Formats with up to two decimals and no trailing zeros; for example, 0.333 gives
            // "0.33" and 1 gives "1".
            _minAlphaText.Text = min.ToString("0.##");
            _maxAlphaText.Text = max.ToString("0.##");
        }

        public void HideAlphaMinMax()
        {
            _minAlphaText.gameObject.SetActive(false);
            _maxAlphaText.gameObject.SetActive(false);
        }

        protected override void InitializeColorPicker(IUiRegistry ui)
        {
            //Get the root canvas and create the color picker
            var canvas = ui.Root.GetComponent<RectTransform>();
            _colorPicker = canvas.gameObject.AddComponent<ColorPicker>();

            _alphaText = ui.Get<IMgText>("AlphaText");
            _minAlphaText = ui.Get<IMgText>("MinAlphaText");
            _maxAlphaText = ui.Get<IMgText>("MaxAlphaText");

            canvas.FillToParent();

            InitializeColorPreview(ui);
            InitializeGradientBox(ui);
            InitializeHue(ui);
            InitializeAVerticalSlider(ui);
        }
    }
}
