/*
 * Implements a pop-up color picker window. A subclass builds the view and attaches an
 * AdvancedColorPicker.ColorPicker, and the base wires sliders, input fields and gradient
 * backgrounds to that one picker, so every control edits the same color. Picker edits arrive in
 * OnColorChanged, which stores the color and pushes it on ColorStream; Tick also republishes
 * whenever the stored color differs from the last one it sent. Show pushes the window onto the
 * stack and places it beside a given rectangle, and Hide removes it. Escape, Enter or a click on
 * the blocker closes and disposes the window, which signals DisposedStream and destroys the view.
 */
using System;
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
    /// <summary>
    /// Subclasses must assign _view, and must assign _colorPicker inside InitializeColorPicker,
    /// before InitializeAppearance runs, because Show, Dispose and MainPanel all read _view.
    /// </summary>
    public abstract class ColorPickerMenuBase : WindowBase, ITickable
    {
        /// <summary>
        /// Fed both by picker edits and by Tick, and exposed only as an observable through
        /// ColorStream.
        /// </summary>
        readonly Subject<Color> _colorChangedSubject = new Subject<Color>();
        /// <summary>
        /// Emits once at the start of Dispose, while the view and picker still exist.
        /// </summary>
        readonly Subject<Unit> _disposedStream = new Subject<Unit>();

        protected AdvancedColorPicker.ColorPicker _colorPicker;

        protected View _view;

        WindowManager _windowManager;
        WindowStack _windowStack;
        MgInputManager _inputManager;

        /// <summary>
        /// _currColor is the latest color and _lastColor is the one Tick last published. Both start
        /// white, so a non-white constructor color is published on the first Tick: red differs from
        /// white, giving one emission.
        /// </summary>
        Color _currColor = Color.white;
        Color _lastColor = Color.white;

        bool _isVisible;
        bool _isClosed;

        /// <summary>
        /// Only the color is stored here, because the picker does not exist yet;
        /// InitializeAppearance copies it into the picker.
        /// </summary>
        public ColorPickerMenuBase(Color color)
        {
            _currColor = color;
        }

        public IObservableRx<Color> ColorStream
        {
            get { return _colorChangedSubject; }
        }

        public IObservableRx<Unit> DisposedStream
        {
            get { return _disposedStream; }
        }

        /// <summary>
        /// InitializeAppearance calls _inputManager.SetFocus, and Show and Hide use the window
        /// manager and stack, so these must be set before any of them.
        /// </summary>
        [Inject]
        public virtual void InitializeBase(
            WindowManager windowManager,
            WindowStack windowStack,
            MgInputManager inputManager)
        {
            _windowManager = windowManager;
            _windowStack = windowStack;
            _inputManager = inputManager;
        }

        public override RectTransform MainPanel
        {
            get { return _view.Root.RectTransform; }
        }

        /// <summary>
        /// Positions the window only on the first call while it is hidden. It relies on the 250x250
        /// size set in InitializeAppearance, so that method must have run first.
        /// </summary>
        public void Show(FlatRectTransform flatRect)
        {
            if (!_isVisible)
            {
                _isVisible = true;

                _windowStack.PushWindow(this);
                _windowManager.InvalidateLayout();

                // If the window would overflow the container on the right, it is aligned to the
                // rectangle's right edge instead. Example: container width 800, rectangle from x
                // 700 to 720, window width 250: 700 + 250 = 950 > 800, so the left value passed is
                // 720 - 250 = 470.
                if (flatRect.TopLeft.x + _view.Window.RectTransform.sizeDelta.x > _windowManager.Container.rect.width)
                {
                    _view.Window.RectTransform.pivot = new Vector2(1, _view.Window.RectTransform.pivot.y);

                    _view.Window.RectTransform.SetRect(HorzAnchor.Left, HorzEdge.Left,
                        flatRect.BottomRight.x - _view.Window.RectTransform.sizeDelta.x);
                }
                else
                {
                    _view.Window.RectTransform.pivot = new Vector2(0, _view.Window.RectTransform.pivot.y);

                    _view.Window.RectTransform.SetRect(HorzAnchor.Left, HorzEdge.Left, flatRect.BottomLeft.x);
                }

                // Without room below the rectangle, the top is set to the rectangle's top.
                // Example: BottomLeft.y 100 with height 250 gives 100 - 250 = -150 < 0, so
                // TopLeft.y is used. Otherwise the value is BottomLeft.y minus the height.
                if (flatRect.BottomLeft.y - _view.Window.RectTransform.sizeDelta.y < 0)
                {
                    _view.Window.RectTransform.pivot = new Vector2(_view.Window.RectTransform.pivot.x, 1);

                    _view.Window.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, flatRect.TopLeft.y);
                }
                else
                {
                    _view.Window.RectTransform.pivot = new Vector2(_view.Window.RectTransform.pivot.x, 0);

                    _view.Window.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top,
                        flatRect.BottomLeft.y - _view.Window.RectTransform.sizeDelta.y);
                }
            }
        }

        /// <summary>
        /// Safe to call repeatedly, because the stack is touched only when the window is visible.
        /// </summary>
        public void Hide()
        {
            if (_isVisible)
            {
                _isVisible = false;
                _windowStack.RemoveWindow(this);
                _windowManager.InvalidateLayout();
            }
        }

        /// <summary>
        /// Always hides; the view is destroyed only when dispose is true. Key and blocker handlers
        /// pass true.
        /// </summary>
        public void Close(bool dispose = false)
        {
            Hide();

            if (!_isClosed)
            {
                _isClosed = true;
            }

            if (dispose)
            {
                Dispose();
            }
        }

        /// <summary>
        /// The disposed signal is sent first, so subscribers see it before the listener is removed
        /// and the view object is destroyed.
        /// </summary>
        public override void Dispose()
        {
            _disposedStream.OnNext(Unit.Default);

            _colorPicker.OnColorChanged.RemoveListener(OnColorChanged);

            UnityEngine.Object.Destroy(_view.Root.gameObject);

            base.Dispose();
        }

        /// <summary>
        /// Runs every frame as an ITickable. OnColorChanged publishes without updating _lastColor,
        /// so after a picker edit the next Tick sends the same color again and then records it.
        /// </summary>
        public void Tick()
        {
            if (_lastColor != _currColor)
            {
                _colorChangedSubject.OnNext(_currColor);
                _lastColor = _currColor;
            }
        }

        protected abstract void InitializeColorPicker(UiObjectRegistry ui);

        /// <summary>
        /// Order matters: the subclass must create _colorPicker inside InitializeColorPicker before
        /// it is used below. Subscriptions are added with AddTo(this) so they end with this window.
        /// </summary>
        protected void InitializeAppearance()
        {
            _view.ClickBlocker.MouseClickStream
                .Subscribe(args => BlockerClicked(args)).AddTo(this);

            InitializeColorPicker(_view.Body);
            // The starting color is set before the listener is added, so OnColorChanged does not
            // receive this assignment.
            _colorPicker.CurrentColor = _currColor;

            _colorPicker.OnColorChanged.AddListener(OnColorChanged);
            _view.Window.RectTransform.sizeDelta = new Vector2(250, 250);
            // The root must be focusable before SetFocus, or KeyPressStream would not receive key
            // presses.
            _view.Root.IsFocusable = true;
            _view.Root.KeyPressStream.Subscribe(OnKeyPress).AddTo(this);

            _inputManager.SetFocus(_view.Root);
        }

        /// <summary>
        /// Turns the GradientBox control into a 2D slider whose horizontal axis is saturation and
        /// whose vertical axis is value, both bound to the picker.
        /// </summary>
        protected void InitializeGradientBox(UiObjectRegistry ui)
        {
            MgMonoControl gradienBox = ui.Get<MgMonoControl>("GradientBox");
            MgSlider2D slider = gradienBox.gameObject.AddComponent<MgSlider2D>();

            MgMonoControl sliderHandle = ui.Get<MgMonoControl>("Slider2DHandle");
            sliderHandle.RectTransform.anchoredPosition = Vector2.zero;
            slider.transition = MgSelectable.Transition.None;
            slider.handleRect = sliderHandle.RectTransform;
            
            MgGradientBox gradient = gradienBox.gameObject.AddComponent<MgGradientBox>();
            gradient.ValueType1 = AdvancedColorPicker.ColorType.S;
            gradient.ValueType2 = AdvancedColorPicker.ColorType.V;
            gradient.Picker = _colorPicker;
        }

        /// <summary>
        /// Builds the hue slider. Its own graphic is made transparent so that the gradient
        /// background behind it stays visible.
        /// </summary>
        protected void InitializeHue(UiObjectRegistry ui)
        {
            MgSlider slider = ui.Get<MgSlider>("SliderHSV");
            MgMonoControl handle = ui.Get<MgMonoControl>("SliderHSVHandle");
            handle.RectTransform.anchoredPosition = Vector2.zero;
            // The handle's width is set to zero, leaving only its height from the prefab.
            handle.RectTransform.sizeDelta = new Vector2(0, handle.RectTransform.sizeDelta.y);
            slider.handleRect = handle.RectTransform;
            slider.gameObject.GetComponent<MgMaskableGraphic>().color = Color.clear;

            MgColorSlider colorSlider;
            colorSlider = slider.gameObject.AddComponent<MgColorSlider>();
            colorSlider.Type = AdvancedColorPicker.ColorValueType.H;
            colorSlider.Picker = _colorPicker;

            MgMonoControl gradientRange = ui.Get<MgMonoControl>("colorBackground");
            MgGradientBackground gradientBackground = gradientRange.gameObject.AddComponent<MgGradientBackground>();
            gradientBackground.Direction = MgSliderDirection.BottomToTop;
            // Count and the loop bound must match, because the loop indexes parts 0 to 6 after
            // Count is set.
            gradientBackground.Count = 7;
            gradientBackground.Picker = _colorPicker;
            for (int i = 0; i < 7; ++i)
            {
                gradientBackground[i].Type = MgGradientBackground.GradientPartType.H;
                gradientBackground[i].Value2IsFixed = true;
                gradientBackground[i].Value3IsFixed = true;
                gradientBackground[i].AlphaIsFixed = true;
                // Fixing both other channels at 1 and alpha at 0xff shows pure hues regardless of
                // the current color.
                gradientBackground[i].FixedValue2 = 1f;
                gradientBackground[i].FixedValue3 = 1f;
                gradientBackground[i].FixedAlphaValue = 0xff;
            }
        }

        /// <summary>
        /// Binds the R text field, slider and range background to the picker. InitializeG and
        /// InitializeB repeat this pattern for their own tagged controls and channel.
        /// </summary>
        protected void InitializeR(UiObjectRegistry ui)
        {
            MgColorInput rField = ui.Get<MgInputField>("RInput").gameObject.AddComponent<MgColorInput>();
            rField.Type = AdvancedColorPicker.ColorValueType.R;
            rField.Picker = _colorPicker;

            MgSlider slider = ui.Get<MgSlider>("RSlider");

            MgMonoControl handleRange = ui.Get<MgMonoControl>("RHandleArea");
            MgMonoControl handle = ui.Get<MgMonoControl>("RHandle");
            handle.RectTransform.anchoredPosition = Vector2.zero;
            // The handle height is set to zero, which is the opposite axis from the hue handle's
            // width.
            handle.RectTransform.sizeDelta = new Vector2(handle.RectTransform.sizeDelta.x, 0);
            slider.handleRect = handle.RectTransform;
            slider.gameObject.GetComponent<MgMaskableGraphic>().color = Color.clear;

            MgColorSlider rSlider;
            rSlider = slider.gameObject.AddComponent<MgColorSlider>();
            rSlider.Picker = _colorPicker;
            rSlider.Type = AdvancedColorPicker.ColorValueType.R;

            // Both gradient parts show the red range of the current color, so the background
            // updates as the picker changes.
            MgGradientBackground background = handleRange.gameObject.AddComponent<MgGradientBackground>();
            background.Picker = _colorPicker;
            background[0].Type = MgGradientBackground.GradientPartType.Rrange;
            background[1].Type = MgGradientBackground.GradientPartType.Rrange;
        }

        protected void InitializeG(UiObjectRegistry ui)
        {
            MgColorInput field = ui.Get<MgInputField>("GInput").gameObject.AddComponent<MgColorInput>();
            field.Type = AdvancedColorPicker.ColorValueType.G;
            field.Picker = _colorPicker;

            MgSlider slider = ui.Get<MgSlider>("GSlider");

            MgMonoControl handleRange = ui.Get<MgMonoControl>("GHandleArea");
            MgMonoControl handle = ui.Get<MgMonoControl>("GHandle");
            handle.RectTransform.anchoredPosition = Vector2.zero;
            handle.RectTransform.sizeDelta = new Vector2(handle.RectTransform.sizeDelta.x, 0);
            slider.handleRect = handle.RectTransform;
            slider.gameObject.GetComponent<MgMaskableGraphic>().color = Color.clear;

            MgColorSlider colorSlider;
            colorSlider = slider.gameObject.AddComponent<MgColorSlider>();
            colorSlider.Picker = _colorPicker;
            colorSlider.Type = AdvancedColorPicker.ColorValueType.G;

            MgGradientBackground gradBg = handleRange.gameObject.AddComponent<MgGradientBackground>();
            gradBg.Picker = _colorPicker;
            gradBg[0].Type = MgGradientBackground.GradientPartType.Grange;
            gradBg[1].Type = MgGradientBackground.GradientPartType.Grange;
        }

        protected void InitializeB(UiObjectRegistry ui)
        {
            MgColorInput field = ui.Get<MgInputField>("BInput").gameObject.AddComponent<MgColorInput>();
            field.Type = AdvancedColorPicker.ColorValueType.B;
            field.Picker = _colorPicker;

            MgSlider slider = ui.Get<MgSlider>("BSlider");

            MgMonoControl handleRange = ui.Get<MgMonoControl>("BHandleArea");
            MgMonoControl handle = ui.Get<MgMonoControl>("BHandle");
            handle.RectTransform.anchoredPosition = Vector2.zero;
            handle.RectTransform.sizeDelta = new Vector2(handle.RectTransform.sizeDelta.x, 0);
            slider.handleRect = handle.RectTransform;
            slider.gameObject.GetComponent<MgMaskableGraphic>().color = Color.clear;

            MgColorSlider colorSlider;
            colorSlider = slider.gameObject.AddComponent<MgColorSlider>();
            colorSlider.Picker = _colorPicker;
            colorSlider.Type = AdvancedColorPicker.ColorValueType.B;

            MgGradientBackground gradBg = handleRange.gameObject.AddComponent<MgGradientBackground>();
            gradBg.Picker = _colorPicker;
            gradBg[0].Type = MgGradientBackground.GradientPartType.Brange;
            gradBg[1].Type = MgGradientBackground.GradientPartType.Brange;
        }

        /// <summary>
        /// Same layout as the RGB channels, but the background is a fixed white-to-black gradient
        /// instead of following the color.
        /// </summary>
        protected void InitializeA(UiObjectRegistry ui)
        {
            MgColorInput field = ui.Get<MgInputField>("AInput").gameObject.AddComponent<MgColorInput>();
            field.Type = AdvancedColorPicker.ColorValueType.A;
            field.Picker = _colorPicker;

            MgSlider slider = ui.Get<MgSlider>("ASlider");

            MgMonoControl handleRange = ui.Get<MgMonoControl>("AHandleArea");
            MgMonoControl handle = ui.Get<MgMonoControl>("AHandle");
            handle.RectTransform.anchoredPosition = Vector2.zero;
            handle.RectTransform.sizeDelta = new Vector2(handle.RectTransform.sizeDelta.x, 0);
            slider.handleRect = handle.RectTransform;
            slider.gameObject.GetComponent<MgMaskableGraphic>().color = Color.clear;


            MgColorSlider colorSlider;
            colorSlider = slider.gameObject.AddComponent<MgColorSlider>();
            colorSlider.Picker = _colorPicker;
            colorSlider.Type = AdvancedColorPicker.ColorValueType.A;

            MgGradientBackground gradBg = handleRange.gameObject.AddComponent<MgGradientBackground>();
            gradBg.Picker = _colorPicker;
            gradBg[0].Type = MgGradientBackground.GradientPartType.Flat;
            gradBg[0].Color = Color.white;
            gradBg[1].Type = MgGradientBackground.GradientPartType.Flat;
            gradBg[1].Color = Color.black;
        }

        /// <summary>
        /// The alpha flag controls both whether alpha is shown and whether the field accepts RGBA
        /// or RGB input. The hash sign is not shown.
        /// </summary>
        protected void InitializeHex(UiObjectRegistry ui, bool alpha = true)
        {
            MgColorHexField field = ui.Get<MgInputField>("ColorInput").gameObject.AddComponent<MgColorHexField>();
            field.DisplayAlpha = alpha;
            field.DisplayHashtag = false;
            field.AcceptedInput =
                alpha ? MgColorHexField.HexfieldType.RGBA : MgColorHexField.HexfieldType.RGB;
            field.Picker = _colorPicker;
        }

        /// <summary>
        /// Every key press is marked used after handling, so it does not reach other handlers.
        /// </summary>
        void OnKeyPress(MgKeyPressArgs args)
        {
            OnInputKeyPress(args);

            args.Use();
        }

        /// <summary>
        /// A press already used elsewhere is ignored. Escape, Return and KeypadEnter all close and
        /// dispose the window.
        /// </summary>
        void OnInputKeyPress(MgKeyPressArgs args)
        {
            if (args.IsUsed)
            {
                return;
            }

            if (args.KeyCode == KeyCode.Escape || args.KeyCode == KeyCode.Return || args.KeyCode == KeyCode.KeypadEnter)
            {
                Close(true);
            }
        }

        /// <summary>
        /// Stores the color for Tick and publishes it at once.
        /// </summary>
        void OnColorChanged(Color color)
        {
            _currColor = color;
            _colorChangedSubject.OnNext(color);
        }

        /// <summary>
        /// A click outside the window closes and disposes it. The click is marked used first so
        /// other handlers skip it.
        /// </summary>
        void BlockerClicked(MgMouseClickArgs args)
        {
            if (!args.IsUsed)
            {
                args.Use();
                Close(true);
            }
        }

        /// <summary>
        /// Subclasses supply the three tagged controls by overriding the properties. Root is filled
        /// through the UiTagRoot attribute.
        /// </summary>
        protected abstract class View
        {
            public abstract MgMonoControl Window { get; protected set; }

            public abstract MgMonoControl ClickBlocker { get; protected set; }

            public abstract UiObjectRegistry Body { get; protected set; }

            [UiTagRoot]
            public MgMonoControl Root { get; protected set; }
        }
    }
}
