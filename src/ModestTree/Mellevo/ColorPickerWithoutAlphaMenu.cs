/*
 * Concrete picker without alpha. An injected factory creates the tagged view, and the base
 * InitializeAppearance then calls InitializeColorPicker, which attaches the picker and wires
 * saturation/value, hue, RGB and an RGB-only hex field.
 */
using ModestTree.Util;
using UnityEngine;
using UnityEngine.Events;
using ModestTree.Dalrelor;
using Zenject;
using ModestTree;
using ModestTree.DorriZa;
using UniRx;

namespace ModestTree.Mellevo
{
    public class ColorPickerWithoutAlphaMenu : ColorPickerMenuBase
    {
        public ColorPickerWithoutAlphaMenu(Color color) : base(color) { }

        [Inject]
        public void InitializeAppearance([Inject(Id = "Menu")] IUiFactory uiFactory)
        {
            // _view must be assigned before the base setup, because that setup reads its blocker,
            // body and root.
            _view = uiFactory.Create().CreateView<ColorPickerWithoutAlphaMenuView>();
            InitializeAppearance();
        }

        protected override void InitializeColorPicker(UiObjectRegistry ui)
        {
            RectTransform rect = ui.Root.GetComponent<RectTransform>();
            _colorPicker = rect.gameObject.AddComponent<AdvancedColorPicker.ColorPicker>();
            // The body root is stretched to fill its parent before the controls are bound.
            rect.FillToParent();

            InitializeGradientBox(ui);
            InitializeHue(ui);
            InitializeR(ui);
            InitializeG(ui);
            InitializeB(ui);
            // Passing false limits the hex field to RGB, to match the absence of an alpha slider.
            InitializeHex(ui, false);
        }

        protected class ColorPickerWithoutAlphaMenuView : View
        {
            [UiTag("Window")]
            public override MgMonoControl Window { get; protected set; }

            [UiTag("Clickblocker")]
            public override MgMonoControl ClickBlocker { get; protected set; }

            [UiTag("ColorPickerWithoutAlpha", "Body")]
            public override UiObjectRegistry Body { get; protected set; }
        }

        /// <summary>
        /// Zenject factory that takes the starting color as its argument.
        /// </summary>
        public class Factory : PlaceholderFactory<Color, ColorPickerWithoutAlphaMenu> {}
    }
}
