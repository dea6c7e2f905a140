/*
 * Draws the debug marker for one event type. The marker is a colored label stacked by enum value
 * plus a rectangle laid over the control most recently passed to UpdateControl. A handler set as
 * ephemeral stays visible for EphemeralDisplayTime seconds after each update and then fades out
 * over FadeTime. A non-ephemeral handler stays visible until it receives a dead or null control.
 * Tick forces alpha to zero whenever the handler is hidden or the parent handler has disabled the
 * overlay.
 */
using System;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace ModestTree.Dalrelor
{
    public class MgDebuggingTypeHandler : ITickable
    {
        readonly MgDebuggingTypeHandler.CommonSettings _commonSettings;
        readonly MgDebuggingTypeHandler.Settings _settings;
        readonly MgCanvas _canvas;
        readonly MgDebuggingTypeRectView.Factory _rectViewFactory;
        readonly MgDebuggingTypeLabelView.Factory _labelViewFactory;

        MgDebuggingTypeRectView _rectView;
        MgDebuggingTypeLabelView _labelView;

        /// <summary>
        /// Unscaled real time of the last UpdateControl call, used as the reference point for the
        /// ephemeral fade.
        /// </summary>
        float _displayStartTime;
        bool _visible;

        public MgDebuggingTypeHandler(
            MgDebuggingTypeLabelView.Factory labelViewFactory,
            MgDebuggingTypeRectView.Factory rectViewFactory,
            MgCanvas canvas,
            Settings settings,
            CommonSettings commonSettings)
        {
            _commonSettings = commonSettings;
            _settings = settings;
            _canvas = canvas;
            _rectViewFactory = rectViewFactory;
            _labelViewFactory = labelViewFactory;
        }

        MgDebuggingEventTypes EventType
        {
            get { return _settings.Type; }
        }

        float Alpha
        {
            set
            {
                _rectView.Alpha = value;
                _labelView.Alpha = value;
            }
        }

        /// <summary>
        /// Written by MgDebuggingHandler on every frame before Tick.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// [Inject] makes Zenject call this after construction, so both views exist before any Tick
        /// or UpdateControl call.
        /// </summary>
        [Inject]
        public void Initialize()
        {
            _rectView = _rectViewFactory.Create();
            _rectView.transform.SetParent(_canvas.transform, false);
            _rectView.name = "Rect ({0})".Fmt(_settings.Type);
            _labelView = CreateLabelView();
            _labelView.Color = _settings.Color;
            _rectView.Color = _settings.Color;
            _labelView.Text = EventType.ToString();
            // The label is moved down by ItemHeight times the enum's integer value; with
            // ItemHeight 20 and a value of 2 it drops 40 units, so labels for different types
            // don't overlap.
            _labelView.transform.localPosition += Vector3.down * _commonSettings.ItemHeight * (int)EventType;
        }

        MgDebuggingTypeLabelView CreateLabelView()
        {
            var labelView = _labelViewFactory.Create();
            labelView.transform.SetParent(_canvas.transform, false);
            labelView.name = "Label ({0})".Fmt(_settings.Type);

            var rectTransform = labelView.RootPanel.RectTransform;
            rectTransform.localScale = Vector3.one;
            rectTransform.localPosition = Vector3.zero;
            rectTransform.localRotation = Quaternion.identity;
            // Equal min and max anchors pin the label to a point 1% from the left edge and 40% up
            // from the bottom of the canvas.
            rectTransform.anchorMax = new Vector2(0.01f, 0.4f);
            rectTransform.anchorMin = new Vector2(0.01f, 0.4f);
            rectTransform.anchoredPosition = Vector2.zero;
            return labelView;
        }

        public void Tick()
        {
            if (_settings.IsEphemeral)
            {
                var fromStart = Time.realtimeSinceStartup - _displayStartTime;

                // Example with display time 2 and fade 1: at 2.5 s the alpha is 1 - 0.5 = 0.5, and
                // after 3 s the handler is hidden.
                if (fromStart > _commonSettings.EphemeralDisplayTime + _commonSettings.FadeTime)
                {
                    _visible = false;
                    // Moves the rectangle back from the control's canvas to this handler's canvas
                    // once the fade has ended.
                    _rectView.transform.SetParent(_canvas.transform, false);
                }
                else
                {
                    _visible = true;

                    if (fromStart > _commonSettings.EphemeralDisplayTime)
                    {
                        var alpha = (fromStart - _commonSettings.EphemeralDisplayTime) / _commonSettings.FadeTime;
                        Alpha = 1.0f - alpha;
                    }
                }
            }

            // This runs after the fade logic, so it overrides any faded alpha whenever the handler
            // is hidden or disabled.
            if (!_visible || !IsEnabled)
            {
                Alpha = 0.0f;
            }
        }

        public void UpdateControl(IMgControl control)
        {
            var controlIsAlive = control != null && !control.IsDestroyed;

            // A non-ephemeral handler hides on a dead control, while an ephemeral handler still
            // flashes with the label "null".
            if (!controlIsAlive && !_settings.IsEphemeral)
            {
                _visible = false;
                return;
            }

            _displayStartTime = Time.realtimeSinceStartup;
            _labelView.Text = EventType + " ({0})".Fmt(controlIsAlive ? control.Name : "null");

            _visible = true;
            Alpha = 1;

            var uiControl = control as MgUiControl;

            var rect = _rectView.RootPanel.RectTransform;

            // A control that is not a UI control gets a zero-size rectangle anchored at the
            // canvas's bottom-left corner.
            if (uiControl == null)
            {
                rect.SetParent(_canvas.transform, true);
                rect.localScale = Vector3.one;
                rect.localPosition = Vector3.zero;
                rect.localRotation = Quaternion.identity;
                rect.sizeDelta = Vector2.zero;
                rect.anchorMax = Vector2.zero;
                rect.anchorMin = Vector2.zero;
                rect.anchoredPosition = Vector2.zero;
            }
            else
            {
                rect.SetParent(uiControl.Transform, false);
                rect.localScale = Vector3.one;
                rect.localPosition = Vector3.zero;
                rect.localRotation = Quaternion.identity;
                rect.sizeDelta = Vector2.zero;
                // Stretching the anchors from 0 to 1 with zero sizeDelta makes the rectangle
                // exactly cover the control's bounds.
                rect.anchorMax = Vector2.one;
                rect.anchorMin = Vector2.zero;
                rect.anchoredPosition = Vector2.zero;
                // The rectangle is re-parented with worldPositionStays true, so it keeps the
                // matched placement but does not follow the control if the control moves later.
                rect.SetParent(uiControl.MgCanvas.transform, true);
            }
        }

        [Serializable]
        public class CommonSettings
        {
            public float EphemeralDisplayTime;
            public float ItemHeight;
            public float FadeTime;
        }

        [Serializable]
        public class Settings
        {
            public MgDebuggingEventTypes Type;
            public Color Color;
            public bool IsEphemeral;
        }

        public class Factory : PlaceholderFactory<MgCanvas, Settings, MgDebuggingTypeHandler>
        {
        }
    }
}
