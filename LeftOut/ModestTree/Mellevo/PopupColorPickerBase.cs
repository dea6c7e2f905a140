/*
 * Shared base for the color picker popups. Injection builds the dialog and picker UI, a subclass
 * hook creates the ColorPicker and wires its chosen controls to it, and the OK and Cancel paths
 * report the outcome. InitializeApearance must run first, because the Color property and every
 * Initialize helper use _colorPicker, and only InitializeColorPicker assigns it. Clicking OK or
 * Cancel, or pressing Return, keypad Enter or Escape, raises the matching event and then pushes a
 * Result with the current color onto ResultStream. Dispose detaches the button handlers and
 * destroys the dialog root.
 */
using System;
using AdvancedColorPicker;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using UnityEngine;
using Zenject;
using UniRx;
using ModestTree.Util;

using UiObjectRegistry = ModestTree.Util.UiObjectRegistry;

namespace ModestTree.Mellevo
{
    public abstract class PopupColorPickerBase : PopupBase
    {
        public enum Choices
        {
            Ok,
            Cancel
        }

        /// <summary>
        /// Both events start with an empty delegate, so they can be invoked without a null check
        /// even when nobody has subscribed.
        /// </summary>
        public event Action<PopupColorPickerBase> OkayClicked = delegate { };
        public event Action<PopupColorPickerBase> CancelClicked = delegate { };
        /// <summary>
        /// Backs ResultStream; each OK or Cancel action pushes one Result.
        /// </summary>
        readonly Subject<Result> _resultStream = new Subject<Result>();
        string _title;
        UiObjectRegistry _ui;
        MgButton _okayButton;
        MgButton _cancelButton;
        MgMonoControl _popupPanel;
        protected ColorPicker _colorPicker;

        /// <summary>
        /// Reads and writes go straight through to the ColorPicker, so this property is usable only
        /// after InitializeColorPicker has assigned _colorPicker.
        /// </summary>
        public Color Color
        {
            get { return _colorPicker.CurrentColor; }
            set { _colorPicker.CurrentColor = value; }
        }

        /// <summary>
        /// Snapshot of the choice and of the color at the moment the user confirmed or cancelled;
        /// both setters are private.
        /// </summary>
        public class Result
        {
            public Result(
                Choices choice,
                Color selectedColor)
            {
                Choice = choice;
                SelectedColor = selectedColor;
            }

            public Color SelectedColor
            {
                get;
                private set;
            }

            public Choices Choice
            {
                get;
                private set;
            }
        }

        public IObservableRx<Result> ResultStream
        {
            get
            {
                return _resultStream;
            }
        }

        /// <summary>
        /// Zenject calls this after construction. The dialog is created first because the picker UI
        /// is created against the dialog's ColorPickerPanel RectTransform, and
        /// InitializeColorPicker runs before the buttons are hooked up.
        /// </summary>
        [Inject]
        public virtual void InitializeApearance(
            [Inject(Id = "PopupDialog")] IUiFactory popupDialog,
            [Inject(Id = "ColorPicker")] IUiFactory colorPicker)
        {
            _ui = popupDialog.Create();
            _popupPanel = _ui.GetRoot<MgMonoControl>();
            var colorPickerUi = colorPicker.Create(_ui.Get<MgMonoControl>("ColorPickerPanel").RectTransform);
            InitializeColorPicker(colorPickerUi);
            _okayButton = _ui.Get<MgButton>("OkayButton");
            _cancelButton = _ui.Get<MgButton>("CancelButton");

            _okayButton.MouseClick += OkayButtonMouseClick;
            _cancelButton.MouseClick += CancelButtonMouseClick;
        }

        /// <summary>
        /// Each subclass must set _colorPicker here before calling any Initialize helper, because
        /// every helper hands _colorPicker to the controls it adds.
        /// </summary>
        protected abstract void InitializeColorPicker(UiObjectRegistry ui);

