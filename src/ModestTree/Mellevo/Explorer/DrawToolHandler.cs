/*
 * Runs the drawing tool by forwarding option clicks to the DrawManager. The selected mode and the
 * color swatch are not set by the clicks themselves; they follow the manager's DrawMode and
 * DrawColor streams. For example, SetFreeDrawMode changes the manager, and the option is selected
 * only when DrawModeChanged receives the new mode. Visibility follows the permissions stream.
 * Selecting the tool enables the manager, and deselecting disables it and hides an open thickness
 * slider. VR projects omit the focal point option and use a thickness range ten times smaller.
 */
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class DrawToolHandler : Tool, IInitializable
    {
        readonly ProductSceneSettings _productSceneSettings;
        readonly PermissionsManager _permissionsManager;
        readonly DrawManager _drawManager;
        readonly SignalBus _signalBus;

        /// <summary>
        /// These option fields are created once in CreateOptions and are later referenced by the
        /// stream handlers and click actions.
        /// </summary>
        ToolOption _clearDrawringsOption;
        ToolOption _focalPointOption;
        ToolOption _colorOption;

        ToolOption _freeDrawOption;
        ToolOption _drawArrowOption;

        ToolOption _thicknessOption;

        /// <summary>
        /// _isVisible holds the latest permission value and keeps its default of false until the
        /// stream emits.
        /// </summary>
        bool _isVisible;
        /// <summary>
        /// _isUsingSlider is true between StartThicknessSlider and StopThicknessSlider. It decides
        /// whether a thickness click shows or hides the slider.
        /// </summary>
        bool _isUsingSlider;

        float _minLineThickness;
        float _maxLineThickness;

        const string TransparencySliderText = "Transparency";

        public DrawToolHandler(
            ProductSceneSettings productSceneSettings,
            PermissionsManager permissionsManager,
            DrawManager drawManager,
            SignalBus signalBus)
        {
            _productSceneSettings = productSceneSettings;
            _permissionsManager = permissionsManager;
            _drawManager = drawManager;
            _signalBus = signalBus;
        }

        [Inject]
        public void Initialize()
        {
            Type = ToolType.Draw;
            Icon = GetIcon("DrawToolIcon");
            UiVisibilityKey = "Tools.Draw";
            CreateOptions();
            // The limits must be set before ChangeLineThickness runs, or both bounds would still
            // be 0 and the thickness would become 0.
            SetupThicknessLimits();
            // A slider value of 0.5 gives the midpoint of the range. That is 0.135 for non-VR
            // projects (0.02 to 0.25) and 0.0135 for VR projects.
            ChangeLineThickness(0.5f);

            _permissionsManager.DrawingEnabledStream
                .Subscribe(value => _isVisible = value)
                .AddTo(this);

            _drawManager.DrawMode
                .Subscribe(DrawModeChanged)
                .AddTo(this);

            // A prompt change reaches the swatch by this path: ChangeColor, then SetColor on the
            // manager, then this stream, then ColorChanged.
            _drawManager.DrawColor
                .Subscribe(ColorChanged)
                .AddTo(this);
        }

        void CreateOptions()
        {
            _clearDrawringsOption = new ToolOption();
            _clearDrawringsOption.Icon = GetIcon("ClearEffectsToolIcon");
            _clearDrawringsOption.SelectionGroup = -1;
            _clearDrawringsOption.ClickAction = ClearDrawings;

            _focalPointOption = new ToolOption();
            _focalPointOption.Icon = GetIcon("FocalPointIcon");
            _focalPointOption.SelectionGroup = -1;
            _focalPointOption.ClickAction = ResetFocalPoint;

            _colorOption = new ToolOption();
            _colorOption.Icon = GetIcon("ColorBoxIcon");
            _colorOption.Tag = "Color";
            _colorOption.ClickAction = OnColorButtonClicked;

            _freeDrawOption = new ToolOption();
            _freeDrawOption.Icon = GetIcon("DrawToolIcon");
            _freeDrawOption.SelectionGroup = 1;
            _freeDrawOption.LabelText = "Free Draw";
            _freeDrawOption.ClickAction = SetFreeDrawMode;

            _drawArrowOption = new ToolOption();
            _drawArrowOption.Icon = GetIcon("DrawShapeToolIcon");
            _drawArrowOption.SelectionGroup = 1;
            _drawArrowOption.LabelText = "Draw Arrow";
            _drawArrowOption.ClickAction = SetArrowDrawMode;

            _thicknessOption = new ToolOption();
            _thicknessOption.Icon = GetIcon("DrawToolThicknessIcon");
            _thicknessOption.SelectionGroup = 2;
            _thicknessOption.LabelText = "Line Width";
            _thicknessOption.ClickAction = ToggleThicknessSlider;

            // The VR list is the same as the other list except that it has no focal point option.
            if (_productSceneSettings.Project.IsVrSelected)
            {
                SetToolOptions(new List<ToolOption>
                {
                    _clearDrawringsOption,
                    _colorOption,
                    _freeDrawOption,
                    _drawArrowOption,
                    _thicknessOption
                });
            }
            else
            {
                SetToolOptions(new List<ToolOption>
                {
                    _clearDrawringsOption,
                    _focalPointOption,
                    _colorOption,
                    _freeDrawOption,
                    _drawArrowOption,
                    _thicknessOption
                });
            }
        }

        void SetupThicknessLimits()
        {
            if (_productSceneSettings.Project.IsVrSelected)
            {
                _minLineThickness = 0.002f;
                _maxLineThickness = 0.025f;
                return;
            }

            _minLineThickness = 0.02f;
            _maxLineThickness = 0.25f;
        }

        void DrawModeChanged(DrawMode mode)
        {
            // Only the two modes shown here change the option selection; any other mode leaves the
            // current selection as it is.
            switch (mode)
            {
                case DrawMode.AddPointsWhilePressed:
                    SelectOption(_freeDrawOption);
                    break;
                case DrawMode.Shape:
                    SelectOption(_drawArrowOption);
                    break;
            }
        }

        void ChangeColor(Color color)
        {
            _drawManager.SetColor(color);
        }

        void ColorChanged(Color color)
        {
            _colorOption.Color = color;
        }

        void ClearDrawings()
        {
            _drawManager.ClearShapes();
        }

        void ResetFocalPoint()
        {
            _drawManager.ResetDrawingSurface();
        }

        void OnColorButtonClicked()
        {
            // The prompt starts from the manager's current color, not from a cached copy, and the
            // "Transparency" label is passed to it.
            var colorChangeSignal = new PromptColorChangeSignal(_drawManager.DrawColor.Value, TransparencySliderText, ChangeColor);
            _signalBus.TryFire(colorChangeSignal);
        }

        void SetFreeDrawMode()
        {
            SetDrawMode(DrawMode.AddPointsWhilePressed);
        }

        void SetArrowDrawMode()
        {
            SetDrawMode(DrawMode.Shape);
        }

        void SetDrawMode(DrawMode mode)
        {
            _drawManager.SetDrawMode(mode);
        }

        void ToggleThicknessSlider()
        {
            if (_isUsingSlider)
            {
                StopThicknessSlider();
            }
            else
            {
                StartThicknessSlider();
            }
        }

        void StartThicknessSlider()
        {
            // Mathf.InverseLerp clamps its result to the range 0 to 1. For example, a raw
            // thickness of 0.135 in the non-VR range gives 0.5.
            var inverted = Mathf.InverseLerp(_minLineThickness, _maxLineThickness, _drawManager.LineThicknessRaw);
            _signalBus.TryFire(new ShowLineSliderSignal(inverted, ChangeLineThickness));
            _isUsingSlider = true;
        }

        void ChangeLineThickness(float value)
        {
            // The slider value is inverted before interpolation: 0 gives the maximum width and 1
            // gives the minimum. For example, in the non-VR range, 0.2 gives Lerp(0.02, 0.25,
            // 0.8), which is 0.204.
            _drawManager.SetLineThickness(Mathf.Lerp(_minLineThickness, _maxLineThickness, 1.0f - value));
        }

        void StopThicknessSlider()
        {
            // The flag is cleared after the hide signal, so the next thickness click shows the
            // slider again.
            _signalBus.TryFire<HideLineSliderSignal>();
            _isUsingSlider = false;
        }

        public override bool IsVisible()
        {
            // This returns the value mirrored from DrawingEnabledStream, not any state of the tool
            // itself.
            return _isVisible;
        }

        public override void OnSelected()
        {
            _drawManager.SetEnabled(true);
        }

        public override void OnDeselected()
        {
            _drawManager.SetEnabled(false);

            // Hiding the slider on deselect keeps _isUsingSlider from staying true while the tool
            // is inactive.
            if (_isUsingSlider)
            {
                StopThicknessSlider();
            }
        }
    }
}
