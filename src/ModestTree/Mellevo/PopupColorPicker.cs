/*
 * Builds the full picker inside a popup: it adds a ColorPicker to the injected UI root, stretches
 * that root over its parent, then sets up the preview, gradient, hue, RGB, hex and alpha controls.
 */
using Zenject;
using AdvancedColorPicker;
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Util;


namespace ModestTree.Mellevo
{
	public class PopupColorPicker : PopupColorPickerBase
	{
		protected override void InitializeColorPicker(IUiRegistry ui)
		{
			var box = ui.Root.GetComponent<RectTransform>();

			_colorPicker = box.gameObject.AddComponent<ColorPicker>();

			box.FillToParent();

			InitializeColorPreview(ui);
			InitializeGradientBox(ui);
			InitializeHue(ui);
			InitializeRField(ui);
			InitializeGField(ui);
			InitializeBField(ui);
			InitializeHexField(ui, true);

			InitializeAHorizontalSlider(ui);
		}

		/// <summary>
		/// The installer binds this factory and gives this type its own "ColorPicker" layout
		/// source.
		/// </summary>
		public class Factory : PlaceholderFactory<PopupColorPicker>
		{
		}
	}
}