        /// <summary>
        /// Turns GradientBox into a two-axis slider whose handle, Slider2DHandle, is reset to the
        /// origin. It then adds a gradient box that maps the two axes to saturation and value.
        /// </summary>
        protected void InitializeGradientBox(UiObjectRegistry ui)
        {
            var gradient = ui.Get<MgMonoControl>("GradientBox");

            var mgContent = gradient.gameObject.AddComponent<MgSlider2D>();
            var contentDragger = ui.Get<MgMonoControl>("Slider2DHandle");
            contentDragger.RectTransform.anchoredPosition = Vector2.zero;

            mgContent.transition = MgSelectable.Transition.None;
            mgContent.handleRect = contentDragger.RectTransform;

            var mgGradient = gradient.gameObject.AddComponent<MgGradientBox>();
            mgGradient.ValueType1 = ColorType.Saturation;
            mgGradient.ValueType2 = ColorType.Value;
            mgGradient.Picker = _colorPicker;
        }

        protected void InitializeHue(UiObjectRegistry ui)
        {
            // background transparent slider

            var maskHSV = ui.Get<MgSlider>("SliderHSV");
            var MaskHSVHandle = ui.Get<MgMonoControl>("SliderHSVHandle");
            MaskHSVHandle.RectTransform.anchoredPosition = Vector2.zero;
            // The handle's width is zeroed and its height kept; the R, G, B and A handles do the
            // opposite and keep width with zero height.
            MaskHSVHandle.RectTransform.sizeDelta = new Vector2(0, MaskHSVHandle.RectTransform.sizeDelta.y);

            maskHSV.handleRect = MaskHSVHandle.RectTransform;
            // The slider's own graphic is made fully transparent; the hue colors come from the
            // gradient built on colorBackground below.
            maskHSV.gameObject.GetComponent<MgMaskableGraphic>().color = Color.clear;
            var colorSlider = maskHSV.gameObject.AddComponent<MgColorSlider>();
            colorSlider.Type = ColorValueType.Hue;
            colorSlider.Picker = _colorPicker;


            // hsv gradient background content

            var background = ui.Get<MgMonoControl>("colorBackground");
            var gradient = background.gameObject.AddComponent<MgGradientBackground>();
            gradient.Direction = MgSlider.Direction.BottomToTop;
            // There are seven gradient parts, laid out bottom to top. Each fixes its second and
            // third values at 1 and its alpha at 255, so only the Hue-typed value varies along the
            // strip.
            const int hueGradientCount = 7;
            gradient.Count = hueGradientCount;
            gradient.Picker = _colorPicker;

            for (int i = 0; i < hueGradientCount; i++)
            {
                gradient[i].Type = MgGradientBackground.GradientPartType.Hue;
                gradient[i].Value2IsFixed = true;
                gradient[i].Value3IsFixed = true;
                gradient[i].AlphaIsFixed = true;
                gradient[i].FixedValue2 = 1;
                gradient[i].FixedValue3 = 1;
                gradient[i].FixedAlphaValue = 255;
            }
        }

        /// <summary>
        /// Wires one color channel in three places: an MgColorInput on the numeric field, an
        /// MgColorSlider on RSlider, and a gradient on RHandleArea. The G, B and A rows below
        /// follow the same pattern with their own object names.
        /// </summary>
        protected void InitializeR(UiObjectRegistry ui)
        {
            var mgR = ui.Get<MgInputField>("RInput").gameObject.AddComponent<MgColorInput>();
            mgR.Type = ColorValueType.Red;
            mgR.Picker = _colorPicker;

            var sliderR = ui.Get<MgSlider>("RSlider");
            var colorControl = ui.Get<MgMonoControl>("RHandleArea");
            var RHandle = ui.Get<MgMonoControl>("RHandle");
            RHandle.RectTransform.anchoredPosition = Vector2.zero;
            RHandle.RectTransform.sizeDelta = new Vector2(RHandle.RectTransform.sizeDelta.x, 0);

            sliderR.handleRect = RHandle.RectTransform;
            // As with hue, the slider graphic is cleared, and the colors come from the
            // MgGradientBackground added to RHandleArea.
            sliderR.gameObject.GetComponent<MgMaskableGraphic>().color = Color.clear;
            var colorSlider = sliderR.gameObject.AddComponent<MgColorSlider>();
            colorSlider.Picker = _colorPicker;
            colorSlider.Type = ColorValueType.Red;

            var gradient = colorControl.gameObject.AddComponent<MgGradientBackground>();
            gradient.Picker = _colorPicker;
            // Only parts 0 and 1 are configured here; Count is never set, unlike the hue strip.
            gradient[0].Type = MgGradientBackground.GradientPartType.FixRed;
            gradient[1].Type = MgGradientBackground.GradientPartType.FixRed;
        }

