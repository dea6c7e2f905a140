/*
 * A color picker menu that starts from a given color. The Factory passes that color to the base
 * constructor. The injection method then builds the menu view from the "Menu" UI factory and calls
 * the base class's parameterless InitializeAppearance. InitializeColorPicker adds an
 * AdvancedColorPicker component on the registry's root, stretches it to fill its parent, and sets
 * up the gradient box, hue, R, G, B, A and hex entry.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using AdvancedColorPicker;

namespace ModestTree.Mellevo
{
    public class ColorPickerMenu : ColorPickerMenuBase
    {
        public ColorPickerMenu(Color color) : base(color)
        {
        }

        [Inject]
        public void InitializeAppearance(
            [Inject(Id = "Menu")]IUiFactory uiFactory)
        {
            // _view is assigned before the parameterless InitializeAppearance call below.
            _view = uiFactory.Create().CreateView<ColorPickerMenuView>();
            InitializeAppearance();
        }

        protected override void InitializeColorPicker(UiObjectRegistry ui)
        {
            var rect = ui.Root.GetComponent<RectTransform>();

            // _colorPicker is set before the Initialize calls that follow.
            _colorPicker = rect.gameObject.AddComponent<AdvancedColorPicker.ColorPicker>();

            rect.FillToParent();

            InitializeGradientBox(ui);
            InitializeHue(ui);
            InitializeR(ui);
            InitializeG(ui);
            InitializeB(ui);
            InitializeA(ui);
            InitializeHex(ui, true);
        }

        /// <summary>
        /// Supplies the tag names for the Window, ClickBlocker and Body members that the base view
        /// declares.
        /// </summary>
        protected class ColorPickerMenuView : ColorPickerMenuBase.View
        {
            [UiTag("Window")]
            public override MgMonoControl Window { get; protected set; }
            [UiTag("Clickblocker")]
            public override MgMonoControl ClickBlocker { get; protected set; }
            [UiTag("ColorPicker", "Body")]
            public override UiObjectRegistry Body { get; protected set; }


        }

        public class Factory : PlaceholderFactory<Color, ColorPickerMenu>
        {
        }
    }
}
