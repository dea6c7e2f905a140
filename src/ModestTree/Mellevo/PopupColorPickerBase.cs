/*
 * A popup dialog that hosts a color picker and reports the user's decision as a Result holding a
 * choice and the picker's color at that moment. InitializeApearance runs on injection. It builds
 * the dialog, then lets the subclass build its picker inside "ColorPickerPanel" through
 * InitializeColorPicker, and then wires the buttons. The Okay button and the submit key raise
 * OkayClicked and record Ok. The close button, the Cancel button and the cancel key go through
 * ClosePopup, which raises CancelClicked and records Cancel. Each recorded Result is stored in
 * PopupResult and pushed to ResultStream, and closing without any choice records Cancel.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.DorriZa;
using System.Threading.Tasks;
using UniRx;
using UnityEngine;
using Zenject;
using System.Collections.Generic;
using ColorPicker = AdvancedColorPicker.ColorPicker;

namespace ModestTree.Mellevo
{
    public abstract class PopupColorPickerBase : PopupBase
    {
        /// <summary>
        /// Invoked before the Ok result is recorded, so these handlers run before ResultStream
        /// subscribers receive it.
        /// </summary>
        public event Action<PopupColorPickerBase> OkayClicked = delegate{};
        public event Action<PopupColorPickerBase> CancelClicked = delegate{};

        /// <summary>
        /// When true, the top-right close button is shown and the dialog's CancelButton is never
        /// looked up or wired. When false, the close button is hidden and CancelButton cancels
        /// instead.
        /// </summary>
        [Inject]
        bool _closeButtonExists;

        string _title;

        /// <summary>
        /// Emits once per SetResult call, so pressing Okay twice emits two Ok results.
        /// </summary>
        readonly Subject<Result> _resultStream = new Subject<Result>();

        ContextMenuHandler _contextMenu;
        AsyncProcessor _asyncProcessor;

        IUiRegistry _ui;
        IUiRegistry _closeButtonUiRegistry;

        IMgImage _previewColor;
        IMgButton _okayButton;
        IMgButton _cancelButton;

        IMgControl _popupPanel;

        /// <summary>
        /// Reads and writes straight through _colorPicker, so it works only after the subclass's
        /// InitializeColorPicker has assigned the picker.
        /// </summary>
        public Color Color
        {
            get => _colorPicker.CurrentColor;
            set => _colorPicker.CurrentColor = value;
        }

        /// <summary>
        /// Assigned by each subclass in InitializeColorPicker. Every Initialize* helper binds its
        /// widgets to this instance, so it must be set before they are called.
        /// </summary>
        protected ColorPicker _colorPicker;

        /// <summary>
        /// Stays null until a choice is made; OnPopupClosed uses the null to detect a close with no
        /// choice.
        /// </summary>
        Result _result;

        public Result PopupResult => _result;

        public IObservableRx<Result> ResultStream => _resultStream;

        public override IMgControl PopupBody => _popupPanel;

        /// <summary>
        /// Captures the color when the result is created, so later picker changes do not alter
        /// SelectedColor.
        /// </summary>
        public class Result
        {
            public Result(Choices choice, Color selectedColor)
            {
                Choice = choice;
                SelectedColor = selectedColor;
            }

            public Color SelectedColor
            { get; private set; }

            public Choices Choice
            { get; private set; }
        }

        public enum Choices
        {
            /// <summary>
            /// Accept shares Ok's value, so a Choice of Ok compares equal to Accept.
            /// </summary>
            Ok, Cancel, Accept = Ok
        }

        protected abstract void InitializeColorPicker(IUiRegistry ui);

        /// <summary>
        /// The order matters. _ui must exist before the panel lookups, and InitializeColorPicker
        /// must assign _colorPicker before Color is read for the preview.
        /// </summary>
        [Inject]
        public virtual void InitializeApearance(
            AsyncProcessor asyncProcessor, [InjectOptional]ContextMenuHandler contextMenu,
            [Inject(Id = "PopupDialog")] IUiFactory popupDialog,
            [Inject(Id = "ColorPicker")] IUiFactory colorPicker,
            [Inject(Id = "PopupCloseButton")] IUiFactory closeButtonUiFactory)
        {
                _asyncProcessor = asyncProcessor;
                _contextMenu = contextMenu;
                _ui = popupDialog.Create();
                _closeButtonUiRegistry = closeButtonUiFactory.Create(WindowTransform);

                _popupPanel = _ui.GetRoot<IMgControl>();

                var ui = colorPicker.Create(_ui.Get<IMgControl>("ColorPickerPanel").RectTransform);
                InitializeColorPicker(ui);

                var closeButton = _closeButtonUiRegistry.GetRoot<IMgButton>();
                // The offset is the button's negative width minus 10; for example, a 30-wide
                // button passes -40.
                closeButton.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right, -closeButton.RectTransform.rect.width-10);
                closeButton.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0);

                _previewColor = ui.Get<IMgImage>("Preview");
                // Seeds the preview with the starting color. Later updates arrive through
                // ColorChanged, and only if the subclass called InitializeColorPreview.
                _previewColor.Color = Color;

                _okayButton = _ui.Get<IMgButton>("OkayButton");
                // Subscriptions are tied to this popup through AddTo. Okay reacts to ControlPress,
                // while CancelButton reacts to PointerClick.
                _okayButton.Events.ControlPress.Subscribe(_ => OkayButtonMouseClick()).AddTo(this);
                closeButton.Events.ControlPress.Subscribe(_ => ClosePopup()).AddTo(this);

                closeButton.gameObject.SetActive(_closeButtonExists);

                if (!_closeButtonExists)
                {
                    _cancelButton = _ui.Get<IMgButton>("CancelButton");
                    _cancelButton.Events.PointerClick.Subscribe(_ => CancelButtonMouseClick()).AddTo(this);
                }

                // Catches closes that never went through Okay or cancel, so subscribers always get
                // some result.
                ClosedStream.Subscribe(_ => OnPopupClosed()).AddTo(this);
        }

        /// <summary>
        /// Routes every picker color change to the preview image.
        /// </summary>
        protected void InitializeColorPreview(IUiRegistry ui)
        {
            _colorPicker.OnColorChanged.AddListener(ColorChanged);
        }

        private void OnPopupClosed()
        {
            if (_result == null)
            {
                SetResult(Choices.Cancel);
            }
        }

        private void ColorChanged(Color newColor)
        {
            // The listener is registered inside InitializeColorPicker, before _previewColor is
            // assigned, so any change made in between is skipped here.
            if (_previewColor!=null)
            {
                _previewColor.Color = newColor;
            }
        }

        /// <summary>
        /// Turns GradientBox into a 2D slider whose two axes drive saturation and value of the
        /// shared picker.
        /// </summary>
        protected void InitializeGradientBox(IUiRegistry ui)
        {
            //Gradient box
            var panel = ui.Get<IMgControl>("GradientBox");
            var slider = panel.gameObject.AddComponent<MgSlider2D>();

            var handle = ui.Get<IMgControl>("Slider2DHandle");
            // Resets the handle to its anchor before the slider takes control of it.
            handle.RectTransform.anchoredPosition = Vector2.zero;

            slider.transition = ModestTree.Dalrelor.Unity.Selectable.Transition.None;
            slider.handleRect = handle.RectTransform;

            var gradient = panel.gameObject.AddComponent<MgGradientBox>();
            gradient.ValueType1 = AdvancedColorPicker.ColorType.Saturation;
            gradient.ValueType2 = AdvancedColorPicker.ColorType.Value;
            gradient.Picker = _colorPicker;
        }

        /// <summary>
        /// Stretches the handle to the slider's height, binds the slider to hue, and paints a
        /// 7-part hue background.
        /// </summary>
        protected virtual void InitializeHue(IUiRegistry ui)
        {
            //Hue
            var slider = ui.Get<IMgSlider>("SliderHSV");
            
            var handle = ui.Get<IMgControl>("SliderHSVHandle");
            handle.RectTransform.anchoredPosition = Vector2.zero;
            handle.RectTransform.sizeDelta = new Vector2(
                handle.RectTransform.sizeDelta.x,
                slider.RectTransform.sizeDelta.y);

            slider.HandleRect = handle.RectTransform;

            var colorSlider = slider.gameObject.AddComponent<MgColorSlider>();
            colorSlider.Type = AdvancedColorPicker.ColorValueType.Hue;
            colorSlider.Picker = _colorPicker;

            var background = ui.Get<IMgControl>("colorBackground");
            var gradient = background.gameObject.AddComponent<MgGradientBackground>();
            gradient.Direction = MgSliderDirection.Left2Right;
            // The loop bound below must match this Count; changing one without the other leaves
            // segments unset or out of range.
            gradient.Count = 7;
            gradient.Picker = _colorPicker;

            for(var i = 0; i < 7; i++)
            {
                gradient[i].Type = MgGradientBackground.GradientPartType.Hue;
                gradient[i].Value2IsFixed = true;
                gradient[i].Value3IsFixed = true;
                gradient[i].AlphaIsFixed = true;

                // Saturation and value are fixed at 1 and alpha at 255, so the strip shows
                // full-strength hues whatever the current color is.
                gradient[i].FixedValue2 = 1.0f;
                gradient[i].FixedValue3 = 1.0f;
                gradient[i].FixedAlphaValue = 255;
            }
        }

        /// <summary>
        /// Binds the field to the red channel and opens the right-click context menu through
        /// OnInputFieldClicked. The G and B helpers below follow the same pattern.
        /// </summary>
        protected void InitializeRField(IUiRegistry ui)
        {
            var field = ui.Get<IMgInputField>("RInput");
            
            var content = field.gameObject.AddComponent<MgColorInput>();

            field.Events.PointerClick.Subscribe(OnInputFieldClicked).AddTo(this);

            content.Type = AdvancedColorPicker.ColorValueType.R;
            content.Picker = _colorPicker;
        }

        protected void InitializeGField(IUiRegistry ui)
        {
            var field = ui.Get<IMgInputField>("GInput");
            
            var content = field.gameObject.AddComponent<MgColorInput>();
            field.Events.PointerClick.Subscribe(OnInputFieldClicked).AddTo(this);

            content.Type = AdvancedColorPicker.ColorValueType.G;
            content.Picker = _colorPicker;
        }

        protected void InitializeBField(IUiRegistry ui)
        {
            var field = ui.Get<IMgInputField>("BInput");
            
            var content = field.gameObject.AddComponent<MgColorInput>();
            field.Events.PointerClick.Subscribe(OnInputFieldClicked).AddTo(this);

            content.Type = AdvancedColorPicker.ColorValueType.B;
            content.Picker = _colorPicker;
        }

        /// <summary>
        /// With alpha true, the field shows alpha and accepts RGBA input; with false, it accepts
        /// RGB only. No leading hash is shown in either case.
        /// </summary>
        protected void InitializeHexField(IUiRegistry ui, bool alpha = true)
        {
            var field = ui.Get<IMgInputField>("ColorInput");
            
            var content = field.gameObject.AddComponent<MgColorHexField>();
            field.Events.PointerClick.Subscribe(OnInputFieldClicked).AddTo(this);

            content.DisplayAlpha = alpha;
            content.DisplayHashtag = false;
            content.AcceptedInput = alpha ? MgColorHexField.HexfieldType.RGBA : MgColorHexField.HexfieldType.RGB;
            content.Picker = _colorPicker;
        }

        protected void InitializeAHorizontalSlider(IUiRegistry ui)
        {
            //Aplha
            var slider = ui.Get<IMgSlider>("SliderAlpha");
            var panel = ui.Get<IMgControl>("AlphaBackground");
            var handle = ui.Get<IMgControl>("SliderAlphaHandle");

            handle.RectTransform.anchoredPosition = Vector2.zero;
            // The handle keeps its own width and takes the slider's height to suit a horizontal
            // bar.
            handle.RectTransform.sizeDelta = new Vector2(
                handle.RectTransform.sizeDelta.x,
                slider.RectTransform.sizeDelta.y);
            slider.HandleRect = handle.RectTransform;

            var colorSlider = slider.gameObject.AddComponent<MgColorSlider>();
            colorSlider.Picker = _colorPicker;
            colorSlider.Type = AdvancedColorPicker.ColorValueType.Alpha;

            var gradient = panel.gameObject.AddComponent<MgGradientBackground>();
            gradient.Picker = _colorPicker;

            // The background fades from white on the left to black on the right.
            gradient.Direction = MgSliderDirection.Left2Right;
            gradient[0].Type = MgGradientBackground.GradientPartType.Color;
            gradient[0].Color = Color.white;
            gradient[1].Type = MgGradientBackground.GradientPartType.Color;            
            gradient[1].Color = Color.black;
        }

        protected void InitializeAVerticalSlider(IUiRegistry ui)
        {
            //Aplha
            var slider = ui.Get<IMgSlider>("SliderAlpha");
            var panel = ui.Get<IMgControl>("AlphaBackground");
            var handle = ui.Get<IMgControl>("SliderAlphaHandle");

            handle.RectTransform.anchoredPosition = Vector2.zero;
            // Unlike the horizontal version, the handle takes the slider's width and keeps its own
            // height.
            handle.RectTransform.sizeDelta = new Vector2(
                slider.RectTransform.sizeDelta.x,
                handle.RectTransform.sizeDelta.y);
            slider.HandleRect = handle.RectTransform;

            var colorSlider = slider.gameObject.AddComponent<MgColorSlider>();
            colorSlider.Picker = _colorPicker;
            colorSlider.Type = AdvancedColorPicker.ColorValueType.Alpha;

            var gradient = panel.gameObject.AddComponent<MgGradientBackground>();
            gradient.Picker = _colorPicker;
            
            // The background fades from white at the top to black at the bottom.
            gradient.Direction = MgSliderDirection.Top2Bottom;
            gradient[0].Type = MgGradientBackground.GradientPartType.Color;
            gradient[0].Color = Color.white;
            gradient[1].Type = MgGradientBackground.GradientPartType.Color;            
            gradient[1].Color = Color.black;
        }


        public override void Dispose()
        {
            // Detaches the listener before the panel is destroyed, so the picker no longer calls
            // into this popup.
            _colorPicker.OnColorChanged.RemoveListener(ColorChanged);
            GameObject.Destroy(_popupPanel.gameObject);
            base.Dispose();
        }

        protected override void OnKeyPress(IMgKeyPressArgs args)
        {                
            // Runs local handling first so that the base class sees IsUsed set for keys consumed
            // here.
            OnInputKeyPress(args);
            base.OnKeyPress(args);
        }

        void OnInputFieldClicked(IMgPointerClickArgs args)
        {
            // Only right-clicks open the menu, and only when a ContextMenuHandler was injected.
            if (args.Button != MouseButtons.Right || _contextMenu == null)
            {
                return;
            }

            var screenPos = args.TryGetCanvasPosition_TopRaycastHit();
            _asyncProcessor.ProcessAsync(DisplayRootMenu((Vector2)screenPos, args.TargetControl));
        }

        async Task DisplayRootMenu(Vector2 screenPos, IMgControlBase control)
        {
            var field = control as IMgInputField;
            var options = new List<string>
            {
                "Clear",
                "Copy",
                "Paste"
            };

            // The selection is saved before the menu opens and restored after the field is
            // reactivated, so Copy and Clear act on the text that was selected.
            var index = field.SelectionFocusPosition;
            var anchor = field.SelectionAnchorPosition;
            var optionIndex = await _contextMenu.Show(
                screenPos,
                options);
            field.ActivateInputField();
            field.SelectionFocusPosition = index; //To prevent anchor deselection on copy/clear
            field.SelectionAnchorPosition = anchor;

            // A null index means the menu closed without a pick. Otherwise the index follows the
            // order of the options list.
            if (optionIndex != null)
            {
                switch (optionIndex)
                {
                    //Clear
                    case 0:
                        field.Text = "";
                        break;
                    
                    //Copy
                    case 1:
                        Clipboard.Text = field.GetSelectedString();
                        break;

                    //Paste
                    case 2:
                        field.ReplaceSelectionWith(Clipboard.Text);
                        break;
                }
            }
            
        }

        /// <summary>
        /// Each call replaces the previous _result and emits the new one.
        /// </summary>
        void SetResult(Choices choice)
        {
            _result = new Result(choice, Color);
            _resultStream.OnNext(_result);
        }

        void OnInputKeyPress(IMgKeyPressArgs args)
        {
            // Skips keys already used, so the same key is not handled twice.
            if (args.IsUsed)
            {
                return;
            }

            if (args.IsCancelKey())
            {
                args.Use();
                ClosePopup();
            }

            // This check does not depend on the cancel check, so a key matching both would run
            // both branches.
            if (args.IsSubmitKey())
            {
                args.Use();
                OkayClicked(this);
                SetResult(Choices.Ok);
            }
        }

        void OkayButtonMouseClick()
        {
            OkayClicked(this);
            SetResult(Choices.Ok);
        }

        void CancelButtonMouseClick()
        {
            ClosePopup();
        }

        /// <summary>
        /// Raises CancelClicked and records Cancel; ClosePopup does not itself close the popup.
        /// </summary>
        void ClosePopup()
        {
            CancelClicked(this);
            SetResult(Choices.Cancel);
        }
    }
}