        /// <summary>
        /// Same wiring as InitializeR, for the green channel and the G-prefixed objects.
        /// </summary>
        protected void InitializeG(UiObjectRegistry ui)
        {
            var mgG = ui.Get<MgInputField>("GInput").gameObject.AddComponent<MgColorInput>();
            mgG.Type = ColorValueType.Green;
            mgG.Picker = _colorPicker;

            var sliderG = ui.Get<MgSlider>("GSlider");
            var colorControlG = ui.Get<MgMonoControl>("GHandleArea");
            var GHandle = ui.Get<MgMonoControl>("GHandle");
            GHandle.RectTransform.anchoredPosition = Vector2.zero;
            GHandle.RectTransform.sizeDelta = new Vector2(GHandle.RectTransform.sizeDelta.x, 0);
            sliderG.handleRect = GHandle.RectTransform;
            sliderG.gameObject.GetComponent<MgMaskableGraphic>().color = Color.clear;
            var colorSliderG = sliderG.gameObject.AddComponent<MgColorSlider>();
            colorSliderG.Picker = _colorPicker;
            colorSliderG.Type = ColorValueType.Green;

            var gradientG = colorControlG.gameObject.AddComponent<MgGradientBackground>();
            gradientG.Picker = _colorPicker;
            gradientG[0].Type = MgGradientBackground.GradientPartType.FixGreen;
            gradientG[1].Type = MgGradientBackground.GradientPartType.FixGreen;
        }

        /// <summary>
        /// Same wiring as InitializeR, for the blue channel and the B-prefixed objects.
        /// </summary>
        protected void InitializeB(UiObjectRegistry ui)
        {
            var mgB = ui.Get<MgInputField>("BInput").gameObject.AddComponent<MgColorInput>();
            mgB.Type = ColorValueType.Blue;
            mgB.Picker = _colorPicker;

            var sliderB = ui.Get<MgSlider>("BSlider");
            var colorControlB = ui.Get<MgMonoControl>("BHandleArea");
            var BHandle = ui.Get<MgMonoControl>("BHandle");
            BHandle.RectTransform.anchoredPosition = Vector2.zero;
            BHandle.RectTransform.sizeDelta = new Vector2(BHandle.RectTransform.sizeDelta.x, 0);
            sliderB.handleRect = BHandle.RectTransform;
            sliderB.gameObject.GetComponent<MgMaskableGraphic>().color = Color.clear;
            var colorSliderB = sliderB.gameObject.AddComponent<MgColorSlider>();
            colorSliderB.Picker = _colorPicker;
            colorSliderB.Type = ColorValueType.Blue;

            var gradientB = colorControlB.gameObject.AddComponent<MgGradientBackground>();
            gradientB.Picker = _colorPicker;
            gradientB[0].Type = MgGradientBackground.GradientPartType.FixBlue;
            gradientB[1].Type = MgGradientBackground.GradientPartType.FixBlue;
        }

