/*
 * Keeps one pair of controller model instances and one set of input-action handlers matched to the
 * detected XR controller platform and the current render pipeline, and republishes controller
 * input as reactive properties and subjects. Device additions and render-pipeline changes only
 * record the new platform or render type and raise a dirty flag. The next Tick then tears down the
 * old models and handlers and rebuilds them from the settings. Lookups prefer an entry for the
 * exact platform and fall back to the Universal entry. Dispose unhooks the device callback and
 * releases whatever the last rebuild created.
 */
using System;
using System.Linq;
using ModestTree.Dalrelor.Xr;
using UniRx;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using UnityEngine.XR.OpenXR.Features.Interactions;
using Zenject;
using IDisposable = System.IDisposable;


namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Subscribers read the public properties and streams; they stay valid across rebuilds because
    /// only the handlers feeding them are swapped, never the subjects or properties themselves.
    /// </summary>
    public class ExplorerXrControllerHandler : DisposableCollectorBase, IInitializable, ITickable
    {
        public Transform LeftControllerRoot => _settings.LeftControllerRoot;

        public Transform RightControllerRoot => _settings.RightControllerRoot;

        public Transform RightControllerInteractPoint => _settings.RightControllerInteractPoint;

        public XRRayInteractor TeleportInteractor => _settings.TeleportInteractor;

        public MgNearFarInteractor RightNearFarInteractor => _settings.RightNearFarInteractor;

        /// <summary>
        /// All start false and change only through the handlers attached in
        /// SetupActionSetSubscriptions, so they read false until the first Tick has built the
        /// subscriptions and input arrives.
        /// </summary>
        public IReactiveProperty<bool> IsLeftControllerTracked => _isLeftControllerTracked;
        public IReactiveProperty<bool> IsRightControllerTracked => _isRightControllerTracked;
        public IReactiveProperty<bool> IsLeftControllerTriggerDown => _isLeftControllerTriggerDown;
        public IReactiveProperty<bool> IsRightControllerTriggerDown => _isRightControllerTriggerDown;
        public IReactiveProperty<bool> IsLeftControllerThumbStickActive => _isLeftControllerThumbStickActive;

        /// <summary>
        /// Emit once per performed trigger press, separately from the held state published by the
        /// IsXTriggerDown properties.
        /// </summary>
        public IObservableRx<Unit> LeftControllerTriggerPressed => _leftControllerTriggerPressed;
        public IObservableRx<Unit> RightControllerTriggerPressed => _rightControllerTriggerPressed;

        public IObservableRx<Unit> OnNextToolStream => _onNextToolStream;
        public IObservableRx<Unit> OnPreviousToolStream => _onPreviousToolStream;

        public IObservableRx<Unit> OnFirstToolStream => _onFirstToolStream;
        public IObservableRx<Unit> OnLastToolStream => _onLastToolStream;

        /// <summary>
        /// Emits true when the left grip action starts and false when it is canceled.
        /// </summary>
        public IObservableRx<bool> OnPushToTalkStream => _onPushToTalkStream;
        
        public IObservableRx<Unit> OnDisplaySettingsStream => _onDisplaySettingsStream;
        
        public IObservableRx<Unit> OnDisplayMenuStream => _onDisplayMenuStream;

        private readonly ReactiveProperty<bool> _isLeftControllerTracked = new ReactiveProperty<bool>(false);
        private readonly ReactiveProperty<bool> _isRightControllerTracked = new ReactiveProperty<bool>(false);
        private readonly ReactiveProperty<bool> _isLeftControllerTriggerDown = new ReactiveProperty<bool>(false);
        private readonly ReactiveProperty<bool> _isRightControllerTriggerDown = new ReactiveProperty<bool>(false);
        private readonly ReactiveProperty<bool> _isLeftControllerThumbStickActive = new ReactiveProperty<bool>(false);

        private readonly Subject _leftControllerTriggerPressed = new Subject();
        private readonly Subject _rightControllerTriggerPressed = new Subject();

        private readonly Subject _onNextToolStream = new Subject();
        private readonly Subject _onPreviousToolStream = new Subject();

        private readonly Subject _onFirstToolStream = new Subject();
        private readonly Subject _onLastToolStream = new Subject();
        
        private readonly Subject<bool> _onPushToTalkStream = new Subject<bool>();
        
        private readonly Subject _onDisplaySettingsStream = new Subject();
        
        private readonly Subject _onDisplayMenuStream = new Subject();
        
        private readonly RenderingPipelineManager _renderingPipelineManager;
        private readonly Settings _settings;

        /// <summary>
        /// Instances created in Setup and owned here; Cleanup destroys them before each rebuild and
        /// on Dispose.
        /// </summary>
        private Transform _rightControllerModel;
        private Transform _leftControllerModel;
        /// <summary>
        /// A non-null value means the handlers in SetupActionSetSubscriptions are attached to this
        /// set; Cleanup relies on it to know which actions to unhook.
        /// </summary>
        private ControllerActionSet _activeActionSet;
        /// <summary>
        /// Starts true so the first Tick builds models and subscriptions even if no device or
        /// render change has been reported yet, using the Universal platform and the default render
        /// type.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// Defaults to Universal because that member is 0; only OnInputDeviceChanged changes it.
        /// </summary>
        private XrPlatform _activePlatform;
        private RenderPipelineType _activeRenderType;

        public ExplorerXrControllerHandler(
            RenderingPipelineManager renderingPipelineManager,
            Settings settings)
        {
            _renderingPipelineManager = renderingPipelineManager;
            _settings = settings;
        }

        public void Initialize()
        {
            // Removed again in Dispose; without that the static InputSystem event would keep
            // calling into a disposed handler.
            InputSystem.onDeviceChange += OnInputDeviceChanged;
            
            // AddTo(this) registers the subscription with the collector base, so base.Dispose ends
            // it.
            _renderingPipelineManager.RenderPipelineChangedStream
              .Subscribe(OnRenderTypeChanged)
              .AddTo(this);
        }

        public override void Dispose()
        {
            // Unhooked first so no device change can set the dirty flag while models and handlers
            // are being released.
            InputSystem.onDeviceChange -= OnInputDeviceChanged;
            
            Cleanup();
            
            base.Dispose();
        }

        /// <summary>
        /// Rebuilds at most once per frame: several device or render changes in one frame set the
        /// same flag and cost one rebuild.
        /// </summary>
        public void Tick()
        {
            if (_dirty)
            {
                // Cleanup must come before Setup; otherwise the old handlers would stay attached
                // and each input would be published twice, and the old model instances would be
                // left under the roots.
                Cleanup();
                Setup();
                
                _dirty = false;
            }
        }
        
        private ControllerActionSet FindControllerActionSet(XrPlatform platform)
        {
            // Returns the first set whose platform matches, so with duplicates the earliest array
            // entry wins; returns null when none matches.
            return _settings.ControllerActionSets.FirstOrDefault(x => x.Platform == platform);
        }

        /// <summary>
        /// Both platform and render type must match; the first such entry in array order is
        /// returned, or null.
        /// </summary>
        private ControllerModelSet FindControllerModelSet(XrPlatform platform, RenderPipelineType renderType)
        {
            foreach (var controllerModel in _settings.ControllersModelSets)
            {
                if (controllerModel.Platform == platform && controllerModel.RenderType == renderType)
                {
                    return controllerModel;
                }
            }

            return null;
        }

        private void Setup()
        {
            // search device specific remapping, old device will be overridden
            ControllerModelSet controllerModelSet = FindControllerModelSet(_activePlatform, _activeRenderType);

            // search again if no device specific remapping
            if (controllerModelSet == null)
            {
                // Falls back to a Universal set for the same render type. The settings must hold a
                // Universal model set for every render type in use, because the prefabs below are
                // read without a null check.
                controllerModelSet = FindControllerModelSet(XrPlatform.Universal, _activeRenderType);
            }

            var controllerModelRight = controllerModelSet.RightControllerPrefab;
            var controllerModelLeft = controllerModelSet.LeftControllerPrefab;

            // Instantiate new controller
            _rightControllerModel   = UnityEngine.Object.Instantiate(controllerModelRight, _settings.RightControllerRoot);
            _leftControllerModel    = UnityEngine.Object.Instantiate(controllerModelLeft, _settings.LeftControllerRoot);

            // Applies each root's layer to its new model and children, so the model does not keep
            // the layer stored in its prefab.
            _rightControllerModel.gameObject.SetLayerRecursively( _settings.RightControllerRoot.gameObject.layer);
            _leftControllerModel.gameObject.SetLayerRecursively( _settings.LeftControllerRoot.gameObject.layer);

            // search device specific remapping, old device will be overridden
            _activeActionSet = FindControllerActionSet(_activePlatform);

            // search again if no device specific remapping
            if (_activeActionSet == null)
            {
                // Same fallback for the action set; a Universal action set must exist, since
                // SetupActionSetSubscriptions reads this field directly.
                _activeActionSet = FindControllerActionSet(XrPlatform.Universal);
            }

            // Must run after _activeActionSet is assigned, as it attaches to the actions of that
            // set.
            SetupActionSetSubscriptions();
        }

        /// <summary>
        /// Each step checks for null, so calling this with nothing built, or twice in a row, does
        /// nothing. Unity's Object.Destroy takes effect at the end of the frame, so old and new
        /// models briefly coexist during a rebuild.
        /// </summary>
        private void Cleanup()
        {
            if (_rightControllerModel != null)
            {
                UnityEngine.Object.Destroy(_rightControllerModel.gameObject);
                _rightControllerModel = null;
            }

            if (_leftControllerModel != null)
            {
                UnityEngine.Object.Destroy(_leftControllerModel.gameObject);
                _leftControllerModel = null;
            }

            if (_activeActionSet != null)
            {
                // Has to run while _activeActionSet still points at the old set, because it reads
                // the actions from that field.
                CleanupActionSetSubscriptions();
                
                _activeActionSet = null;
            }
        }

        /// <summary>
        /// Every line here has a mirror in CleanupActionSetSubscriptions; an edit to one must be
        /// made in the other, or a handler stays attached to the shared InputAction and fires again
        /// after each rebuild.
        /// </summary>
        private void SetupActionSetSubscriptions()
        {
            _activeActionSet.LeftControllerActions.IsTrackedAction.action.performed += OnLeftControllerIsTrackedChanged;
            _activeActionSet.RightControllerActions.IsTrackedAction.action.performed += OnRightControllerIsTrackedChanged;
            _activeActionSet.LeftControllerActions.TriggerPressedAction.action.performed += OnLeftTriggerPressed;
            _activeActionSet.RightControllerActions.TriggerPressedAction.action.performed += OnRightTriggerPressed;
            // Held actions listen to both performed and canceled so the release goes through the
            // same handler and writes false back into the property.
            _activeActionSet.LeftControllerActions.TriggerHeldAction.action.performed += OnLeftTriggerHeldChanged;
            _activeActionSet.LeftControllerActions.TriggerHeldAction.action.canceled += OnLeftTriggerHeldChanged;
            _activeActionSet.RightControllerActions.TriggerHeldAction.action.performed += OnRightTriggerHeldChanged;
            _activeActionSet.RightControllerActions.TriggerHeldAction.action.canceled += OnRightTriggerHeldChanged;

            // Secondary and menu buttons are optional in the settings. When both are set, both
            // feed the menu stream, so either button opens the menu.
            if (_activeActionSet.RightControllerActions.SecondaryButtonPressedAction != null)
            {
                _activeActionSet.RightControllerActions.SecondaryButtonPressedAction.action.performed += OnDisplayMenuTriggered;
            }

            if (_activeActionSet.RightControllerActions.MenuButtonPressedAction != null)
            {
                _activeActionSet.RightControllerActions.MenuButtonPressedAction.action.performed += OnDisplayMenuTriggered;
            }
            
            // Thumbstick directions on the right controller: north selects the first tool, south
            // the last, east the next and west the previous.
            _activeActionSet.RightControllerActions.ThumbStickNorthAction.action.performed += OnFirstToolTriggered;
            _activeActionSet.RightControllerActions.ThumbStickSouthAction.action.performed += OnLastToolTriggered;

            _activeActionSet.RightControllerActions.ThumbStickEastAction.action.performed += OnNextToolTriggered;
            _activeActionSet.RightControllerActions.ThumbStickWestAction.action.performed += OnPreviousToolTriggered;

            // Same optional pair on the left controller, feeding the settings stream instead of
            // the menu stream.
            if (_activeActionSet.LeftControllerActions.SecondaryButtonPressedAction != null)
            {
                _activeActionSet.LeftControllerActions.SecondaryButtonPressedAction.action.performed += OnDisplaySettingsTriggered;
            }

            if (_activeActionSet.LeftControllerActions.MenuButtonPressedAction != null)
            {
                _activeActionSet.LeftControllerActions.MenuButtonPressedAction.action.performed += OnDisplaySettingsTriggered;
            }
    
            // Performed updates the active flag from the stick position; canceled forces it false
            // when the stick returns and the action ends.
            _activeActionSet.LeftControllerActions.ThumbStickAction.action.performed += OnLeftThumbStickActionTriggered;
            _activeActionSet.LeftControllerActions.ThumbStickAction.action.canceled += OnLeftThumbStickActionCancelled;
    
            // Grip uses started rather than performed, so push-to-talk begins as soon as the
            // action starts and ends on cancel.
            _activeActionSet.LeftControllerActions.GripPressedAction.action.started += OnPushToTalkPressed;
            _activeActionSet.LeftControllerActions.GripPressedAction.action.canceled += OnPushToTalkReleased;
        }

        /// <summary>
        /// Removes exactly the handlers SetupActionSetSubscriptions added, including the same null
        /// checks for the optional buttons.
        /// </summary>
        private void CleanupActionSetSubscriptions()
        {
            _activeActionSet.LeftControllerActions.IsTrackedAction.action.performed -= OnLeftControllerIsTrackedChanged;
            _activeActionSet.RightControllerActions.IsTrackedAction.action.performed -= OnRightControllerIsTrackedChanged;
            _activeActionSet.LeftControllerActions.TriggerPressedAction.action.performed -= OnLeftTriggerPressed;
            _activeActionSet.RightControllerActions.TriggerPressedAction.action.performed -= OnRightTriggerPressed;
            _activeActionSet.LeftControllerActions.TriggerHeldAction.action.performed -= OnLeftTriggerHeldChanged;
            _activeActionSet.LeftControllerActions.TriggerHeldAction.action.canceled -= OnLeftTriggerHeldChanged;
            _activeActionSet.RightControllerActions.TriggerHeldAction.action.performed -= OnRightTriggerHeldChanged;
            _activeActionSet.RightControllerActions.TriggerHeldAction.action.canceled -= OnRightTriggerHeldChanged;

            if (_activeActionSet.RightControllerActions.SecondaryButtonPressedAction != null)
            {
                _activeActionSet.RightControllerActions.SecondaryButtonPressedAction.action.performed -= OnDisplayMenuTriggered;
            }
            
            if (_activeActionSet.RightControllerActions.MenuButtonPressedAction != null)
            {
                _activeActionSet.RightControllerActions.MenuButtonPressedAction.action.performed -= OnDisplayMenuTriggered;
            }
            
            _activeActionSet.RightControllerActions.ThumbStickNorthAction.action.performed -= OnFirstToolTriggered;
            _activeActionSet.RightControllerActions.ThumbStickSouthAction.action.performed -= OnLastToolTriggered;

            _activeActionSet.RightControllerActions.ThumbStickEastAction.action.performed -= OnNextToolTriggered;
            _activeActionSet.RightControllerActions.ThumbStickWestAction.action.performed -= OnPreviousToolTriggered;

            if (_activeActionSet.LeftControllerActions.SecondaryButtonPressedAction != null)
            {
                _activeActionSet.LeftControllerActions.SecondaryButtonPressedAction.action.performed -= OnDisplaySettingsTriggered;
            }

            if (_activeActionSet.LeftControllerActions.MenuButtonPressedAction != null)
            {
                _activeActionSet.LeftControllerActions.MenuButtonPressedAction.action.performed -= OnDisplaySettingsTriggered;
            }
    
            _activeActionSet.LeftControllerActions.ThumbStickAction.action.performed -= OnLeftThumbStickActionTriggered;
            _activeActionSet.LeftControllerActions.ThumbStickAction.action.canceled -= OnLeftThumbStickActionCancelled;
    
            _activeActionSet.LeftControllerActions.GripPressedAction.action.started -= OnPushToTalkPressed;
            _activeActionSet.LeftControllerActions.GripPressedAction.action.canceled -= OnPushToTalkReleased;
        }

        /// <summary>
        /// Only Added changes are examined; removals and other change kinds leave the platform as
        /// it is, so unplugging a controller does not revert to Universal. Devices not listed below
        /// also keep the current platform.
        /// </summary>
        private void OnInputDeviceChanged(InputDevice device, InputDeviceChange change)
        {
            XrPlatform platform = _activePlatform;
            
            if (change == InputDeviceChange.Added)
            {
                // Reverb G2, Oculus Touch and the KHR simple controller map to Universal, Vive to
                // Vive and Index to Index. For example, adding a Vive controller while Universal
                // is active sets Vive and marks a rebuild; adding an Oculus Touch afterwards
                // switches back to Universal and marks another.
                if (device is HPReverbG2ControllerProfile.ReverbG2Controller)
                {
                    Log.Info("HPReverbG2ControllerProfile");
                    platform = XrPlatform.Universal;
                }
                else if (device is OculusTouchControllerProfile.OculusTouchController)
                {
                    Log.Info("OculusTouchControllerProfile");
                    platform = XrPlatform.Universal;
                }
                else if (device is HTCViveControllerProfile.ViveController)
                {
                    Log.Info("HTCViveControllerProfile");
                    platform = XrPlatform.Vive;
                }
                else if (device is ValveIndexControllerProfile.ValveIndexController)
                {
                    Log.Info("ValveIndexControllerProfile");
                    platform = XrPlatform.Index;
                }
                else if (device is KHRSimpleControllerProfile.KHRSimpleController)
                {
                    Log.Info("KHRSimpleControllerProfile");
                    platform = XrPlatform.Universal;
                }
            }

            // Marks a rebuild only when the platform actually differs, so adding a second
            // controller of the same kind causes no teardown.
            if (platform != _activePlatform)
            {
                _dirty = true;
                _activePlatform = platform;
            }
        }

        /// <summary>
        /// Unlike device changes, this marks a rebuild on every notification, even when the render
        /// type is unchanged.
        /// </summary>
        private void OnRenderTypeChanged(RenderPipelineType renderType)
        {
            _dirty = true;
            _activeRenderType = renderType;
        }

        #region Callback Subscriptions

        private void OnLeftControllerIsTrackedChanged(InputAction.CallbackContext callbackContext)
        {
            // ReadValueAsButton turns the action value into a bool against the input system's
            // press threshold.
            bool isTracked = callbackContext.ReadValueAsButton();
            _isLeftControllerTracked.Value = isTracked;
        }
        
        private void OnRightControllerIsTrackedChanged(InputAction.CallbackContext callbackContext)
        {
            bool isTracked = callbackContext.ReadValueAsButton();
            _isRightControllerTracked.Value = isTracked;
        }

        private void OnLeftTriggerPressed(InputAction.CallbackContext callbackContext)
        {
            _leftControllerTriggerPressed.OnNext(Unit.Default);
        }

        private void OnRightTriggerPressed(InputAction.CallbackContext callbackContext)
        {
            _rightControllerTriggerPressed.OnNext(Unit.Default);
        }
        
        private void OnLeftTriggerHeldChanged(InputAction.CallbackContext callbackContext)
        {
            // On cancel this reads false, which is how releasing the trigger resets the held flag.
            bool heldDown = callbackContext.ReadValueAsButton();
            _isLeftControllerTriggerDown.Value = heldDown;
        }

        private void OnRightTriggerHeldChanged(InputAction.CallbackContext callbackContext)
        {
            bool heldDown = callbackContext.ReadValueAsButton();
            _isRightControllerTriggerDown.Value = heldDown;
        }

        private void OnNextToolTriggered(InputAction.CallbackContext callbackContext)
        {
            _onNextToolStream.OnNext(Unit.Default);
        }

        private void OnPreviousToolTriggered(InputAction.CallbackContext callbackContext)
        {
            _onPreviousToolStream.OnNext(Unit.Default);
        }
        
        private void OnFirstToolTriggered(InputAction.CallbackContext callbackContext)
        {
            _onFirstToolStream.OnNext(Unit.Default);
        }

        private void OnLastToolTriggered(InputAction.CallbackContext callbackContext)
        {
            _onLastToolStream.OnNext(Unit.Default);
        }
        
        private void OnDisplayMenuTriggered(InputAction.CallbackContext callbackContext)
        {
            _onDisplayMenuStream.OnNext(Unit.Default);
        }
        
        private void OnDisplaySettingsTriggered(InputAction.CallbackContext callbackContext)
        {
            _onDisplaySettingsStream.OnNext(Unit.Default);
        }

        private void OnLeftThumbStickActionTriggered(InputAction.CallbackContext callbackContext)
        {
            // The stick counts as active whenever its position is not approximately at the origin:
            // (0, 0) gives false, (0.3, 0) gives true.
            Vector2 thumbPosition = callbackContext.ReadValue<Vector2>();
            
            if (Mathf.Approximately(Vector2.Distance(thumbPosition, Vector2.zero), 0f))
            {
                _isLeftControllerThumbStickActive.Value = false;
            }
            else
            {
                _isLeftControllerThumbStickActive.Value = true;
            }
        }
        
        /// <summary>
        /// Canceled fires when the stick action ends, so the flag is cleared even if no final zero
        /// position was reported.
        /// </summary>
        private void OnLeftThumbStickActionCancelled(InputAction.CallbackContext callbackContext)
        {
            _isLeftControllerThumbStickActive.Value = false;
        }
        
        private void OnPushToTalkPressed(InputAction.CallbackContext callbackContext)
        {
            _onPushToTalkStream.OnNext(true);
        }
        
        private void OnPushToTalkReleased(InputAction.CallbackContext callbackContext)
        {
            _onPushToTalkStream.OnNext(false);
        }

        #endregion

        /// <summary>
        /// Serializable so the roots, sets and interactors can be filled from Unity serialized
        /// data; the handler only reads them.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public Transform LeftControllerRoot;
            public Transform RightControllerRoot;
            public Transform RightControllerInteractPoint;
            /// <summary>
            /// Array order matters: lookups take the first matching entry.
            /// </summary>
            public ControllerModelSet[] ControllersModelSets;
            public ControllerActionSet[] ControllerActionSets;

            public XRRayInteractor TeleportInteractor;
            public MgNearFarInteractor RightNearFarInteractor;
        }
        
        [Serializable]
        public class ControllerModelSet
        {
            public XrPlatform Platform;
            public RenderPipelineType RenderType;
            public Transform LeftControllerPrefab;
            public Transform RightControllerPrefab;
        }

        [Serializable]
        public class ControllerActionSet
        {
            public XrPlatform Platform;
            public ControllerActions LeftControllerActions;
            public ControllerActions RightControllerActions;
        }

        [Serializable]
        public class ControllerActions
        {
            public InputActionReference IsTrackedAction;
            public InputActionReference PrimaryButtonPressedAction;
            public InputActionReference SecondaryButtonPressedAction;
            public InputActionReference MenuButtonPressedAction;
            public InputActionReference GripPressedAction;
            public InputActionReference TriggerPressedAction;
            public InputActionReference TriggerHeldAction;
            public InputActionReference ThumbStickAction;
            public InputActionReference ThumbStickNorthAction;
            public InputActionReference ThumbStickSouthAction;
            public InputActionReference ThumbStickEastAction;
            public InputActionReference ThumbStickWestAction;
        }

        /// <summary>
        /// Universal is 0, which makes it the default platform and the fallback in both lookups.
        /// </summary>
        public enum XrPlatform
        {
            Universal = 0,
            Vive = 1,
            Index = 2
        }
    }
}
