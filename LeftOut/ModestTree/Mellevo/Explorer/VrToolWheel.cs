/*
 * Runs a radial tool menu placed on a VR controller. Attach picks a layout from the controller's
 * attach points, builds segments with equal arcs, poses the wheel at the matching attach point and
 * shows it; Detach hides it and flushes its disposables. An input position is turned into an angle
 * measured clockwise from up, and the segment whose arc holds that angle becomes the selection.
 * Pressing starts the selected tool, releasing on the same segment completes it, and a change of
 * selection while pressed cancels it. Tools act through the player settings model, teleport
 * signals and a screenshot signal.
 */
using System.Collections.Generic;
using ModestTree.Mellevo;
using ModestTree.Mellevo.CommonSignals;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public partial class VrToolWheel : MonoBehaviour
    {
        /// <summary>
        /// Chosen in Attach from the controller's attach points; it decides both the segment layout
        /// and where the wheel sits.
        /// </summary>
        public enum ControlMapping
        {
            StickAndTrackpad,
            Stick,
            Trackpad
        }

        /// <summary>
        /// One arc of the wheel, covering radians from a start to an end measured clockwise from
        /// up; the end is smaller than the start when the arc wraps past zero.
        /// </summary>
        public class WheelSegment
        {
            public enum Tool
            {
                None,
                Teleport,
                Screenshot,
                PushToTalk
            }

            public class View
            {
                [UiTagRoot]
                public MgMonoControl Root { get; set; }
                public MgMonoControl BackgroundPanel { get; set; }
                public MgImage Background { get; set; }
                public MgImage Icon { get; set; }
            }

            /// <summary>
            /// Static and mutable, so changing a color affects the next SetSelected call on every
            /// segment.
            /// </summary>
            public static Color UnselectedBackgroundColor = new Color32(22, 22, 22, 255);
            public static Color SelectedBackgroundColor = new Color32(57, 59, 60, 255);

            public readonly GameObject GameObject;
            private View _view = new View();

            private Tool _segmentTool;
            private float _segmentRadianStart;
            private float _segmentRadianEnd;

            private float _circleRadiusLength;

            /// <summary>
            /// Reads its parts from the instantiated prefab by child index: child 0 is the
            /// background panel, whose own child 0 is the background image, and child 1 is the
            /// icon. A prefab with another hierarchy breaks these lookups.
            /// </summary>
            public WheelSegment(GameObject gameObject, Tool segmentTool, Sprite icon)
            {
                _segmentTool = segmentTool;
                GameObject = gameObject;

                _view.Root = GameObject.GetComponent<MgMonoControl>();
                _view.BackgroundPanel = _view.Root.transform.GetChild(0).GetComponent<MgMonoControl>();
                _view.Background = _view.BackgroundPanel.transform.GetChild(0).GetComponent<MgImage>();
                _view.Icon = _view.Root.transform.GetChild(1).GetComponent<MgImage>();

                ToolIcon = icon;
            }

            public Sprite ToolIcon
            {
                // A null sprite hides the icon object, which is how the None segment stays blank.
                set
                {
                    _view.Icon.gameObject.SetActive(value != null);
                    _view.Icon.sprite = value;
                }
            }

            public Tool SegmentTool
            {
                get { return _segmentTool; }
            }

            /// <summary>
            /// Both bounds are inclusive, so an angle on a shared edge belongs to whichever segment
            /// is checked first. With start 7π/4 and end π/4 the wrapped branch applies: 0.1
            /// matches because it is at most π/4, while π/2 meets neither condition.
            /// </summary>
            public bool IsRadianWithinSegment(float rad)
            {
                Assert.That(rad >= 0 && rad <= Mathf.PI * 2, 
                    "Given radian is expected to be wrapped within [0, 2*PI]");

                if (_segmentRadianStart < _segmentRadianEnd)
                {
                    return rad >= _segmentRadianStart && rad <= _segmentRadianEnd;
                }
                else
                {
                    return rad >= _segmentRadianStart || rad <= _segmentRadianEnd;
                }
            }

            /// <summary>
            /// Callers must wrap both values into [0, 2π] first; CreateSegments does this with
            /// Mathf.Repeat.
            /// </summary>
            public void UpdateSegmentRadius(float start, float end)
            {
                Assert.That(start >= 0 && start <= Mathf.PI * 2,
                    "Given radian is expected to be wrapped within [0, 2*PI]");
                Assert.That(end >= 0 && end <= Mathf.PI * 2,
                    "Given radian is expected to be wrapped within [0, 2*PI]");

                _segmentRadianStart = start;
                _segmentRadianEnd = end;

                RepositionSegment();
            }

            public void SetSelected(bool isSelected)
            {
                _view.Background.color = 
                    isSelected ? SelectedBackgroundColor : UnselectedBackgroundColor;
            }

            private void RepositionSegment()
            {
                // For a wrapped arc the raw difference is negative, so a full turn is added: start
                // 7π/4 and end π/4 give -3π/2 + 2π = π/2, and a mid-angle of 2π, which is 360°.
                float degreesDelta = _segmentRadianEnd - _segmentRadianStart;
                if (_segmentRadianStart > _segmentRadianEnd)
                {
                    degreesDelta += Mathf.PI * 2;
                }

                float segmentRot = (_segmentRadianStart + (degreesDelta / 2)) * Mathf.Rad2Deg;

                // The segment is tilted 90° about x and turned about y to its arc's middle; the
                // icon gets the same angle about its own z axis.
                GameObject.transform.localEulerAngles = new Vector3(90, segmentRot, 0);
                _view.Icon.RectTransform.localEulerAngles = new Vector3(0, 0, segmentRot);
            }

            public void Delete()
            {
                // Destroys only the instantiated object; DeleteSegments clears the list
                // afterwards.
                GameObject.Destroy(GameObject);
            }
        }

        private const float PI = Mathf.PI;
        /// <summary>
        /// Stick input shorter than this counts as released; for example, (0.1, 0.15) has a
        /// magnitude of about 0.18 and does not press.
        /// </summary>
        private const float ThumbstickDeadzone = 0.2f;

        /// <summary>
        /// Flushed in Detach, which disposes whatever has been added to it.
        /// </summary>
        private DisposeGroup _disposeGroup = new DisposeGroup();
        private ReactiveProperty<Vector2> _currentInputPosition = new ReactiveProperty<Vector2>();
        private ReactiveProperty<bool> _pressingDown = new ReactiveProperty<bool>(false);
        /// <summary>
        /// Null until an input position has been mapped, or when no segment contains the angle.
        /// </summary>
        private ReactiveProperty<WheelSegment> _currentSelectedSegment = new ReactiveProperty<WheelSegment>();

        public bool DrawWheel
        {
            set
            {
                this.gameObject.SetActive(value);
            }
        }

        UpdateTeleportingState _updateTeleportingState;
        CancelTeleportingState _cancelTeleportingState;
        CaptureScreenshot _captureScreenshot;
        PlayerSettingsModel _playerSettingsModel;
        MtCamera _camera;
        VrToolWheelInstaller.Settings _settings;

        VrControllerHandler _controller;
        ControlMapping _currentMapping;

        ScreenCaptureSettings _screenCaptureSettings;

        List<WheelSegment> _wheelSegments = new List<WheelSegment>();
        /// <summary>
        /// The segment recorded on press; it is cleared when the selection changes, so a later
        /// release cannot complete its action.
        /// </summary>
        WheelSegment _pressedSegment;

        [Inject]
        public void Constructor(
           VrToolWheelInstaller.Settings settings,
           UpdateTeleportingState updateTeleportingState,
           CancelTeleportingState cancelTeleportingState,
           CaptureScreenshot captureScreenshot,
           PlayerSettingsModel playerSettingsModel,
           MtCamera camera)
        {
            _settings = settings;
            _updateTeleportingState = updateTeleportingState;
            _cancelTeleportingState = cancelTeleportingState;
            _captureScreenshot = captureScreenshot;
            _playerSettingsModel = playerSettingsModel;
            _camera = camera;

            _screenCaptureSettings = new ScreenCaptureSettings();
            // Capture settings are loaded from player prefs once, here, and then bound to the
            // injected camera.
            _screenCaptureSettings.ReadFromPlayerPrefs();
            _screenCaptureSettings.Camera.Value = _camera;
        }

        public void Attach(VrControllerHandler controller)
        {
            this._controller = controller;

            // Either stick attach point counts as a stick; a controller with neither a trackpad
            // nor a stick still gets the Stick layout after an error is logged.
            bool hasTrackpad = _controller.HasAttachObject(VrControllerAttachPoint.TrackpadModelRef);
            bool hasStick =
                _controller.HasAttachObject(VrControllerAttachPoint.StickModelTop) ||
                _controller.HasAttachObject(VrControllerAttachPoint.T3ConfigurableButtonCenter);

            if (hasTrackpad && hasStick)
            {
                _currentMapping = ControlMapping.StickAndTrackpad;
            }
            else if (hasTrackpad)
            {
                _currentMapping = ControlMapping.Trackpad;
            }
            else if (hasStick)
            {
                _currentMapping = ControlMapping.Stick;
            }
            else
            {
                Log.Error("Can't find either a trackpad or stick to map the tool wheel to");
                _currentMapping = ControlMapping.Stick;
            }

            // Segments are built before the wheel is posed, then the controls are installed, and
            // the wheel is shown last.
            CreateToolWheel();
            RepositionToolWheel();
            InstallWheelControls();

            DrawWheel = true;
        }

        private void CreateToolWheel()
        {
            switch (_currentMapping)
            {
                case ControlMapping.StickAndTrackpad:
                    // With both inputs the wheel has two half-circle segments and no teleport:
                    // push-to-talk from 0 to π (right half) and screenshot from π to 2π (left
                    // half).
                    CreateSegments(
                        new[]
                        {
                            WheelSegment.Tool.PushToTalk,
                            WheelSegment.Tool.Screenshot
                        },
                        startOffset: false);
                    break;

                case ControlMapping.Stick:
                    // Offsetting by half a segment centers the first segment on up: teleport
                    // covers 7π/4 to π/4, push-to-talk is on the right, None is at the bottom and
                    // screenshot is on the left.
                    CreateSegments(
                        new[]
                        {
                            WheelSegment.Tool.Teleport,
                            WheelSegment.Tool.PushToTalk,
                            WheelSegment.Tool.None,
                            WheelSegment.Tool.Screenshot
                        },
                        startOffset: true);
                    break;

                case ControlMapping.Trackpad:
                    CreateSegments(
                        new[]
                        {
                            WheelSegment.Tool.Teleport,
                            WheelSegment.Tool.PushToTalk,
                            WheelSegment.Tool.None,
                            WheelSegment.Tool.Screenshot
                        },
                        startOffset: true);
                    break;
            }
        }

        private void RepositionToolWheel()
        {
            Transform attachTf = null;

            switch (_currentMapping)
            {
                // Both trackpad mappings place the wheel at the touch trigger position.
                case ControlMapping.StickAndTrackpad:
                case ControlMapping.Trackpad:
                    attachTf = _controller.GetAttachTransform(
                        VrControllerAttachPoint.TouchTriggerPosition);
                    break;

                case ControlMapping.Stick:
                    // Falls back to the stick label when the controller has no stick touch
                    // position.
                    if (_controller.HasAttachObject(VrControllerAttachPoint.StickTouchPosition))
                    {
                        attachTf = _controller.GetAttachTransform(
                            VrControllerAttachPoint.StickTouchPosition);
                    }
                    else
                    {
                        attachTf = _controller.GetAttachTransform(
                            VrControllerAttachPoint.StickLabel);
                    }
                    break;
            }

            // The wheel copies the attach point's world pose as it is at this moment.
            transform.position = attachTf.position;
            transform.rotation = attachTf.rotation;
        }

        private void UpdatePressingDown(bool isPressingDown)
        {
            _pressingDown.Value = isPressingDown;
        }

        private void UpdateInputPosition(Vector2 inputPosition)
        {
            _currentInputPosition.Value = inputPosition;

            // Only the Stick mapping derives pressing from the position; the other mappings leave
            // _pressingDown untouched here.
            if (_currentMapping == ControlMapping.Stick)
            {
                UpdatePressingDown(
                    _currentInputPosition.Value.magnitude > ThumbstickDeadzone);
            }

        }

        private void CurrentInputPositionUpdated(Vector2 newInputPosition)
        {
            // SignedAngle from the input to up grows clockwise: right (1,0) gives +90°, which is
            // π/2, and left (-1,0) gives -90°, wrapped to 3π/2, so the angle matches the segment
            // convention.
            float rad = Vector2.SignedAngle(newInputPosition, Vector2.up) * Mathf.Deg2Rad;
            if (rad < 0)
            {
                rad += (PI * 2);
            }

            foreach (WheelSegment segment in _wheelSegments)
            {
                if (segment.IsRadianWithinSegment(rad))
                {
                    // The first matching segment wins, which settles angles that lie on shared
                    // edges.
                    _currentSelectedSegment.Value = segment;
                    return;
                }
            }

            _currentSelectedSegment.Value = null;
        }

        private void PressingDownChanged(bool isPressingDown)
        {
            if (isPressingDown)
            {
                // The press remembers whatever is selected, possibly null, which
                // PressDownToolAction then ignores.
                _pressedSegment = _currentSelectedSegment.Value;
                PressDownToolAction(_pressedSegment);
            }
            else
            {
                // A release completes the action only if the selection never moved; after a move,
                // OnSelectedSegmentChanged has already cancelled the action and cleared the
                // pressed segment.
                if (_pressedSegment == _currentSelectedSegment.Value)
                {
                    PressAndReleaseToolAction(_pressedSegment);
                }
            }
        }

        private void OnSelectedSegmentChanged(WheelSegment newSegment)
        {
            if(_pressedSegment != null)
            {
                //cancel pressed action, user selected a new action 
                CancelToolAction(_pressedSegment);
                // Once this is cleared, the later release compares null against the selection and
                // so completes nothing.
                _pressedSegment = null;
            }
        }

        private void UpdateSegmentSelectionStates()
        {
            // All segments are reset first, so at most one shows the selected color, and only
            // while pressing.
            _wheelSegments.ForEach(
                (segment) => 
                {
                    segment.SetSelected(false);
                });

            if (_currentSelectedSegment.Value != null &&
                _pressingDown.Value)
            {
                _currentSelectedSegment.Value.SetSelected(true);
            }
        }

        public void Detach()
        {
            DrawWheel = false;

            // Segments stay in place; the next Attach replaces them through CreateSegments.
            _disposeGroup.Flush();
        }

        #region Tool Wheel

        private void CreateSegments(WheelSegment.Tool[] toolList, bool startOffset)
        {
            // Removing the old segments first keeps a repeated Attach from stacking wheels.
            DeleteSegments();

            // Each tool gets an equal arc, for example π/2 for four tools.
            float segmentLength = (PI * 2) / toolList.Length;
            float segmentRadianStart = startOffset ? -segmentLength / 2 : 0f;
            float segmentRadianEnd = segmentRadianStart + segmentLength;

            for (int i = 0; i < toolList.Length; i++)
            {
                // Stepping by segmentLength can pass 2π or start below 0, so values are wrapped:
                // 9π/4 becomes π/4 and -π/4 becomes 7π/4.
                if(segmentRadianStart < 0 || segmentRadianStart > PI * 2)
                {
                    segmentRadianStart = Mathf.Repeat(segmentRadianStart, PI * 2);
                }

                if (segmentRadianEnd < 0 || segmentRadianEnd > PI * 2)
                {
                    segmentRadianEnd = Mathf.Repeat(segmentRadianEnd, PI * 2);
                }

                // Each segment object is created as a child of the wheel, so it moves with the
                // wheel's pose.
                WheelSegment toolSegment = new WheelSegment(
                    Instantiate(_settings.ToolSegmentPrefab, 
                        transform), 
                    toolList[i],
                    GetIconFromTool(toolList[i]));

                toolSegment.UpdateSegmentRadius(segmentRadianStart, segmentRadianEnd);

                segmentRadianStart += segmentLength;
                segmentRadianEnd += segmentLength;

                _wheelSegments.Add(toolSegment);
            }
        }

        private void DeleteSegments()
        {
            foreach (WheelSegment segment in _wheelSegments)
            {
                segment.Delete();
            }
            _wheelSegments.Clear();
        }

        private WheelSegment GetSegmentFromPoint(Vector2 point)
        {
            // Uses the same angle mapping as CurrentInputPositionUpdated, but returns the segment
            // instead of selecting it.
            float rad = Vector2.SignedAngle(point, Vector2.up) * Mathf.Deg2Rad;
            if (rad < 0)
            {
                rad += (PI * 2);
            }

            foreach (WheelSegment segment in _wheelSegments)
            {
                if (segment.IsRadianWithinSegment(rad))
                {
                    return segment;
                }
            }

            return null;
        }

        private Sprite GetIconFromTool(WheelSegment.Tool tool)
        {
            switch(tool)
            {
                case WheelSegment.Tool.None:
                    return null;

                case WheelSegment.Tool.PushToTalk:
                    return _settings.PushToTalkIcon;

                case WheelSegment.Tool.Teleport:
                    return _settings.TeleportIcon;

                case WheelSegment.Tool.Screenshot:
                    return _settings.ScreenshotIcon;

                // Any tool value without a case throws rather than returning a blank icon.
                default:
                    throw new System.NotImplementedException(
                        StringExtensions.Fmt("No icon set for the tool '{0}'", tool.ToString()));
            }
        }

        private void PressDownToolAction(WheelSegment segment)
        {
            if (segment == null)
                return; //Nothing was selected

            switch (segment.SegmentTool)
            {
                case WheelSegment.Tool.None:
                    //nothing
                    break;

                case WheelSegment.Tool.PushToTalk:
                    // Push-to-talk stays on for as long as the press lasts; the cancel and release
                    // paths set it back to false.
                    _playerSettingsModel.ButtonPressed.Value = true;
                    break;

                case WheelSegment.Tool.Teleport:
                    //start drawing the parabola
                    _updateTeleportingState.Fire(true);
                    break;

                default:
                    throw new System.NotImplementedException(
                        StringExtensions.Fmt("No Press action set for the tool '{0}'",
                            segment.SegmentTool.ToString()));

                // Case order in a switch has no effect, so this case is reached even though it
                // follows default; the screenshot is taken on release instead.
                case WheelSegment.Tool.Screenshot:
                    //Nope
                    break;
            }
        }

        private void CancelToolAction(WheelSegment segment)
        {
            if (segment == null)
                return; //Nothing was selected

            switch (segment.SegmentTool)
            {
                case WheelSegment.Tool.None:
                    //nothing
                    break;

                case WheelSegment.Tool.PushToTalk:
                    // Cancelling undoes the press: talking stops, and teleport fires its cancel
                    // signal rather than completing.
                    _playerSettingsModel.ButtonPressed.Value = false;
                    break;

                case WheelSegment.Tool.Teleport:
                    _cancelTeleportingState.Fire();
                    break;

                default:
                    throw new System.NotImplementedException(
                        StringExtensions.Fmt("No Press action set for the tool '{0}'",
                            segment.SegmentTool.ToString()));

                case WheelSegment.Tool.Screenshot:
                    //Nope
                    break;
            }
        }

        private void PressAndReleaseToolAction(WheelSegment segment)
        {
            if (segment == null)
                return; //Nothing was selected

            switch (segment.SegmentTool)
            {
                case WheelSegment.Tool.None:
                    //nothing
                    break;

                case WheelSegment.Tool.PushToTalk:
                    _playerSettingsModel.ButtonPressed.Value = false;
                    break;

                case WheelSegment.Tool.Teleport:
                    //perform the actions and end out parabola draw
                    _updateTeleportingState.Fire(false);
                    break;

                case WheelSegment.Tool.Screenshot:
                    // Screenshots use the settings read in Constructor, which are bound to the
                    // injected camera.
                    _captureScreenshot.Fire(_screenCaptureSettings);
                    break;

                default:
                    throw new System.NotImplementedException(
                        StringExtensions.Fmt("No Press action set for the tool '{0}'",
                            segment.SegmentTool.ToString()));
            }
        }

        #endregion
    }
}