        /// <summary>
        /// Same input and slider wiring as the RGB rows, for alpha. Both gradient parts use
        /// FixedToColor with explicit colors instead of a channel type.
        /// </summary>
        protected void InitializeA(UiObjectRegistry ui)
        {
            var mga = ui.Get<MgInputField>("AInput").gameObject.AddComponent<MgColorInput>();
            mga.Type = ColorValueType.Alpha;
            mga.Picker = _colorPicker;

            var slider = ui.Get<MgSlider>("ASlider");
            var colorControl = ui.Get<MgMonoControl>("AHandleArea");
            var Handle = ui.Get<MgMonoControl>("AHandle");
            Handle.RectTransform.anchoredPosition = Vector2.zero;
            Handle.RectTransform.sizeDelta = new Vector2(Handle.RectTransform.sizeDelta.x, 0);
            slider.handleRect = Handle.RectTransform;
            slider.gameObject.GetComponent<MgMaskableGraphic>().color = Color.clear;
            var colorSlider = slider.gameObject.AddComponent<MgColorSlider>();
            colorSlider.Picker = _colorPicker;
            colorSlider.Type = ColorValueType.Alpha;

            var gradient = colorControl.gameObject.AddComponent<MgGradientBackground>();
            gradient.Picker = _colorPicker;
            gradient[0].Type = MgGradientBackground.GradientPartType.FixedToColor;
            gradient[0].Color = Color.white;
            gradient[1].Type = MgGradientBackground.GradientPartType.FixedToColor;
            gradient[1].Color = Color.black;
        }

        /// <summary>
        /// The alpha flag sets two things: whether the hex text shows an alpha component, and which
        /// input format is accepted. Hash sign display is turned off. Callers that omit the flag
        /// get the alpha-enabled field.
        /// </summary>
        protected void InitializeHex(UiObjectRegistry ui, bool alpha = true)
        {
            var hex = ui.Get<MgInputField>("ColorInput").gameObject.AddComponent<MgColorHexField>();
            hex.DisplayAlpha = alpha;
            hex.DisplayHashtag = false;
            hex.AcceptedInput = alpha ? MgColorHexField.HexfieldType.AplhaAllowed : MgColorHexField.HexfieldType.NoAlpha;
            hex.Picker = _colorPicker;
        }

        /// <summary>
        /// The handlers are removed from both buttons before the dialog root is destroyed, and the
        /// base class disposes last. The destroyed panel is the root taken from the popup dialog in
        /// InitializeApearance.
        /// </summary>
        public override void Dispose()
        {
            _okayButton.MouseClick -= OkayButtonMouseClick;
            _cancelButton.MouseClick -= CancelButtonMouseClick;

            UnityEngine.Object.Destroy(_popupPanel.gameObject);

            base.Dispose();
        }

        /// <summary>
        /// The popup's own Escape and Enter handling runs before the base class sees the key.
        /// </summary>
        protected override void OnKeyPress(MgKeyPressArgs args)
        {
            OnInputKeyPress(args);

            base.OnKeyPress(args);
        }

        /// <summary>
        /// Escape maps to Cancel, and Return or keypad Enter maps to OK; each raises the event
        /// before pushing the Result, in the same order as the buttons. Unlike the mouse handlers,
        /// this never calls Use on the event, and base.OnKeyPress then receives the same args.
        /// </summary>
        void OnInputKeyPress(MgKeyPressArgs args)
        {
            if (args.IsUsed)
            {
                // Ignore events that were already used by another object
                return;
            }

            if (args.KeyCode == KeyCode.Escape)
            {
                CancelClicked(this);
                _resultStream.OnNext(new Result(Choices.Cancel, Color));
            }

            if (args.KeyCode == KeyCode.Return || args.KeyCode == KeyCode.KeypadEnter)
            {
                OkayClicked(this);
                _resultStream.OnNext(new Result(Choices.Ok, Color));
            }
        }

        /// <summary>
        /// Returns the dialog root captured in InitializeApearance.
        /// </summary>
        public override MgMonoControl PopupBody
        {
            get { return _popupPanel; }
        }

        /// <summary>
        /// Marks the click as used, raises OkayClicked, then pushes an Ok Result with the color
        /// current at click time; CancelButtonMouseClick mirrors this with Cancel.
        /// </summary>
        void OkayButtonMouseClick(MgMouseClickArgs args)
        {
            args.Use();
            OkayClicked(this);
            _resultStream.OnNext(new Result(Choices.Ok, Color));
        }

        void CancelButtonMouseClick(MgMouseClickArgs args)
        {
            args.Use();
            CancelClicked(this);
            _resultStream.OnNext(new Result(Choices.Cancel, Color));
        }
    }
}
