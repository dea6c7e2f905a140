/*
 * Reads one VR controller through VRTK each frame and republishes its state as edge-detected
 * properties and UniRx streams, along with box and ray selection and the look of the controller
 * model. Update drives everything. It first tracks the current controller model, rebuilding
 * renderers and attach points and emitting connection changes when the model swaps. It then moves
 * the old input snapshot into _previousInputs and takes a new one, gathers selections from the
 * registered selectors, and pushes values and selection events to subscribers. The Down, Up, Held
 * and Delta properties compare the two snapshots. Visibility, color and skins are applied lazily
 * through dirty flags once a model exists, while haptics and state-object switching are called
 * from outside.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Util;
using ModestTree.Mellevo;
using UniRx;
using UnityEngine;
using UnityEngine.XR;
using Valve.VR;
using VRTK;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// A MonoBehaviour that must share its GameObject with a VRTK_ControllerEvents, which Awake
    /// looks up and asserts on.
    /// </summary>
    public class VrControllerHandler : MonoBehaviour
    {
        /// <summary>
        /// Used only to choose which Oculus Touch controller is polled for the thumbstick;
        /// TriggerHapticPulse takes its hand as an argument instead.
        /// </summary>
        public VrControllerHand Hand;
        /// <summary>
        /// Pairs of state name and handler object; CurrentHandler picks the first entry whose name
        /// maps to the active state, and ShowStateObject detaches every entry before attaching that
        /// one.
        /// </summary>
        public VrControllerStateGameObject[] StateGameObjects;

        /// <summary>
        /// Starts true; Awake subscribes to it, so every change marks visibility dirty and the
        /// renderers follow on the next Update.
        /// </summary>
        public readonly IReactiveProperty<bool> IsVisibleStream = new ReactiveProperty<bool>(true);
        /// <summary>
        /// These read-only streams are built in the constructor over private subjects, so only this
        /// class can push values into them. UpdateEvents pushes every input stream once per frame,
        /// while the connection stream is pushed only from Update when a model appears or goes
        /// away.
        /// </summary>
        public readonly IReadOnlyReactiveProperty<bool> IsConnectedStream;
        public readonly IReadOnlyReactiveProperty<bool> MenuPressStream;
        public readonly IReadOnlyReactiveProperty<bool> GripPressStream;
        public readonly IReadOnlyReactiveProperty<bool> TriggerPressStream;
        public readonly IReadOnlyReactiveProperty<bool> TriggerTouchStream;
        public readonly IReadOnlyReactiveProperty<float> TriggerValueStream;
        public readonly IReadOnlyReactiveProperty<bool> TrackpadPressStream;
        public readonly IReadOnlyReactiveProperty<bool> TrackpadPressLeftStream;
        public readonly IReadOnlyReactiveProperty<bool> TrackpadPressRightStream;
        public readonly IReadOnlyReactiveProperty<bool> TrackpadPressTopStream;
        public readonly IReadOnlyReactiveProperty<bool> TrackpadPressBottomStream;
        public readonly IReadOnlyReactiveProperty<bool> TrackpadTouchLeftStream;
        public readonly IReadOnlyReactiveProperty<bool> TrackpadTouchRightStream;
        public readonly IReadOnlyReactiveProperty<bool> TrackpadTouchTopStream;
        public readonly IReadOnlyReactiveProperty<bool> TrackpadTouchBottomStream;
        public readonly IReadOnlyReactiveProperty<bool> TrackpadTouchStream;
        public readonly IReadOnlyReactiveProperty<Vector2> TrackpadValueStream;
        public readonly IReadOnlyReactiveProperty<bool> ThumbstickTouchStream;
        public readonly IReadOnlyReactiveProperty<Vector2> ThumbstickValueStream;

        /// <summary>
        /// Global filter over the selectors: Disabled skips selection entirely, Touch or Raycast
        /// lets only that kind of selector run, and All lets both kinds run.
        /// </summary>
        public readonly IReactiveProperty<SelectionTypes> SelectionTypeStream = new ReactiveProperty<SelectionTypes>(SelectionTypes.All);
        public readonly IReactiveProperty<Color> ColorStream = new ReactiveProperty<Color>(Color.white);

        /// <summary>
        /// SelectionChangedStream fires from UpdateEvents when the count or the object at any
        /// sorted position differs from last frame; SelectionUpdatedStream fires on every frame
        /// that has at least one selection.
        /// </summary>
        public readonly ISubject<Unit> SelectionChangedStream = new Subject<Unit>();
        public readonly ISubject<Unit> SelectionUpdatedStream = new Subject<Unit>();

        /// <summary>
        /// Written over each consumed slot of the raycast buffer so the array keeps no reference to
        /// the hit transform.
        /// </summary>
        static readonly RaycastHit _defaultRaycastHit = new RaycastHit();
        /// <summary>
        /// Thumbstick length below which it counts as untouched; it is compared squared, so (0.2,
        /// 0.1) gives 0.05, under 0.0625, and is not a touch, while (0.3, 0) gives 0.09 and is.
        /// </summary>
        static readonly float _thumbstickDeadzone = 0.25f;
        /// <summary>
        /// Name of the grandchild under each attach-point child that becomes the real attach
        /// target.
        /// </summary>
        static readonly string _attachPointGameObjectName = "attach";

        /// <summary>
        /// Private sources for the public read-only streams; each subject is the only place its
        /// stream gets values.
        /// </summary>
        readonly Subject<bool> _isConnectedSubject = new Subject<bool>();
        readonly Subject<bool> _menuPressSubject = new Subject<bool>();
        readonly Subject<bool> _gripPressSubject = new Subject<bool>();
        readonly Subject<bool> _triggerPressSubject = new Subject<bool>();
        readonly Subject<bool> _triggerTouchSubject = new Subject<bool>();
        readonly Subject<float> _triggerValueSubject = new Subject<float>();
        readonly Subject<bool> _trackpadPressSubject = new Subject<bool>();
        readonly Subject<bool> _trackpadPressLeftSubject = new Subject<bool>();
        readonly Subject<bool> _trackpadPressRightSubject = new Subject<bool>();
        readonly Subject<bool> _trackpadPressTopSubject = new Subject<bool>();
        readonly Subject<bool> _trackpadPressBottomSubject = new Subject<bool>();
        readonly Subject<bool> _trackpadTouchLeftSubject = new Subject<bool>();
        readonly Subject<bool> _trackpadTouchRightSubject = new Subject<bool>();
        readonly Subject<bool> _trackpadTouchTopSubject = new Subject<bool>();
        readonly Subject<bool> _trackpadTouchBottomSubject = new Subject<bool>();
        readonly Subject<bool> _trackpadTouchSubject = new Subject<bool>();
        readonly Subject<Vector2> _trackpadValueSubject = new Subject<Vector2>();
        readonly Subject<bool> _thumbstickTouchSubject = new Subject<bool>();
        readonly Subject<Vector2> _thumbstickValueSubject = new Subject<Vector2>();

        /// <summary>
        /// Skin textures keyed by a substring that Update matches against the SteamVR render model
        /// name.
        /// </summary>
        readonly Dictionary<string, Texture2D> _skins = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Rebuilt by UpdateAttachPoints whenever the model changes, and empty while no model is
        /// present.
        /// </summary>
        readonly Dictionary<VrControllerAttachPoint, GameObject> _attachPoints = new Dictionary<VrControllerAttachPoint, GameObject>();
        /// <summary>
        /// Only stored and queried here; nothing in this class draws the highlights.
        /// </summary>
        readonly HashSet<VrControllerAttachPoint> _highlights = new HashSet<VrControllerAttachPoint>();

        /// <summary>
        /// Returned directly by Selectors, so callers add and edit entries in place; since entries
        /// are structs, an edited entry must be written back by index.
        /// </summary>
        readonly List<Selector> _selectors = new List<Selector>();
        /// <summary>
        /// Mesh renderers under the current model; a destroyed entry makes Update treat the model
        /// as changed.
        /// </summary>
        readonly List<MeshRenderer> _controllerRenderers = new List<MeshRenderer>();

        /// <summary>
        /// Supplied by Zenject and used only to run the Oculus vibration coroutine.
        /// </summary>
        [Inject]
        AsyncProcessor _asyncProcessor
        {
            get;
            set;
        }

        /// <summary>
        /// Set when visibility, skin or color needs applying. They stay set while no model exists
        /// and are cleared only after Update applies them to a model.
        /// </summary>
        bool _isSkinDirty;
        bool _isVisibleDirty;
        bool _isColorDirty;

        /// <summary>
        /// Found in Awake; input reads, the controller index and the model lookup all go through
        /// this object.
        /// </summary>
        VRTK_ControllerEvents _events;
        GameObject _model;
        /// <summary>
        /// Active state chosen by ShowStateObject; CurrentHandler matches entries against it.
        /// </summary>
        VrControllerState _controllerstate;

        /// <summary>
        /// Last frame's snapshot. Before the second Update it holds all default values, so the
        /// first Down and Up results compare against zeros.
        /// </summary>
        ControllerInput _previousInputs;
        ControllerInput _currentInputs;

        /// <summary>
        /// Two lists that UpdateSelection swaps each frame so that neither has to be reallocated.
        /// </summary>
        List<Selection> _previousSelections = new List<Selection>();
        List<Selection> _currentSelections = new List<Selection>();

        /// <summary>
        /// Scratch buffers for the non-allocating physics queries; they start at 25 entries, double
        /// when a query fills them, and never shrink.
        /// </summary>
        RaycastHit[] _raycastTemp = new RaycastHit[25];
        Collider[] _colliderTemp = new Collider[25];

        /// <summary>
        /// Until its subject first emits, each property's Value is the type's default, so
        /// IsConnected reads false before any model is found.
        /// </summary>
        public VrControllerHandler()
        {
            IsConnectedStream = new ReadOnlyReactiveProperty<bool>(_isConnectedSubject);
            MenuPressStream = new ReadOnlyReactiveProperty<bool>(_menuPressSubject);
            GripPressStream = new ReadOnlyReactiveProperty<bool>(_gripPressSubject);
            TriggerPressStream = new ReadOnlyReactiveProperty<bool>(_triggerPressSubject);
            TriggerTouchStream = new ReadOnlyReactiveProperty<bool>(_triggerTouchSubject);
            TriggerValueStream = new ReadOnlyReactiveProperty<float>(_triggerValueSubject);
            TrackpadPressStream = new ReadOnlyReactiveProperty<bool>(_trackpadPressSubject);
            TrackpadPressLeftStream = new ReadOnlyReactiveProperty<bool>(_trackpadPressLeftSubject);
            TrackpadPressRightStream = new ReadOnlyReactiveProperty<bool>(_trackpadPressRightSubject);
            TrackpadPressTopStream = new ReadOnlyReactiveProperty<bool>(_trackpadPressTopSubject);
            TrackpadPressBottomStream = new ReadOnlyReactiveProperty<bool>(_trackpadPressBottomSubject);
            TrackpadTouchLeftStream = new ReadOnlyReactiveProperty<bool>(_trackpadTouchLeftSubject);
            TrackpadTouchRightStream = new ReadOnlyReactiveProperty<bool>(_trackpadTouchRightSubject);
            TrackpadTouchTopStream = new ReadOnlyReactiveProperty<bool>(_trackpadTouchTopSubject);
            TrackpadTouchBottomStream = new ReadOnlyReactiveProperty<bool>(_trackpadTouchBottomSubject);
            TrackpadTouchStream = new ReadOnlyReactiveProperty<bool>(_trackpadTouchSubject);
            TrackpadValueStream = new ReadOnlyReactiveProperty<Vector2>(_trackpadValueSubject);
            ThumbstickTouchStream = new ReadOnlyReactiveProperty<bool>(_thumbstickTouchSubject);
            ThumbstickValueStream = new ReadOnlyReactiveProperty<Vector2>(_thumbstickValueSubject);
        }

        /// <summary>
        /// Asks VRTK for the tracked device index behind the events object, reporting 0 as -1; the
        /// result feeds SteamVR_Controller.Input for the OpenVR haptics and thumbstick.
        /// </summary>
        public int Index
        {
            get
            {
                var index = VRTK_DeviceFinder.GetControllerIndex(_events.gameObject);
                return index == 0 ? -1 : (int)index;
            }
        }

        public bool IsConnected
        {
            get { return IsConnectedStream.Value; }
        }

        public bool IsVisible
        {
            get { return IsVisibleStream.Value; }
            // Setting this only marks visibility dirty through Awake's subscription; renderers
            // change on the next Update that has a model.
            set { IsVisibleStream.Value = value; }
        }

        public GameObject Model
        {
            get { return _model; }
        }

        public VRTK_ControllerEvents Events
        {
            get { return _events; }
        }

        public List<Selector> Selectors
        {
            get { return _selectors; }
        }

        public SelectionTypes SelectionType
        {
            get { return SelectionTypeStream.Value; }
            // A new value takes effect on the next UpdateSelection.
            set { SelectionTypeStream.Value = value; }
        }

        public Color Color
        {
            get { return ColorStream.Value; }
            // Setting this marks color dirty through Awake's subscription, and every material is
            // recolored on the next Update that has a model.
            set { ColorStream.Value = value; }
        }

        public List<Selection> PreviousSelections
        {
            // The same list instance alternates between previous and current each frame and is
            // cleared when it becomes current again, so copy the contents rather than keeping the
            // list.
            get { return _previousSelections; }
        }

        public List<Selection> CurrentSelections
        {
            get { return _currentSelections; }
        }

        public ControllerInput CurrentInputs
        {
            // Snapshots are structs, so these getters return copies.
            get { return _currentInputs; }
        }

        public ControllerInput PreviousInputs
        {
            get { return _previousInputs; }
        }

        // Menu button
        public bool MenuPress
        {
            get { return _currentInputs.MenuPressed; }
        }

        public bool MenuPressDown
        {
            // Down is true only on the first frame pressed, Up only on the first frame released,
            // and Held on every frame where both snapshots are pressed; the other buttons below
            // follow the same pattern.
            get { return _currentInputs.MenuPressed && !_previousInputs.MenuPressed; }
        }

        public bool MenuPressUp
        {
            get { return !_currentInputs.MenuPressed && _previousInputs.MenuPressed; }
        }

        public bool MenuPressHeld
        {
            get { return _currentInputs.MenuPressed && _previousInputs.MenuPressed; }
        }

        // Grip button
        public bool GripPress
        {
            get { return _currentInputs.GripPressed; }
        }

        public bool GripPressDown
        {
            get { return _currentInputs.GripPressed && !_previousInputs.GripPressed; }
        }

        public bool GripPressUp
        {
            get { return !_currentInputs.GripPressed && _previousInputs.GripPressed; }
        }

        public bool GripPressHeld
        {
            get { return _currentInputs.GripPressed && _previousInputs.GripPressed; }
        }

        // Trigger
        public bool TriggerPress
        {
            get { return _currentInputs.TriggerPressed; }
        }

        public bool TriggerPressDown
        {
            get { return _currentInputs.TriggerPressed && !_previousInputs.TriggerPressed; }
        }

        public bool TriggerPressUp
        {
            get { return !_currentInputs.TriggerPressed && _previousInputs.TriggerPressed; }
        }

        public bool TriggerPressHeld
        {
            get { return _currentInputs.TriggerPressed && _previousInputs.TriggerPressed; }
        }

        // Trigger Touch
        public bool TriggerTouch
        {
            get { return _currentInputs.TriggerTouched; }
        }

        public bool TriggerTouchDown
        {
            get { return _currentInputs.TriggerTouched && !_previousInputs.TriggerTouched; }
        }

        public bool TriggerTouchUp
        {
            get { return !_currentInputs.TriggerTouched && _previousInputs.TriggerTouched; }
        }

        public bool TriggerTouchHeld
        {
            get { return _currentInputs.TriggerTouched && _previousInputs.TriggerTouched; }
        }

        // Trigger Value
        public float TriggerValue
        {
            get { return _currentInputs.TriggerValue; }
        }

        // Trigger Delta
        public float TriggerDelta
        {
            // Change since the previous snapshot: pulling from 0.2 to 0.7 in one frame gives 0.5,
            // and releasing gives negative values.
            get { return _currentInputs.TriggerValue - _previousInputs.TriggerValue; }
        }

        // Trackpad Press
        public bool TrackpadPress
        {
            get { return _currentInputs.TrackpadPressed; }
        }

        public bool TrackpadPressDown
        {
            get { return _currentInputs.TrackpadPressed && !_previousInputs.TrackpadPressed; }
        }

        public bool TrackpadPressUp
        {
            get { return !_currentInputs.TrackpadPressed && _previousInputs.TrackpadPressed; }
        }

        public bool TrackpadPressHeld
        {
            get { return _currentInputs.TrackpadPressed && _previousInputs.TrackpadPressed; }
        }

        // Trackpad PressLeft
        public bool TrackpadPressLeft
        {
            // A directional press needs the pad pressed and the angle within 45 degrees of the
            // direction (180 left, 0 right, 90 top, 270 bottom). At (-1, 0) Atan2 gives 180, so
            // only left holds. At (1, 1) the angle is 45, exactly 45 from both right and top, and
            // the strict check rejects both.
            get { return _currentInputs.TrackpadPressed && _currentInputs.CheckAngle(180.0f, 45.0f); }
        }

        public bool TrackpadPressLeftDown
        {
            // Also true when the pad stays pressed and the thumb slides into this sector from
            // another one, because the previous snapshot then fails the angle check.
            get { return _currentInputs.TrackpadPressed && _currentInputs.CheckAngle(180.0f, 45.0f) && (!_previousInputs.TrackpadPressed || !_previousInputs.CheckAngle(180.0f, 45.0f)); }
        }

        public bool TrackpadPressLeftUp
        {
            // Mirrors Down: true on the frame the press ends, or the thumb leaves the sector while
            // still pressed, provided the previous frame was pressed inside it.
            get { return (!_currentInputs.TrackpadPressed || !_currentInputs.CheckAngle(180.0f, 45.0f)) && _previousInputs.TrackpadPressed && _previousInputs.CheckAngle(180.0f, 45.0f); }
        }

        public bool TrackpadPressLeftHeld
        {
            get { return _currentInputs.TrackpadPressed && _currentInputs.CheckAngle(180.0f, 45.0f) && _previousInputs.TrackpadPressed && _previousInputs.CheckAngle(180.0f, 45.0f); }
        }

        // Trackpad PressRight
        public bool TrackpadPressRight
        {
            get { return _currentInputs.TrackpadPressed && _currentInputs.CheckAngle(0.0f, 45.0f); }
        }

        public bool TrackpadPressRightDown
        {
            get { return _currentInputs.TrackpadPressed && _currentInputs.CheckAngle(0.0f, 45.0f) && (!_previousInputs.TrackpadPressed || !_previousInputs.CheckAngle(0.0f, 45.0f)); }
        }

        public bool TrackpadPressRightUp
        {
            get { return (!_currentInputs.TrackpadPressed || !_currentInputs.CheckAngle(0.0f, 45.0f)) && _previousInputs.TrackpadPressed && _previousInputs.CheckAngle(0.0f, 45.0f); }
        }

        public bool TrackpadPressRightHeld
        {
            get { return _currentInputs.TrackpadPressed && _currentInputs.CheckAngle(0.0f, 45.0f) && _previousInputs.TrackpadPressed && _previousInputs.CheckAngle(0.0f, 45.0f); }
        }

        // Trackpad PressTop
        public bool TrackpadPressTop
        {
            get { return _currentInputs.TrackpadPressed && _currentInputs.CheckAngle(90.0f, 45.0f); }
        }

        public bool TrackpadPressTopDown
        {
            get { return _currentInputs.TrackpadPressed && _currentInputs.CheckAngle(90.0f, 45.0f) && (!_previousInputs.TrackpadPressed || !_previousInputs.CheckAngle(90.0f, 45.0f)); }
        }

        public bool TrackpadPressTopUp
        {
            get { return (!_currentInputs.TrackpadPressed || !_currentInputs.CheckAngle(90.0f, 45.0f)) && _previousInputs.TrackpadPressed && _previousInputs.CheckAngle(90.0f, 45.0f); }
        }

        public bool TrackpadPressTopHeld
        {
            get { return _currentInputs.TrackpadPressed && _currentInputs.CheckAngle(90.0f, 45.0f) && _previousInputs.TrackpadPressed && _previousInputs.CheckAngle(90.0f, 45.0f); }
        }

        // Trackpad PressBottom
        public bool TrackpadPressBottom
        {
            // 270 matches the Atan2 result of -90 for a downward thumb, because DeltaAngle(-90,
            // 270) is 0.
            get { return _currentInputs.TrackpadPressed && _currentInputs.CheckAngle(270.0f, 45.0f); }
        }

        public bool TrackpadPressBottomDown
        {
            get { return _currentInputs.TrackpadPressed && _currentInputs.CheckAngle(270.0f, 45.0f) && (!_previousInputs.TrackpadPressed || !_previousInputs.CheckAngle(270.0f, 45.0f)); }
        }

        public bool TrackpadPressBottomUp
        {
            get { return (!_currentInputs.TrackpadPressed || !_currentInputs.CheckAngle(270.0f, 45.0f)) && _previousInputs.TrackpadPressed && _previousInputs.CheckAngle(270.0f, 45.0f); }
        }

        public bool TrackpadPressBottomHeld
        {
            get { return _currentInputs.TrackpadPressed && _currentInputs.CheckAngle(270.0f, 45.0f) && _previousInputs.TrackpadPressed && _previousInputs.CheckAngle(270.0f, 45.0f); }
        }

        // Trackpad Touch
        public bool TrackpadTouch
        {
            get { return _currentInputs.TrackpadTouched; }
        }

        public bool TrackpadTouchDown
        {
            get { return _currentInputs.TrackpadTouched && !_previousInputs.TrackpadTouched; }
        }

        public bool TrackpadTouchUp
        {
            get { return !_currentInputs.TrackpadTouched && _previousInputs.TrackpadTouched; }
        }

        public bool TrackpadTouchHeld
        {
            get { return _currentInputs.TrackpadTouched && _previousInputs.TrackpadTouched; }
        }

        // Trackpad Value
        public Vector2 TrackpadValue
        {
            get { return _currentInputs.TrackpadValue; }
        }

        // Trackpad Delta
        public Vector2 TrackpadDelta
        {
            get { return _currentInputs.TrackpadValue - _previousInputs.TrackpadValue; }
        }

        // Trackpad Angle
        public float TrackpadAngle
        {
            get { return _currentInputs.TrackpadAngle; }
        }

        public float TrackpadAngleDelta
        {
            // Plain subtraction without wrapping: moving from 170 to -170 across the left edge
            // gives -340.
            get { return _currentInputs.TrackpadAngle - _previousInputs.TrackpadAngle; }
        }

        // Trackpad TouchLeft
        public bool TrackpadTouchLeft
        {
            // The touch directions test only the angle and not whether the pad is touched, so they
            // follow whatever axis value VRTK last reported.
            get { return _currentInputs.CheckAngle(180.0f, 45.0f); }
        }

        // Trackpad TouchRight
        public bool TrackpadTouchRight
        {
            get { return _currentInputs.CheckAngle(0.0f, 45.0f); }
        }

        // Trackpad TouchTop
        public bool TrackpadTouchTop
        {
            get { return _currentInputs.CheckAngle(90.0f, 45.0f); }
        }

        // Trackpad TouchBottom
        public bool TrackpadTouchBottom
        {
            get { return _currentInputs.CheckAngle(270.0f, 45.0f); }
        }

        // Thumbstick Touch
        public bool ThumbstickTouch
        {
            // Comes from the deadzone test in UpdateInputs, not from a touch sensor.
            get { return _currentInputs.ThumbstickTouched; }
        }

        public bool ThumbstickTouchDown
        {
            get {  return _currentInputs.ThumbstickTouched && !_previousInputs.ThumbstickTouched; }
        }

        public bool ThumbstickTouchUp
        {
            get { return !_currentInputs.ThumbstickTouched && _previousInputs.ThumbstickTouched; }
        }

        public bool ThumbstickTouchHeld
        {
            get { return _currentInputs.ThumbstickTouched && _previousInputs.ThumbstickTouched; }
        }

        // Thumbstick Value
        public Vector2 ThumbstickValue
        {
            get { return _currentInputs.ThumbstickValue; }
        }

        // Thumbstick Delta
        public Vector2 ThumbstickDelta
        {
            // Change of the thumbstick vector between the last two snapshots.
            get { return _currentInputs.ThumbstickValue - _previousInputs.ThumbstickValue; }
        }

        /// <summary>
        /// The hand argument matters only on the Oculus path; the OpenVR path pulses the device at
        /// Index, which is this handler's own controller.
        /// </summary>
        public void TriggerHapticPulse(VrControllerHand hand, float duration, float frequency = 0.4f, float amplitude = 0.4f)
        {
            // Oculus vibration runs as a coroutine that switches the motor off after a delay.
            // OpenVR takes the length in microseconds as a ushort, so 0.01 s gives 10000 and a
            // pulse past 0.065 s is held at the longest. Other devices get no pulse.
            if (IsOculusHeadSet())
            {
                // Oculus doesn't support duration so we do it manually here
                _asyncProcessor.Process(TriggerHapticPulseCoroutine(hand, duration, frequency, amplitude));
            }
            else if (XRSettings.loadedDeviceName == "OpenVR")
            {
                // We use EVRButtonID.k_EButton_SteamVR_Touchpad here but I think EVRButtonID.k_EButton_Axis0 has the same effect
                SteamVR_Controller.Input(Index).TriggerHapticPulse((ushort)Mathf.Min(duration * 1000000.0f, ushort.MaxValue), EVRButtonId.k_EButton_SteamVR_Touchpad);
            }
        }

        /// <summary>
        /// Turns vibration on for the chosen Touch controller, waits half of duration, then sets
        /// frequency and amplitude to zero; for a hand other than Left or Right it does nothing.
        /// </summary>
        IEnumerator TriggerHapticPulseCoroutine(VrControllerHand hand, float duration, float frequency, float amplitude)
        {
            if (hand == VrControllerHand.Left)
            {
                OVRInput.SetControllerVibration(frequency, amplitude, OVRInput.Controller.LTouch);
                yield return new WaitForSeconds(duration * 0.5f);
                OVRInput.SetControllerVibration(0.0f, 0.0f, OVRInput.Controller.LTouch);
            }
            else if (hand == VrControllerHand.Right)
            {
                OVRInput.SetControllerVibration(frequency, amplitude, OVRInput.Controller.RTouch);
                yield return new WaitForSeconds(duration * 0.5f);
                OVRInput.SetControllerVibration(0.0f, 0.0f, OVRInput.Controller.RTouch);
            }
        }

        // Note: this doesn't work great for Steam VR controllers (because we measure this over 50ms)
        // So instead there, prefer to read velocity from SteamVR_TrackedObject instead
        public Vector3 Velocity
        {
            // Finite difference of the last two snapshot positions over their wall-clock gap: a
            // move of 0.01 m over 0.01 s gives 1 m/s along that axis.
            get
            {
                var delta = _currentInputs.Position - _previousInputs.Position;
                var elapsed = (_currentInputs.Time - _previousInputs.Time).TotalSeconds;
                return delta / (float)elapsed;
            }
        }

        public VrControllerStateHandlerBase CurrentHandler
        {
            // Scans StateGameObjects on each read, mapping every entry's name through
            // VrControllerState.GetFromName, and returns null when no entry matches the active
            // state.
            get
            {
                var current = StateGameObjects
                    .Where(o => VrControllerState.GetFromName(o.State) == _controllerstate).FirstOrDefault();
                
                return current == null ? null : current.StateObject;
            }
        }

        /// <summary>
        /// Returns the first handler assignable to T regardless of the active state, or null when
        /// none is.
        /// </summary>
        public T GetStateHandler<T>()
            where T : VrControllerStateHandlerBase
        {
            foreach (var stateObj in StateGameObjects)
            {
                if (stateObj.StateObject is T)
                {
                    return (T)stateObj.StateObject;
                }
            }

            return default(T);
        }

        /// <summary>
        /// The state must be stored before CurrentHandler is read, because that lookup uses it.
        /// Every entry is detached first, so the chosen handler is detached and then attached
        /// again.
        /// </summary>
        public void ShowStateObject(VrControllerState state)
        {
            _controllerstate = state;
            HideAllStateObjects();

            if (CurrentHandler != null)
            {
                CurrentHandler.Attach();
            }
        }

        /// <summary>
        /// A repeated name replaces the earlier texture; the skin pass runs on the next Update that
        /// has a model.
        /// </summary>
        public void AddSkin(string name, Texture2D texture)
        {
            _skins[name] = texture;
            _isSkinDirty = true;
        }

        public bool IsHighlighted(VrControllerAttachPoint attach)
        {
            return _highlights.Contains(attach);
        }

        public void ClearHighlights()
        {
            _highlights.Clear();
        }

        /// <summary>
        /// Because a set is used, adding twice or removing an absent point has no further effect.
        /// </summary>
        public void SetIsHighlighted(VrControllerAttachPoint attach, bool value)
        {
            if (value)
            {
                _highlights.Add(attach);
            }
            else
            {
                _highlights.Remove(attach);
            }
        }

        public bool HasAttachObject(VrControllerAttachPoint attach)
        {
            return _attachPoints.TryGetValue(attach) != null;
        }

        /// <summary>
        /// Returns null when the current model has no such point.
        /// </summary>
        public GameObject GetAttachObject(VrControllerAttachPoint attach)
        {
            GameObject obj;
            _attachPoints.TryGetValue(attach, out obj);
            return obj;
        }

        /// <summary>
        /// When the point is missing it logs an error and falls back to this handler's own
        /// transform, so callers always receive a non-null transform.
        /// </summary>
        public Transform GetAttachTransform(VrControllerAttachPoint attach)
        {
            GameObject obj;
            _attachPoints.TryGetValue(attach, out obj);

            if (obj == null)
            {
                Log.Error("No attach point {0} defined for controller model {1}", attach, "UNKNOWN");
                return transform;
            }

            return obj == null ? null : obj.transform;
        }

        /// <summary>
        /// Returns the parent of the attach transform. With an attach grandchild present, that is
        /// the named attach-point child. With the fallback, it is whatever object parents this
        /// handler.
        /// </summary>
        public GameObject GetAttachParentObject(VrControllerAttachPoint attach)
        {
            var transform = GetAttachTransform(attach);
            return transform == null ? null : transform.parent.gameObject;
        }

        public bool IsSamsungHeadSet()
        {
            // Case-insensitive substring test on the XR device model string.
            return XRDevice.model.CaseInsensitiveContains("Samsung");
        }

        public bool IsViveHeadSet()
        {
            return VRTK_DeviceFinder.GetHeadsetType(true) == VRTK_DeviceFinder.Headsets.Vive;
        }

        public bool IsOculusHeadSet()
        {
            // Compares the loaded XR device name, the same string that UpdateInputs and the
            // haptics switch on.
            return XRSettings.loadedDeviceName == "Oculus";
        }

        protected virtual void Awake()
        {
            // Awake only wires this handler; the first state snapshot waits for Update.
            _events = GetComponent<VRTK_ControllerEvents>();
            Assert.IsNotNull(_events, "Can't find VRTK Events for Controller.");
            // ReactiveProperty emits its current value on subscribe, so both flags are set at
            // once; the subscriptions are tied to this GameObject's lifetime.
            IsVisibleStream.Subscribe(_ => _isVisibleDirty = true).AddToGameObject(this);
            ColorStream.Subscribe(_ => _isColorDirty = true).AddToGameObject(this);
        }

        /// <summary>
        /// Maps each direct child of the model whose name parses case-insensitively as a
        /// VrControllerAttachPoint. The map entry is that child's attach grandchild, or the child
        /// itself with an error when the grandchild is missing. A second child with the same parsed
        /// value is logged and ignored, and names that don't parse only give a warning.
        /// </summary>
        private void UpdateAttachPoints()
        {
            // Cleared first so that a model swap or removal leaves no stale entries.
            _attachPoints.Clear();

            if (_model != null)
            {
                var modelTransform = _model.transform;
                for (var i = 0; i < modelTransform.childCount; i++)
                {
                    var attachPointTransform = _model.transform.GetChild(i);
                    var attachPointName = attachPointTransform.name;
                    VrControllerAttachPoint attachPoint;
                    if (Enum.TryParse(attachPointName, true, out attachPoint))
                    {
                        if (_attachPoints.ContainsKey(attachPoint))
                        {
                            Log.Error("Multiple attach points found named '{0}' defined for controller model '{1}'", attachPoint, "UNKNOWN");
                        }
                        else
                        {
                            // Find looks only among the direct children of the attach-point child.
                            var child = attachPointTransform.Find(_attachPointGameObjectName);

                            if (child == null)
                            {
                                Log.Error("Attach point '{0}' does not have a child game object named '{1}' to be used as the attach point".Fmt(attachPointName, _attachPointGameObjectName));
                                _attachPoints.Add(attachPoint, attachPointTransform.gameObject);
                            }
                            else
                            {
                                _attachPoints.Add(attachPoint, child.gameObject);
                            }
                        }
                    }
                    else
                    {
                        Log.Warn("Controller model contains unknown attach point '{0}'", attachPointName);
                    }
                }
            }
        }

        /// <summary>
        /// Returns early until VRTK has a loaded SDK setup. Model tracking then runs in two steps:
        /// the first drops the old model when the alias object differs or a cached renderer was
        /// destroyed, and the second adopts a non-null new one. A swap from one model to another in
        /// the same frame therefore emits false and then true on the connection stream.
        /// </summary>
        protected virtual void Update()
        {
            if (VRTK_SDKManager.instance.loadedSetup == null)
            {
                return;
            }
            
            var model = VRTK_DeviceFinder.GetModelAliasController(_events.gameObject);

            // A destroyed renderer compares equal to null in Unity, which forces a rebuild even
            // when the alias object is unchanged; the same model is then dropped and adopted again
            // with fresh renderers.
            var modelChanged = model != _model || _controllerRenderers.Any(cur => cur == null);

            if (_model != null && modelChanged)
            {
                // Clearing _model before UpdateAttachPoints makes that call empty the attach map.
                _model = null;
                _controllerRenderers.Clear();
                UpdateAttachPoints();
                _isConnectedSubject.OnNext(false);
            }

            // Adopting a model marks all three visual passes dirty, so the new renderers get the
            // current visibility, skin and color.
            if (_model == null && modelChanged && model != null)
            {
                _model = model;
                _model.GetComponentsInChildren<MeshRenderer>(_controllerRenderers);
                UpdateAttachPoints();
                _isConnectedSubject.OnNext(true);

                _isVisibleDirty = true;
                _isColorDirty = true;
                _isSkinDirty = true;
            }

            // Order matters here. Inputs must be snapshotted before selection and events read
            // them, and selections must be rebuilt before UpdateEvents compares them with last
            // frame's.
            UpdateInputs();
            UpdateSelection();
            UpdateEvents();

            // Update model color, texture and other visual effects

            if (_isVisibleDirty && _model != null)
            {
                // Every cached renderer is switched to match IsVisible; the model's other
                // components are left alone.
                foreach (var renderer in _controllerRenderers)
                {
                    renderer.enabled = IsVisible;
                }

                _isVisibleDirty = false;
            }

            // Only SteamVR render models are skinned. Each skin name found inside the render model
            // name puts its texture on every material, so with several matches the last one
            // enumerated wins. The flag clears even when nothing matched.
            if (_isSkinDirty && _model != null)
            {
                var steamVrRenderModel = _model.GetComponent<SteamVR_RenderModel>();

                if (steamVrRenderModel != null && !String.IsNullOrEmpty(steamVrRenderModel.renderModelName))
                {
                    // This is how SteamVR determines the model to load
                    // You an see in SteamVR_RenderModel.cs that renderModelName is based on the game object's resourceName
                    foreach (string skinname in _skins.Keys)
                    {
                        if (steamVrRenderModel.renderModelName.Contains(skinname))
                        {
                            var texture = _skins[skinname];

                            foreach (var renderer in _controllerRenderers)
                            {
                                foreach (var mat in renderer.materials)
                                {
                                    mat.mainTexture = texture;
                                }
                            }
                        }
                    }
                }

                _isSkinDirty = false;
            }

            if (_isColorDirty && _model != null)
            {
                // Sets the color of every material on every cached renderer to the current Color.
                foreach (var renderer in _controllerRenderers)
                {
                    foreach (var mat in renderer.materials)
                    {
                        mat.color = Color;
                    }
                }

                _isColorDirty = false;
            }
        }

        private void ControllerConnectionChanged(object sender, ControllerInteractionEventArgs args)
        {
            _isSkinDirty = true;
            _isVisibleDirty = true;
            _isColorDirty = true;
        }

        /// <summary>
        /// Detaches every entry, whatever the active state.
        /// </summary>
        private void HideAllStateObjects()
        {
            foreach (var state in StateGameObjects)
            {
                state.StateObject.Detach();
            }
        }

        /// <summary>
        /// Copies the current snapshot into the previous one before overwriting it, which gives all
        /// the Down, Up, Held and Delta properties their meaning. The thumbstick is read only while
        /// connected, through SteamVR axis 2 on OpenVR or the Hand's Touch primary thumbstick on
        /// Oculus; otherwise it stays zero.
        /// </summary>
        private void UpdateInputs()
        {
            _previousInputs = _currentInputs;

            var thumbstickValue = Vector2.zero;
            var rawTrackpad = _events.GetTouchpadAxis();
            var rawTrigger = _events.GetTriggerAxis();

            if (IsConnected)
            {
                if (XRSettings.loadedDeviceName == "OpenVR")
                {
                    thumbstickValue = SteamVR_Controller.Input(Index).GetAxis(EVRButtonId.k_EButton_Axis2);
                }
                else if (XRSettings.loadedDeviceName == "Oculus")
                {
                    if (Hand == VrControllerHand.Left)
                    {
                        thumbstickValue = OVRInput.Get(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.LTouch);
                    }
                    else if (Hand == VrControllerHand.Right)
                    {
                        thumbstickValue = OVRInput.Get(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.RTouch);
                    }
                }
            }

            // Wall-clock time, used only by Velocity.
            _currentInputs.Time = DateTime.Now;
            _currentInputs.Position = transform.position;
            _currentInputs.Rotation = transform.rotation;
            // The menu button is read from VRTK's button two.
            _currentInputs.MenuPressed = _events.buttonTwoPressed;
            _currentInputs.GripPressed = _events.gripPressed;
            // Pressed when the analog trigger exceeds 0.5; a value of exactly 0.5 does not count
            // as pressed.
            _currentInputs.TriggerPressed = rawTrigger > 0.5f;
            _currentInputs.TrackpadPressed = _events.touchpadPressed;
            _currentInputs.MenuTouched = _events.buttonTwoTouched;
            _currentInputs.GripTouched = _events.gripTouched;
            _currentInputs.TriggerTouched = _events.triggerTouched;
            _currentInputs.TrackpadTouched = _events.touchpadTouched;
            _currentInputs.ThumbstickTouched = thumbstickValue.sqrMagnitude > _thumbstickDeadzone * _thumbstickDeadzone;
            _currentInputs.MenuValue = _events.buttonTwoPressed ? 0.0f : 1.0f;
            _currentInputs.GripValue = _events.GetGripAxis();
            _currentInputs.TriggerValue = rawTrigger;
            _currentInputs.TrackpadValue = rawTrackpad;
            _currentInputs.ThumbstickValue = thumbstickValue;
            // Atan2 yields degrees from -180 to 180, measured counter-clockwise from the right:
            // (0, 1) gives 90 and (0, -1) gives -90, which CheckAngle treats as 270.
            _currentInputs.TrackpadAngle = Mathf.Rad2Deg * Mathf.Atan2(rawTrackpad.y, rawTrackpad.x);
        }

        /// <summary>
        /// Swaps the lists so last frame's results become previous, then clears and refills
        /// current. The selector kind and the handler's SelectionType combine as a filter. With the
        /// handler on Touch, a Raycast selector is skipped, while an All selector still runs both
        /// queries; a Disabled selector, as left by Reset, adds nothing.
        /// </summary>
        private void UpdateSelection()
        {
            var swappingList = _previousSelections;
            _previousSelections = _currentSelections;
            _currentSelections = swappingList;

            _currentSelections.Clear();

            // Returning here leaves current empty, so if last frame had selections, UpdateEvents
            // reports a change.
            if (SelectionType == SelectionTypes.Disabled)
            {
                return;
            }

            var useTouchSelect = SelectionType == SelectionTypes.Touch || SelectionType == SelectionTypes.All;
            var useRaycastSelect = SelectionType == SelectionTypes.Raycast || SelectionType == SelectionTypes.All;

            foreach (var selector in _selectors)
            {
                if (selector.SelectionType == SelectionTypes.Touch && useTouchSelect)
                {
                    AddColliderSelection(selector);
                }

                if (selector.SelectionType == SelectionTypes.Raycast && useRaycastSelect)
                {
                    AddRaycastSelection(selector);
                }

                if (selector.SelectionType == SelectionTypes.All)
                {
                    AddColliderSelection(selector);
                    AddRaycastSelection(selector);
                }
            }

            // Sort by distance
            _currentSelections.Sort(SelectionComparer.Instance);
        }

        private void UpdateEvents()
        {
            // Every input goes into its subject on each frame, whether or not it changed since the
            // last one.
            _menuPressSubject.OnNext(MenuPress);
            _gripPressSubject.OnNext(GripPress);
            _triggerPressSubject.OnNext(TriggerPress);
            _triggerTouchSubject.OnNext(TriggerTouch);
            _triggerValueSubject.OnNext(TriggerValue);
            _trackpadPressSubject.OnNext(TrackpadPress);
            _trackpadPressLeftSubject.OnNext(TrackpadPressLeft);
            _trackpadPressRightSubject.OnNext(TrackpadPressRight);
            _trackpadPressTopSubject.OnNext(TrackpadPressTop);
            _trackpadPressBottomSubject.OnNext(TrackpadPressBottom);
            _trackpadTouchLeftSubject.OnNext(TrackpadTouchLeft);
            _trackpadTouchRightSubject.OnNext(TrackpadTouchRight);
            _trackpadTouchTopSubject.OnNext(TrackpadTouchTop);
            _trackpadTouchBottomSubject.OnNext(TrackpadTouchBottom);
            _trackpadTouchSubject.OnNext(TrackpadTouch);
            _trackpadValueSubject.OnNext(TrackpadValue);
            _thumbstickTouchSubject.OnNext(ThumbstickTouch);
            _thumbstickValueSubject.OnNext(ThumbstickValue);

            // Selections are compared by position. Since both lists are sorted, the same objects
            // at swapped distances count as a change, while a moved hit point on the same object
            // does not.
            bool selectionChanged = false;

            if (_currentSelections.Count != _previousSelections.Count)
            {
                selectionChanged = true;
            }
            else
            {
                for (int i = 0; i < _currentSelections.Count; i++)
                {
                    if (_currentSelections[i].Selected != _previousSelections[i].Selected)
                    {
                        selectionChanged = true;
                        break;
                    }
                }
            }

            if (selectionChanged)
            {
                SelectionChangedStream.OnNext(Unit.Default);
            }

            if (_currentSelections.Count > 0)
            {
                SelectionUpdatedStream.OnNext(Unit.Default);
            }
        }

        /// <summary>
        /// Casts from the selector's position along its forward axis up to MaxDistance;
        /// RaycastNonAlloc returns hits in no set order, and UpdateSelection sorts them afterwards.
        /// </summary>
        private void AddRaycastSelection(Selector selector)
        {
            var ray = new Ray(selector.Transform.position, selector.Transform.forward);

            // Select pretty much everything except for the layer we use for vr teleport floor stuff
            LayerMask layerMask = default(LayerMask);
            // The value 4 is bit 2, so after the inversion the mask covers every layer except
            // layer 2.
            layerMask.value |= 4;
            layerMask.value = ~layerMask.value;

            // Resize the hits buffer if it's not big enough
            while (true)
            {
                var numHits = Physics.RaycastNonAlloc(ray, _raycastTemp, selector.MaxDistance, layerMask);

                // A full buffer may have dropped hits, so the loop doubles the buffer and casts
                // again (25, then 50, then 100) until the count falls below the length.
                if (numHits < _raycastTemp.Length)
                {
                    for (int i = 0; i < numHits; i++)
                    {
                        // The hit is a struct copy held in a local, so clearing its slot does not
                        // affect it.
                        var hit = _raycastTemp[i];

                        // NOTE: We need to zero out _raycastTemp since otherwise it will hold a reference
                        // to the hit transform
                        // This caused a very tricky mono crash when it was olding a moving transform
                        // it makes sense because for moving transforms the unity side of the equation is
                        // null but the mono object would be garbage collected.  Then it would crash
                        // when accessing the transform again

                        _raycastTemp[i] = _defaultRaycastHit;

                        _currentSelections.Add(new Selection()
                        {
                            Selector = selector,
                            Selected = hit.transform.gameObject,
                            Point = hit.point,
                            Distance = hit.distance,
                        });
                    }
                    break;
                }

                _raycastTemp = new RaycastHit[_raycastTemp.Length * 2];
            }
        }

        /// <summary>
        /// Queries an oriented box placed at the selector's CenterOffset with its HalfExtents,
        /// across all layers since no mask is passed. Distances are measured from the center of the
        /// box's front face, the same point GetTipPosition returns, so objects at the tip sort
        /// first.
        /// </summary>
        private void AddColliderSelection(Selector selector)
        {
            var rotation = selector.Transform.rotation;
            var center = selector.Transform.TransformPoint(selector.CenterOffset);
            var refPoint = center + rotation * new Vector3(0, 0, selector.HalfExtents.z);

            // Resize the hits buffer if it's not big enough
            while (true)
            {
                var numHits = Physics.OverlapBoxNonAlloc(
                    center, selector.HalfExtents, _colliderTemp, rotation);

                // Same rule as the raycast loop: a full collider buffer is doubled and the overlap
                // run again.
                if (numHits < _colliderTemp.Length)
                {
                    for (int i = 0; i < numHits; i++)
                    {
                        // The collider reference is held in a local before its slot is cleared.
                        var hit = _colliderTemp[i];

                        // NOTE: We need to zero out _raycastTemp since otherwise it will hold a reference
                        // to the hit transform
                        // This caused a very tricky mono crash when it was olding a moving transform
                        // it makes sense because for moving transforms the unity side of the equation is
                        // null but the mono object would be garbage collected.  Then it would crash
                        // when accessing the transform again

                        _colliderTemp[i] = null;

                        Vector3 closestPoint;
                        float distance;

                        // Non-convex mesh colliders use the nearest point on their world bounding
                        // box, so their distance can be shorter than the distance to the real
                        // surface, and a tip inside that box gives a distance of 0.
                        var meshCollider = hit as MeshCollider;

                        // Our approach differs here for mesh selection because ClosestPoint only works for convex colliders
                        if (meshCollider != null && !meshCollider.convex)
                        {
                            closestPoint = hit.ClosestPointOnBounds(refPoint);
                            distance = Vector3.Distance(closestPoint, refPoint);
                        }
                        else
                        {
                            closestPoint = hit.ClosestPoint(refPoint);
                            distance = Vector3.Distance(closestPoint, refPoint);
                        }

                        _currentSelections.Add(new Selection()
                        {
                            Selector = selector,
                            Selected = hit.gameObject,
                            Point = closestPoint,
                            Distance = distance,
                        });
                    }
                    break;
                }

                _colliderTemp = new Collider[_colliderTemp.Length * 2];
            }
        }

        /// <summary>
        /// One hit from one selector; Selector holds a copy of the struct as it was when the hit
        /// was made.
        /// </summary>
        public struct Selection
        {
            public Selector Selector;
            public GameObject Selected;
            public Vector3 Point;
            public float Distance;
        }

        /// <summary>
        /// Serves both as the handler's filter and as each selector's kind; All on a selector means
        /// it runs both the box and the ray query.
        /// </summary>
        public enum SelectionTypes
        {
            Disabled,
            Touch,
            Raycast,
            All,
        }

        /// <summary>
        /// Snapshot of one frame's controller state; Update keeps the current and previous ones.
        /// </summary>
        public struct ControllerInput
        {
            public DateTime Time;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool MenuPressed;
            public bool GripPressed;
            public bool TriggerPressed;
            public bool TrackpadPressed;
            public bool MenuTouched;
            public bool GripTouched;
            public bool TriggerTouched;
            public bool TrackpadTouched;
            public bool ThumbstickTouched;
            public float MenuValue;
            public float GripValue;
            public float TriggerValue;
            public Vector2 TrackpadValue;
            public Vector2 ThumbstickValue;
            public float TrackpadAngle;

            /// <summary>
            /// DeltaAngle gives the shortest signed difference, so wrap-around works: for an angle
            /// of -170 and a target of 180 the difference is 10, inside a 45 limit. The strict
            /// comparison makes each check cover just under 90 degrees.
            /// </summary>
            public bool CheckAngle(float angleToCheckAgainst, float maxDistance)
            {
                return Mathf.Abs(Mathf.DeltaAngle(TrackpadAngle, angleToCheckAgainst)) < maxDistance;
            }
        }

        /// <summary>
        /// Because this is a struct, a copy read from the Selectors list is independent of the
        /// list; assign the changed value back to it.
        /// </summary>
        public struct Selector
        {
            public SelectionTypes SelectionType;
            public Transform Transform;
            public Vector3 CenterOffset;
            public Vector3 HalfExtents;
            public float MaxDistance;

            /// <summary>
            /// Leaves CenterOffset and HalfExtents unchanged.
            /// </summary>
            public void SetupRay(Transform transform, float maxDistance)
            {
                SelectionType = SelectionTypes.Raycast;
                Transform = transform;
                MaxDistance = maxDistance;
            }

            public void SetupTouch(Transform transform, Vector3 centerOffset, Vector3 halfExtents)
            {
                SelectionType = SelectionTypes.Touch;
                Transform = transform;
                CenterOffset = centerOffset;
                HalfExtents = halfExtents;
            }

            /// <summary>
            /// Fills CenterOffset and HalfExtents from the object's render extents through
            /// GameObjectUtil.
            /// </summary>
            public void SetupTouch(GameObject gameObject)
            {
                SelectionType = SelectionTypes.Touch;
                Transform = gameObject.transform;
                GameObjectUtil.MeasureRenderExtents(gameObject, ref CenterOffset, ref HalfExtents);
            }

            /// <summary>
            /// Clears only the type and transform; UpdateSelection skips a Disabled selector, so
            /// the other fields don't matter.
            /// </summary>
            public void Reset()
            {
                SelectionType = SelectionTypes.Disabled;
                Transform = null;
            }

            /// <summary>
            /// Center of the box's front face: CenterOffset in local space, moved forward by
            /// HalfExtents.z along the transform's rotation.
            /// </summary>
            public Vector3 GetTipPosition()
            {
                var rotation = Transform.rotation;
                var center = Transform.TransformPoint(CenterOffset);
                return center + rotation * new Vector3(0, 0, HalfExtents.z);
            }

            /// <summary>
            /// End of the cast ray: MaxDistance along the transform's forward from its position.
            /// </summary>
            public Vector3 GetRayEndPosition()
            {
                return Transform.position + Transform.rotation * new Vector3(0, 0, MaxDistance);
            }

            /// <summary>
            /// Each factory returns a fresh value prepared by the matching Setup method.
            /// </summary>
            public static Selector CreateRay(Transform transform, float maxDistance)
            {
                var selector = new Selector();
                selector.SetupRay(transform, maxDistance);
                return selector;
            }

            public static Selector CreateTouch(Transform transform, Vector3 centerOffset, Vector3 halfExtents)
            {
                var selector = new Selector();
                selector.SetupTouch(transform, centerOffset, halfExtents);
                return selector;
            }

            public static Selector CreateTouch(GameObject gameObject)
            {
                var selector = new Selector();
                selector.SetupTouch(gameObject);
                return selector;
            }
        }

        /// <summary>
        /// Orders selections by ascending Distance; one shared instance avoids allocating a
        /// comparer for each sort.
        /// </summary>
        private class SelectionComparer : IComparer<Selection>
        {
            public static readonly SelectionComparer Instance = new SelectionComparer();

            public int Compare(Selection x, Selection y)
            {
                return Comparer<float>.Default.Compare(x.Distance, y.Distance);
            }
        }
    }
}
