/*
 * Drives the explorer player's menu UI by mapping user input on a view onto scene, state and AR
 * controllers, and by mirroring model changes back onto the controls. Initialize wires every view
 * control and model stream, then builds the first content. Menu selection is held in three fields:
 * the open main menu, its selected option and a Closed/Collapsed/Expanded content state.
 * RefreshContent and SelectMenuItemOption rebuild the panels from these three fields. User edits
 * become SceneObjectChangeData or StateData sent to StateManager.ApplyChange. The resulting model
 * updates come back through subscriptions, and handlers check UserModified or ModifiedStream so a
 * programmatic update isn't sent back as a new edit. Scene-object changes only set a dirty flag,
 * which LateTick turns into at most one free-mode toggle refresh per frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.DorriZa;
using ModestTree.Profiling;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Late-tickable so that scene-object change bursts within a frame are collapsed into one UI
    /// refresh in LateTick. Registration with the TickableManager happens in Initialize and is
    /// undone in Dispose.
    /// </summary>
    public class PlayerUiMenuController : DisposableCollectorBase, ILateTickable
    {
        /// <summary>
        /// Passed as the handle key on both the press and the release call to SetPushToTalkPressed,
        /// so the settings model receives the pair under the same key.
        /// </summary>
        private const string PushToTalkHandleKey = "PlayerUiButton";

        private readonly PlayerUiVisibilityController _playerUiVisibilityController;
        private readonly ExplorerSceneController _sceneController;
        private readonly AutoplayStateController _autoplayStateController;
        private readonly DevicePermissionManager _devicePermissionManager;
        private readonly PlayerSettingsModel _playerSettingsModel;
        private readonly ModelScalarHandler _modelScalarHandler;
        private readonly CameraInputHandler _cameraInputHandler;
        private readonly PermissionsManager _permissionsManager;
        private readonly MenuActionHandler _menuActionHandler;
        private readonly ToastHandler.Factory _toastFactory;
        private readonly TickableManager _tickableManager;
        private readonly ExplorerClient _explorerClient;
        private readonly IMgInputManager _inputManager;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly PlayerCamera _playerCamera;
        private readonly PublishData _publishData;
        private readonly SceneManager _sceneManager;
        private readonly StateManager _stateManager;
        private readonly PlayerUiView _view;
        private readonly ToolList _toolList;
        private readonly IVoipClient _voipClient;
        private readonly SignalBus _signalBus;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly SavedSettingsHelper _savedSettingsHelper;
        private readonly IInstantiator _gameObjectInstantiator;
        /// <summary>
        /// The option shown in the right panel or the collapsed widget. It may be null while a menu
        /// is open, in which case the right panel shows its no-content message.
        /// </summary>
        private PlayerUiView.MainMenuItemOption _selectedMenuOption;
        /// <summary>
        /// Null exactly when the content state is Closed; the assertions in SelectMainMenuOption
        /// and the Fill methods depend on this pairing, and UnselectMenuOption resets all three
        /// selection fields together.
        /// </summary>
        private PlayerUiView.MainMenuItem _selectedMenu;
        /// <summary>
        /// Starts at Closed, the enum's first member and so its default value, which makes the
        /// first RefreshContent call in Initialize only clear the panels.
        /// </summary>
        private MenuContentState _menuContentState;
        /// <summary>
        /// Created last in Initialize, so handlers that run earlier must check it for null before
        /// touching it.
        /// </summary>
        private IMgControl _clickBlocker;
        /// <summary>
        /// Expand point captured when one of the three expand point fields gains focus; committing
        /// a field edits a copy of this value, not the live root point.
        /// </summary>
        private Vector3 _savedExpandPoint;
        private ToastHandler _activeToastHandler;
        /// <summary>
        /// Set by scene-object changes, expand-root and animation-root changes; consumed and
        /// cleared once per frame in LateTick.
        /// </summary>
        private bool _isDirty;
        private bool _isVr;
        /// <summary>
        /// Remembers that the autoplay option was chosen in the modes menu, so that later menu
        /// rebuilds and state changes reselect it instead of the option matching the model state.
        /// Any model-state button press clears it.
        /// </summary>
        private bool _isAutoPlayModeSelected;
        /// <summary>
        /// Tracks whether push-to-talk is currently held, so an asynchronous microphone permission
        /// result arriving after release doesn't switch push-to-talk on.
        /// </summary>
        private bool _isPushToTalkHeld;
        private ScreenCaptureSettings _screenCaptureSettings;

        public PlayerUiView.MainMenuItemOption SelectedMenuOption => _selectedMenuOption;

        /// <summary>
        /// Exposed as a settable reactive property, so outside code that changes it gets the same
        /// panel switching as the open and close settings buttons.
        /// </summary>
        public IReactiveProperty<bool> IsSettingsPanelVisible => _isSettingsPanelVisible;

        private readonly ReactiveProperty<bool> _isSettingsPanelVisible = new(false);

        /// <summary>
        /// Holds the press handlers of the rebuilt left-list rows; flushed on every left-content
        /// clear so a rebuild doesn't leave handlers from earlier rows.
        /// </summary>
        private readonly DisposeGroup _leftContentSubscriptions = new();
        /// <summary>
        /// Holds the label-resize subscriptions created per right-list row; flushed together with
        /// the right content.
        /// </summary>
        private readonly DisposeGroup _rightContentSubscriptions = new();

        /// <summary>
        /// Watchers on the current expand root's properties; replaced wholesale whenever the expand
        /// root changes.
        /// </summary>
        private readonly DisposeGroup _expandRootSubscriptions = new();
        /// <summary>
        /// Subscriptions to the animator of the root currently selected in the animation root
        /// dropdown; replaced by each RefreshAnimationDropdowns call.
        /// </summary>
        private readonly DisposeGroup _animationRootSubscriptions = new();
        /// <summary>
        /// One watcher per animation root that moves the root dropdown to whichever root's animator
        /// changes; rebuilt only when the set of animation roots changes.
        /// </summary>
        private readonly DisposeGroup _animatorSubscriptions = new();

        /// <summary>
        /// Camera input handler and player camera are optional injections and may be null; every
        /// later use of the input handler checks for null, and the camera is only handed to the
        /// screen capture settings.
        /// </summary>
        public PlayerUiMenuController(
            PlayerUiVisibilityController playerUiVisibilityController,
            ExplorerSceneController sceneController,
            AutoplayStateController autoplayStateController,
            DevicePermissionManager devicePermissionManager,
            PlayerSettingsModel playerSettingsModel,
            ModelScalarHandler modelScalarHandler,
            [InjectOptional] CameraInputHandler cameraInputHandler,
            PermissionsManager permissionsManager,
            MenuActionHandler menuActionHandler,
            ToastHandler.Factory toastFactory,
            TickableManager tickableManager,
            AsyncProcessor asyncProcessor,
            ExplorerClient explorerClient,
            IMgInputManager inputManager,
            SceneManager sceneManager,
            StateManager stateManager,
            [InjectOptional] PlayerCamera playerCamera,
            PublishData publishData,
            ToolList toolList,
            PlayerUiView view,
            IVoipClient voipClient,
            SignalBus signalBus,
            ProductSceneSettings sceneSettings,
            SavedSettingsHelper savedSettingsHelper,
            IInstantiator gameObjectInstantiator)
        {
            _playerUiVisibilityController = playerUiVisibilityController;
            _sceneController = sceneController;
            _autoplayStateController = autoplayStateController;
            _devicePermissionManager = devicePermissionManager;
            _playerSettingsModel = playerSettingsModel;
            _modelScalarHandler = modelScalarHandler;
            _cameraInputHandler = cameraInputHandler;
            _permissionsManager = permissionsManager;
            _toastFactory = toastFactory;
            _menuActionHandler = menuActionHandler;
            _tickableManager = tickableManager;
            _asyncProcessor = asyncProcessor;
            _explorerClient = explorerClient;
            _inputManager = inputManager;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _playerCamera = playerCamera;
            _publishData = publishData;
            _toolList = toolList;
            _view = view;
            _voipClient = voipClient;
            _signalBus = signalBus;
            _sceneSettings = sceneSettings;
            _savedSettingsHelper = savedSettingsHelper;
            _gameObjectInstantiator = gameObjectInstantiator;
        }

        /// <summary>
        /// Zenject calls this [Inject] method after construction. The order matters: dropdown
        /// options are filled before their change streams are subscribed, screen capture settings
        /// exist before the scene camera subscription uses them, and the click blocker is created
        /// at the very end.
        /// </summary>
        [Inject]
        public void Initialize()
        {
            // Paired with RemoveLate in Dispose.
            _tickableManager.AddLate(this);

            _isVr = _sceneSettings.Project.IsVrSelected;

            // The notification signal is only subscribed outside VR; Dispose checks the same flag
            // so it only unsubscribes what was subscribed.
            if (!_isVr)
            {
                _signalBus.Subscribe<PlayerNotificationSignal>(OnPlayerUiNotificationSignal);
            }

            // Option text is the entry's Key and the tag its Value; OnAnimationPlaySpeedChanged
            // maps a speed back to the dropdown index by walking AnimationSpeeds in the same
            // order, so both must keep this order.
            foreach (var item in AnimationData.AnimationSpeeds)
            {
                _view.AnimationPlaySpeedDropdown.AddOption(item.Key, null, item.Value);
            }

            // The play mode dropdown's index is cast straight to AnimationPlayModes in both
            // directions, which relies on the enum options being added in value order with no
            // gaps.
            _view.AnimationPlayModeDropdown.AddOptionsFromEnum<AnimationData.AnimationPlayModes>();

            // Here the text is the entry's Value and the tag its Key, the expansion method itself;
            // GetExpandMethod and OnExpansionMethodChanged cast the tag back to ExpansionMethods.
            foreach (var item in ExpandData.ReadableExpansionMethods)
            {
                _view.ExpansionMethodDropdown.AddOption(item.Value, null, item.Key);
            }

            _view.ArSurfaceTrackingModeDropdown.AddOptionsFromEnum<ArData.SurfaceTrackingType>();
            _view.CollapsedArSurfaceDropdown.AddOptionsFromEnum<ArData.SurfaceTrackingType>();

            _view.AnimationRootDropdown.SelectedItemChangeStream.Subscribe(AnimationRootDropDownChanged).AddTo(this);
            _view.AnimationDropdown.SelectedItemChangeStream.Subscribe(AnimationDropdownChanged).AddTo(this);
            _view.CollapsedAnimationDropdown.SelectedItemChangeStream
                .Subscribe(AnimationCollapsedDropdownChanged).AddTo(this);
            _view.AnimationPlaySpeedDropdown.SelectedItemChangeStream
                .Subscribe(AnimationPlaySpeedDropdownChanged).AddTo(this);
            _view.AnimationPlayModeDropdown.SelectedItemChangeStream
                .Subscribe(AnimationPlayModeDropdownChanged).AddTo(this);

            _view.AnimationTimeSlider.ValueChangeStream.Subscribe(AnimationTimeSliderChanged).AddTo(this);

            // With click toggling off, the play state toggle doesn't flip itself; its IsOn only
            // follows the animator's paused state through OnIsPausedChanged after the press has
            // been applied as a change.
            _view.AnimationPlayStateToggle.ToggleOnClick = false;
            _view.AnimationPlayStateToggle.Events.ControlPress.Subscribe(_ => AnimationPlayStateButtonPressed())
                .AddTo(this);

            _view.CollapsedAnimationPlayStateToggle.ToggleOnClick = false;
            _view.CollapsedAnimationPlayStateToggle.Events.ControlPress.Subscribe(_ =>
                AnimationPlayStateButtonPressed()).AddTo(this);

            // Only the collapsed toggle follows this permission stream; the expanded toggle's
            // interactability is set in UpdateAnimationSelectablesInteractiveState.
            _permissionsManager.PlayAnimationsEnabledStream.Subscribe(value =>
            {
                _view.CollapsedAnimationPlayStateToggle.enabled = value;
            }).AddTo(this);

            _view.ExpansionMethodDropdown.SelectedItemChangeStream.Subscribe(ExpansionMethodDropdownChanged)
                .AddTo(this);
            _view.ExpansionPercentSlider.ValueChangeStream.Subscribe(ExpansionPercentSliderChanged).AddTo(this);
            _view.CollapsedExpandSlider.ValueChangeStream.Subscribe(CollapsedExpansionPercentSliderChanged)
                .AddTo(this);

            // Each axis toggle passes its change as a different named argument, so
            // OnViewExpandAxisChanged can see which one fired while reading all three from the
            // view.
            _view.ExpandAxisX.ValueChangeStream.Subscribe(args => OnViewExpandAxisChanged(x: args)).AddTo(this);
            _view.ExpandAxisY.ValueChangeStream.Subscribe(args => OnViewExpandAxisChanged(y: args)).AddTo(this);
            _view.ExpandAxisZ.ValueChangeStream.Subscribe(args => OnViewExpandAxisChanged(z: args)).AddTo(this);

            // Gaining focus snapshots the current expand point; both submit and focus loss then
            // commit, so one edit may commit twice, each time starting from the same snapshot.
            _view.ExpandPointX.Events.FocusGained.Subscribe(_ => OnExpandPointFocusGained())
                .AddTo(this);
            _view.ExpandPointY.Events.FocusGained.Subscribe(_ => OnExpandPointFocusGained())
                .AddTo(this);
            _view.ExpandPointZ.Events.FocusGained.Subscribe(_ => OnExpandPointFocusGained())
                .AddTo(this);
            _view.ExpandPointX.SubmitStream.Subscribe(_ => OnExpandPointFocusLost(_view.ExpandPointX))
                .AddTo(this);
            _view.ExpandPointY.SubmitStream.Subscribe(_ => OnExpandPointFocusLost(_view.ExpandPointY))
                .AddTo(this);
            _view.ExpandPointZ.SubmitStream.Subscribe(_ => OnExpandPointFocusLost(_view.ExpandPointZ))
                .AddTo(this);
            _view.ExpandPointX.Events.FocusLost.Subscribe(_ => OnExpandPointFocusLost(_view.ExpandPointX))
                .AddTo(this);
            _view.ExpandPointY.Events.FocusLost.Subscribe(_ => OnExpandPointFocusLost(_view.ExpandPointY))
                .AddTo(this);
            _view.ExpandPointZ.Events.FocusLost.Subscribe(_ => OnExpandPointFocusLost(_view.ExpandPointZ))
                .AddTo(this);

            _view.VisibilityToggle.ValueChangeStream.Subscribe(VisibilityToggleChanged).AddTo(this);
            _view.HighlightToggle.ValueChangeStream.Subscribe(HighlightToggleChanged).AddTo(this);
            _view.FocusButton.Events.ControlPress.Subscribe(_ => FocusButtonPressed()).AddTo(this);
            _view.NonPresenterFocusButton.Events.ControlPress.Subscribe(_ => FocusButtonPressed()).AddTo(this);

            // VR hides both focus buttons here; FillLeftContent and OnArEnabledChanged later apply
            // the same VR check when they show or hide them again.
            if (_isVr)
            {
                _view.FocusButton.gameObject.SetActive(false);
                _view.NonPresenterFocusButton.gameObject.SetActive(false);
            }

            // Row populators run when a list row's view is attached and set the row's label,
            // colors and interactability.
            _view.RightContentList.ViewAttachedStream.Subscribe(RightRowPopulator).AddTo(this);
            _view.LeftContentList.ViewAttachedStream.Subscribe(LeftRowPopulator).AddTo(this);

            _stateManager.ActiveStateChangedStream
                .Subscribe(_ => OnStateChanged())
                .AddTo(this);
            // Scene-object changes only mark the UI dirty; the actual toggle refresh is deferred
            // to LateTick.
            _stateManager.SceneObjectChangedStream.Subscribe(_ => { _isDirty = true; });

            _sceneController.SurfaceTrackingType.Subscribe(OnSurfaceTrackingModeChange).AddTo(this);
            _sceneController.ImageTrackerFileId.Subscribe(OnImageTrackerChange).AddTo(this);
            _sceneController.ObjectTrackerFileId.Subscribe(OnObjectTrackerChange).AddTo(this);

            // Any change to one of the three tracking-enabled flags rebuilds the AR tracker
            // dropdowns and the AR menu's option list.
            _sceneController.IsSurfaceTrackingEnabled
                .ParameterlessMerge(
                    _sceneController.IsImageTrackingEnabled,
                    _sceneController.IsObjectTrackingEnabled)
                .Subscribe(_ => UpdateArTrackingOptions())
                .AddTo(this);

            _sceneController.IsArEnabled.Subscribe(OnArEnabledChanged).AddTo(this);
            _sceneController.ArInitialized.Subscribe(OnArInitializeChanged).AddTo(this);

            // V held on the input manager's fallback events acts as a push-to-talk key. Key up
            // doesn't check IsUsed, so a release is always forwarded even if something else
            // consumed it.
            _inputManager.FallbackEvents.KeyDown.Subscribe(OnInputRootKeyDown).AddTo(this);
            _inputManager.FallbackEvents.KeyUp.Subscribe(OnInputRootKeyUp).AddTo(this);

            // Any anchoring, tracking or scene mode change refreshes the anchor and enable toggles
            // together, since UpdateViewOnArStateChange reads all of these values at once.
            _sceneController.IsAnchored
                .ParameterlessMerge(
                    _sceneController.IsSurfaceTrackerTracked,
                    _sceneController.IsImageTrackerTracked,
                    _sceneController.IsObjectTrackerTracked,
                    _sceneController.ActiveSceneMode)
                .Subscribe(_ => UpdateViewOnArStateChange())
                .AddTo(this);

            // Image or object tracking gained or lost sets or removes the anchor automatically,
            // unlike surface tracking, which anchors only through the anchor toggle.
            _sceneController.IsImageTrackerTracked.Subscribe(OnSetImageAnchor).AddTo(this);
            _sceneController.IsObjectTrackerTracked.Subscribe(OnSetObjectAnchor).AddTo(this);

            _view.CollapsedContentPreviousButton.Events.ControlPress.Subscribe(_ => CollapsedPreviousButtonPressed())
                .AddTo(this);
            _view.CollapsedContentNextButton.Events.ControlPress.Subscribe(_ => CollapsedNextButtonPressed())
                .AddTo(this);

            // Enable and anchor toggles don't flip on click; their IsOn is set only from AR state
            // in UpdateViewOnArStateChange after the scene controller reacts.
            _view.ArSurfaceTrackingEnableToggle.ToggleOnClick = false;
            _view.ArSurfaceTrackingAnchorToggle.ToggleOnClick = false;

            _view.CollapsedArSurfaceEnableToggle.ToggleOnClick = false;
            _view.CollapsedArSurfaceAnchorToggle.ToggleOnClick = false;

            _view.ArSurfaceTrackingModeDropdown.SelectedItemChangeStream
                .Subscribe(ArChangeSurfaceTrackingMode).AddTo(this);
            _view.CollapsedArSurfaceDropdown.SelectedItemChangeStream.Subscribe(ArChangeSurfaceTrackingMode).AddTo(this);

            // Expanded and collapsed anchor toggles share one handler that flips the anchor based
            // on the current IsAnchored value.
            _view.ArSurfaceTrackingAnchorToggle.Events.PointerClick
                .ParameterlessMerge(_view.CollapsedArSurfaceAnchorToggle.Events.PointerClick)
                .Subscribe(_ => SurfaceArAnchorToggle()).AddTo(this);

            _view.ArImageTrackingEnableToggle.ToggleOnClick = false;
            _view.CollapsedArImageEnableToggle.ToggleOnClick = false;

            _view.CollapsedArObjectEnableToggle.ToggleOnClick = false;

            _view.ArImageTrackingModeDropdown.SelectedItemChangeStream.Subscribe(ArChangeImageTrackingMode)
                .AddTo(this);
            _view.CollapsedArImageDropdown.SelectedItemChangeStream.Subscribe(ArChangeImageTrackingMode).AddTo(this);

            _view.ArObjectTrackingModeDropdown.SelectedItemChangeStream.Subscribe(ArChangeObjectTrackingMode)
                .AddTo(this);
            _view.CollapsedArObjectDropdown.SelectedItemChangeStream.Subscribe(ArChangeObjectTrackingMode).AddTo(this);

            // All six enable toggles, three collapsed and three expanded, switch between AR
            // tracking and free play through one handler, whichever tracking type they belong to.
            _view.CollapsedArSurfaceEnableToggle.Events.ControlPress
                .ParameterlessMerge(_view.CollapsedArImageEnableToggle.Events.ControlPress)
                .ParameterlessMerge(_view.CollapsedArObjectEnableToggle.Events.ControlPress)
                .ParameterlessMerge(_view.ArSurfaceTrackingEnableToggle.Events.ControlPress)
                .ParameterlessMerge(_view.ArImageTrackingEnableToggle.Events.ControlPress)
                .ParameterlessMerge(_view.ArObjectTrackingEnableToggle.Events.ControlPress)
                .Subscribe(_ => ArEnabledClicked())
                .AddTo(this);

            _view.ArSurfaceTrackingRescanButton.Events.ControlPress
                .ParameterlessMerge(_view.ArImageTrackingRescanButton.Events.ControlPress)
                .ParameterlessMerge(_view.ArObjectTrackingRescanButton.Events.ControlPress)
                .ParameterlessMerge(_view.CollapsedArSurfaceRescanButton.Events.ControlPress)
                .ParameterlessMerge(_view.CollapsedArImageRescanButton.Events.ControlPress)
                .ParameterlessMerge(_view.CollapsedArObjectRescanButton.Events.ControlPress)
                .Subscribe(_ => ArReloadClicked())
                .AddTo(this);

            _view.CollapsedArSurfaceResetScaleButton.Events.ControlPress
                .ParameterlessMerge(_view.CollapsedArImageResetScaleButton.Events.ControlPress)
                .ParameterlessMerge(_view.CollapsedArObjectResetScaleButton.Events.ControlPress)
                .ParameterlessMerge(_view.ArSurfaceTrackingResetScaleButton.Events.ControlPress)
                .ParameterlessMerge(_view.ArImageTrackingResetScaleButton.Events.ControlPress)
                .ParameterlessMerge(_view.ArObjectTrackingResetScaleButton.Events.ControlPress)
                .Subscribe(_ => _modelScalarHandler.ResetScale())
                .AddTo(this);

            // Settings and comment panel visibility share one handler, because the visible layout
            // depends on both values together.
            _isSettingsPanelVisible.ParameterlessMerge(_view.CommentPanel.IsRootPanelVisible)
                .Subscribe(_ => OnPanelVisiblityChanged()).AddTo(this);

            // Every dropdown here gets the same row post-update action, which only sets the row
            // text to the highlight color when selected or the default color otherwise.
            _view.CollapsedAutoplayTimeDropdown.SetRowPostUpdateAction(UpdateDropdownColors);
            _view.AutoplayTimeDropdown.SetRowPostUpdateAction(UpdateDropdownColors);

            _view.AnimationRootDropdown.SetRowPostUpdateAction(UpdateDropdownColors);
            _view.AnimationDropdown.SetRowPostUpdateAction(UpdateDropdownColors);
            _view.CollapsedAnimationDropdown.SetRowPostUpdateAction(UpdateDropdownColors);

            _view.AnimationPlaySpeedDropdown.SetRowPostUpdateAction(UpdateDropdownColors);
            _view.AnimationPlayModeDropdown.SetRowPostUpdateAction(UpdateDropdownColors);

            _view.ExpansionMethodDropdown.SetRowPostUpdateAction(UpdateDropdownColors);

            _view.ArSurfaceTrackingModeDropdown.SetRowPostUpdateAction(UpdateDropdownColors);
            _view.CollapsedArSurfaceDropdown.SetRowPostUpdateAction(UpdateDropdownColors);

            _view.ArImageTrackingModeDropdown.SetRowPostUpdateAction(UpdateDropdownColors);
            _view.CollapsedArImageDropdown.SetRowPostUpdateAction(UpdateDropdownColors);

            _view.ArObjectTrackingModeDropdown.SetRowPostUpdateAction(UpdateDropdownColors);
            _view.CollapsedArObjectDropdown.SetRowPostUpdateAction(UpdateDropdownColors);

            _view.FreeModeSelect
                .Subscribe(_ => OnModelStateButtonPressed(StateData.ModelStates.Custom))
                .AddTo(this);

            _view.ExpandModeSelect
                .Subscribe(_ => OnModelStateButtonPressed(StateData.ModelStates.Expand))
                .AddTo(this);

            _view.AnimationModeSelect
                .Subscribe(_ => OnModelStateButtonPressed(StateData.ModelStates.Animation))
                .AddTo(this);

            // The autoplay option isn't a model state, so it is selected directly and remembered
            // in _isAutoPlayModeSelected instead of being applied as a state change.
            _view.AutoPlayModeSelect.Subscribe(_ =>
                 {
                     _isAutoPlayModeSelected = true;
                     SelectMenuItemOption(null, _view.FreePlayModeAutoPlayOption);
                 })
                 .AddTo(this);

            _view.SurfaceTrackingModeClicked.Subscribe(_ =>
                OnArTrackingModeButtonPressed(ExplorerSceneController.TrackingMode.Surface)).AddTo(this);
            _view.ImageTrackingModeClicked.Subscribe(_ =>
                OnArTrackingModeButtonPressed(ExplorerSceneController.TrackingMode.Image)).AddTo(this);
            _view.ObjectTrackingModeClicked.Subscribe(_ =>
                OnArTrackingModeButtonPressed(ExplorerSceneController.TrackingMode.Object)).AddTo(this);

            _view.ScreenshotButton.Events.ControlPress.Subscribe(_ => OnScreenshotButtonClicked()).AddTo(this);

            // Push-to-talk is only wired when the client is connected at initialization; otherwise
            // the button is hidden and stays without press handlers.
            if (_explorerClient.IsConnected.Value)
            {
                // The button is visible only when a VoIP client was injected and the chosen method
                // is push-to-talk.
                _playerSettingsModel.VoipMethod.Subscribe(method =>
                {
                    _view.IsPushtoTalkButtonVisible = _voipClient != null &&
                        method == PlayerSettingsModel.Method.PushToTalk;
                }).AddTo(this);

                _playerSettingsModel.PushToTalkPressed.Subscribe(isPressed =>
                {
                    _view.PushToTalkIconOn.gameObject.SetActive(isPressed);
                    _view.PushToTalkIconOff.gameObject.SetActive(!isPressed);
                    _view.PushToTalkIconOff.Color = _view.DefaultIconColor;
                }).AddTo(this);

                _view.PushToTalkButton.Events.PointerDown.Subscribe(OnPushToTalkButtonDown).AddTo(this);
                _view.PushToTalkButton.Events.PointerUp.Subscribe(OnPushToTalkButtonUp).AddTo(this);
            }
            else
            {
                _view.IsPushtoTalkButtonVisible = false;
            }

            // The CaptureUi subscription is made before ReadFromPlayerPrefs, so a value loaded
            // from saved settings also reaches the view's include-UI toggle.
            _screenCaptureSettings = new ScreenCaptureSettings(_savedSettingsHelper);

            _screenCaptureSettings.CaptureUi.Subscribe(args => _view.ScreenshotIncludeUi.Value = args).AddTo(this);

            _screenCaptureSettings.ReadFromPlayerPrefs();
            // Initial capture camera is the optionally injected player camera, which may be null;
            // OnSceneCameraChanged replaces it with the scene camera later.
            _screenCaptureSettings.Camera.Value = _playerCamera;

            _view.MenuBar.MenuButtonPressed.Subscribe(option => SelectMainMenuOption(option))
               .AddTo(this);

            _view.OpenSettingsButton.Events.ControlPress.Subscribe(_ => OnSettingsButtonClicked(true)).AddTo(this);
            _view.CloseSettingsButton.Events.ControlPress.Subscribe(_ => OnSettingsButtonClicked(false)).AddTo(this);

            _view.Root.Events.KeyDown.Subscribe(OnViewRootKeyDown).AddTo(this);

            _sceneManager.ModelState.Subscribe(_ => RefreshModelState()).AddTo(this);
            _sceneManager.SceneCamera.Subscribe(OnSceneCameraChanged).AddTo(this);
            // ObserveCountChanged(true) also emits the current count on subscription, so the
            // animation root dropdown is built once immediately and again whenever roots are added
            // or removed.
            _sceneManager.AnimationRootViews.ObserveCountChanged(true).Subscribe(_ => OnAnimationRootViewsChanged()).AddTo(this);
            _sceneManager.ExpandRootView.Subscribe(OnExpandRootChanged).AddTo(this);

            _sceneController.ActiveSceneMode.Subscribe(OnSceneModeChanged).AddTo(this);

            _sceneController.IsArSupported.ParameterlessMerge(_playerUiVisibilityController.UserStateUpdated)
                .Subscribe(_ => UpdatePlayerUiViewVisibility()).AddTo(this);

            _toolList.CurrentTool.Subscribe(OnToolChanged).AddTo(this);

            // Content is built after all subscriptions exist; with the state still Closed this
            // call only clears both panels.
            RefreshContent();

            SetupClickBlocker();
        }

        /// <summary>
        /// Unregisters from late ticking, disposes the base class's collection, then flushes the
        /// per-content groups that Initialize didn't add to the controller itself.
        /// </summary>
        public override void Dispose()
        {
            _tickableManager.RemoveLate(this);
            base.Dispose();

            _leftContentSubscriptions.Flush();
            _rightContentSubscriptions.Flush();
            _expandRootSubscriptions.Flush();
            _animationRootSubscriptions.Flush();
            _animatorSubscriptions.Flush();

            if (_activeToastHandler != null)
            {
                _activeToastHandler.Dispose();
                _activeToastHandler = null;
            }

            // Mirrors the VR check in Initialize, since the signal was only subscribed outside VR.
            if (!_isVr)
            {
                _signalBus.Unsubscribe<PlayerNotificationSignal>(OnPlayerUiNotificationSignal);
            }
        }

        public void SetDirty()
        {
            _isDirty = true;
        }

        /// <summary>
        /// Runs once per frame after regular ticks; a frame with many scene-object changes still
        /// produces only one UpdateFreeModeUi call.
        /// </summary>
        public void LateTick()
        {
            if (_isDirty)
            {
                UpdateFreeModeUi();
                
                // Part list highlights are only refreshed while the parts panel is active.
                if (_view.PartsListOptionsPanel.gameObject.activeSelf)
                {
                    _view.RefreshPartListHighlights();
                }
                
                _isDirty = false;
            }
        }

        /// <summary>
        /// Both content areas are always cleared first, so switching between Collapsed and Expanded
        /// never leaves the other area showing; Closed ends with both cleared.
        /// </summary>
        private void RefreshContent()
        {
            ClearCollapsedContent();
            ClearExpandedContent();

            if (_menuContentState == MenuContentState.Collapsed)
            {
                FillCollapsedContent();
            }

            if (_menuContentState == MenuContentState.Expanded)
            {
                FillExpandedContent();
            }
        }

        /// <summary>
        /// Requires a selected menu; a null option leaves the collapsed panel hidden, as
        /// ClearCollapsedContent left it.
        /// </summary>
        private void FillCollapsedContent()
        {
            Assert.That(_menuContentState == MenuContentState.Collapsed,
                "Must be in collapsed state to fill collapsed content");

            Assert.IsNotNull(_selectedMenu,
                "Must have a menu option selected when trying to fill collapsed content");

            if (_selectedMenuOption == null)
            {
                return;
            }

            var collapsedAvailable = true;

            // The state details option is exempt from the content assertion: its collapsed content
            // counts only while the active state has a description, so it may be selected with
            // nothing to show.
            if (_selectedMenuOption != _view.StateDetailsMenuItemOption)
            {
                Assert.That(HasCollapsedContent(_selectedMenuOption), "Selected menu option needs collapsed content");
            }
            else
            {
                collapsedAvailable = _stateManager.ActiveState.Description != null;
            }

            _view.CollapsedContentPanel.gameObject.SetActive(collapsedAvailable);
            _selectedMenuOption.CollapsedContent.gameObject.SetActive(collapsedAvailable);

            // Previous and next buttons appear only if more than one option of the menu has
            // collapsed content and is interactable; with options A (collapsed, interactable), B
            // (collapsed, disabled) and C (collapsed, interactable) the count is 2 and both
            // buttons show.
            var shouldShowPrevNextButtons = _selectedMenu.MenuItemOptions.Count(x =>
                HasCollapsedContent(x) && x.IsInteractable) > 1;
            _view.CollapsedContentPreviousButton.gameObject.SetActive(shouldShowPrevNextButtons);
            _view.CollapsedContentNextButton.gameObject.SetActive(shouldShowPrevNextButtons);
        }

        private void ClearCollapsedContent()
        {
            _view.CollapsedContentPanel.gameObject.SetActive(false);

            _view.ClearCollapsedContent();
        }

        /// <summary>
        /// Opens the content panel, passing the menu's full-panel flag, then fills left and right
        /// halves; the left half lists the menu's options, the right half shows the selected
        /// option's panel.
        /// </summary>
        private void FillExpandedContent()
        {
            Assert.IsNotNull(_selectedMenu,
                "Must have a menu open when trying to fill expanded content");
            Assert.That(_menuContentState == MenuContentState.Expanded,
                "Must be in expanded state to fill expanded content");

            _view.SetContentPanelOpen(true, _selectedMenu.UseFullContentPanel);
            FillLeftContent();
            FillRightContent();
        }

        private void ClearExpandedContent()
        {
            _view.SetContentPanelOpen(false);

            ClearLeftContent();
            ClearRightContent();
        }

        private void FillLeftContent()
        {
            Assert.IsNotNull(_selectedMenu,
                "Must have a menu open when trying to fill left content");
            Assert.That(_menuContentState == MenuContentState.Expanded,
                "Must be in expanded state to fill left content");

            _view.LeftContentTitleText.Text = _selectedMenu.ContentTitle;

            // A menu without options shows only the no-content message and builds no list or tree.
            var hasContent = _selectedMenu.MenuItemOptions.Count != 0;

            _view.NoLeftContentMessage.gameObject.SetActive(!hasContent);

            if (!hasContent)
            {
                return;
            }

            // The parts list menu shows a tree view and filter panel instead of rows; its focus
            // buttons are hidden while AR is enabled or in VR.
            if (_selectedMenu == _view.PartsListMenuItem)
            {
                _view.LeftContentTreeView.gameObject.SetActive(true);
                _view.LeftContentTreeFilterPanel.gameObject.SetActive(true);
                
                var isArEnabled = _sceneController.IsArEnabled.Value;
                _view.FocusButton.gameObject.SetActive(!isArEnabled && !_isVr);
                _view.NonPresenterFocusButton.gameObject.SetActive(!isArEnabled && !_isVr);
            }
            else
            {
                _view.LeftContentList.gameObject.SetActive(true);

                foreach (var item in _selectedMenu.MenuItemOptions)
                {
                    var row = _view.LeftContentList.AddRow(item);
                    row.IsInteractable = item.IsInteractable;

                    // Only interactable rows get a press handler; the subscription goes into
                    // _leftContentSubscriptions so ClearLeftContent removes it with the row.
                    if (item.IsInteractable)
                    {
                        row.Events.ControlPress.Subscribe(_ => MenuItemOptionPressed(row, item)).AddTo(_leftContentSubscriptions);
                    }
                }
            }
        }

        private void ClearLeftContent()
        {
            _leftContentSubscriptions.Flush();

            _view.LeftContentList.ClearRows();
            _view.LeftContentList.gameObject.SetActive(false);
            _view.LeftContentTreeView.gameObject.SetActive(false);
            _view.LeftContentTreeFilterPanel.gameObject.SetActive(false);
        }

        private void FillRightContent()
        {
            Assert.IsNotNull(_selectedMenu,
                "Must have a menu open when trying to fill right content");
            Assert.That(_menuContentState == MenuContentState.Expanded,
                "Must be in expanded state to fill right content");

            // With no option selected the right panel only shows the no-content message.
            _view.NoRightContentMessage.gameObject.SetActive(_selectedMenuOption == null);

            if (_selectedMenuOption == null)
            {
                return;
            }

            _view.RightContentTitleText.Text = _selectedMenuOption.OptionText;

            // For the parts list the generic option title is replaced by a fixed title and part
            // highlights are refreshed as the panel opens.
            if (_selectedMenu == _view.PartsListMenuItem)
            {
                _view.RightContentTitleText.Text = "Part Actions";
                _selectedMenuOption.RightPanelContent.gameObject.SetActive(true);
                _view.RefreshPartListHighlights();

                _view.NoRightContentMessage.gameObject.SetActive(false);
            }

            // The null-conditional lets options without a right panel pass; the no-content message
            // is hidden either way once an option is selected.
            _selectedMenuOption.RightPanelContent?.gameObject.SetActive(true);
            _view.NoRightContentMessage.gameObject.SetActive(false);
        }

        /// <summary>
        /// Hides every option-specific panel, so FillRightContent only has to turn on the selected
        /// option's own panel.
        /// </summary>
        private void ClearRightContent()
        {
            _rightContentSubscriptions.Flush();

            _view.RightContentList.ClearRows();
            _view.RightContentTitleText.Text = "";
            _view.RightContentTextPanel.gameObject.SetActive(false);
            _view.RightContentList.gameObject.SetActive(false);

            _view.FreeModePanel.gameObject.SetActive(false);
            _view.FreeModeExpandPanel.gameObject.SetActive(false);
            _view.FreeModeAnimationPanel.gameObject.SetActive(false);
            _view.PartsListOptionsPanel.gameObject.SetActive(false);
            _view.ArSurfaceTrackingOptions.gameObject.SetActive(false);
            _view.ArImageTrackingOptions.gameObject.SetActive(false);
            _view.ArObjectTrackingOptions.gameObject.SetActive(false);
            _view.AutoplayModePanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// An option counts as collapsible when it has collapsed content, except the state details
        /// option, which also needs a description on the active state; a null option throws.
        /// </summary>
        private bool HasCollapsedContent(
            PlayerUiView.MainMenuItemOption mainMenuItemOption)
        {
            if (mainMenuItemOption == null)
            {
                throw new ArgumentNullException("mainMenuItemOption is null!");
            }

            if (mainMenuItemOption == _view.StateDetailsMenuItemOption && _stateManager.ActiveState.Description == null)
            {
                return false;
            }

            return mainMenuItemOption.CollapsedContent != null;
        }

        /// <summary>
        /// Creates a full-viewport overlay as the viewport's first child, drawn behind the
        /// viewport's other UI children, and starts it inactive; OnPanelVisiblityChanged shows it
        /// only while the settings panel is open.
        /// </summary>
        private void SetupClickBlocker()
        {
            _clickBlocker = _gameObjectInstantiator.InstantiateComponentOnNewGameObject<MgControl>("PlayerUiViewportClickBlocker");
            _clickBlocker.transform.SetParent(_view.Viewport.RectTransform);

            _clickBlocker.transform.localScale = Vector3.one;
            _clickBlocker.transform.localRotation = Quaternion.identity;
            _clickBlocker.RectTransform.pivot = Vector2.zero;
            _clickBlocker.RectTransform.FillToParent();
            _clickBlocker.transform.SetAsFirstSibling();

            // Pointer-down and drag-start events on the overlay are marked used, so viewport input
            // behind the settings panel doesn't act on them.
            _clickBlocker.Events.PointerDown.Subscribe(args => args.Use()).AddTo(this);
            _clickBlocker.Events.DragSourceStart.Subscribe(args => args.Use()).AddTo(this);

            // Black at 0.8 alpha, so the scene behind the open settings panel is dimmed but still
            // visible.
            var color = Color.black;
            color.a = 0.8f;
            _clickBlocker.GetOrAddComp<MgImage>().color = color;

            _clickBlocker.gameObject.SetActive(false);
        }

        /// <summary>
        /// Flushes the old root's watchers before subscribing to the new one, so only one expand
        /// root drives the expand controls; the UI is also marked dirty for the next LateTick.
        /// </summary>
        private void OnExpandRootChanged(SceneObjectView expandRoot)
        {
            _isDirty = true;
            _expandRootSubscriptions.Flush();

            expandRoot.ExpansionMethod.Subscribe(OnExpansionMethodChanged)
                .AddTo(_expandRootSubscriptions);
            expandRoot.ExpandAxisCull.Subscribe(OnExpandAxisCullChanged)
                .AddTo(_expandRootSubscriptions);
            expandRoot.ExpandPercent.Subscribe(OnExpandPercentChanged)
                .AddTo(_expandRootSubscriptions);
            expandRoot.ExpandPoint.Subscribe(OnExpandPointChanged)
                .AddTo(_expandRootSubscriptions);
        }

        /// <summary>
        /// Rebuilds the animation root dropdown as "None" followed by every root in the scene
        /// manager's order, and clears both animation dropdowns; both subscription groups are
        /// flushed first because every root view may have changed.
        /// </summary>
        private void OnAnimationRootViewsChanged()
        {
            _isDirty = true;
            _animationRootSubscriptions.Flush();
            _animatorSubscriptions.Flush();

            _view.AnimationRootDropdown.ClearOptions();
            _view.AnimationDropdown.ClearOptions();
            _view.CollapsedAnimationDropdown.ClearOptions();

            _view.AnimationRootDropdown.AddOption("None", null, null);

            foreach (var animationRootView in _sceneManager.AnimationRootViews)
            {
                _view.AnimationRootDropdown.AddOption(
                    animationRootView.DisplayName,
                    null,
                    animationRootView);
            }

            if (_view.AnimationRootDropdown.Options.Count > 0)
            {
                var animationRootIndex = 0;

                foreach (var animationRootDropdownOptionData in _view.AnimationRootDropdown.Options)
                {
                    // The "None" option has a null tag and is skipped, so watchers are made only
                    // for real roots.
                    if (!(animationRootDropdownOptionData.Tag is SceneObjectView animationRootView))
                    {
                        continue;
                    }
                    
                    // Any change of pause state, animation name, play mode or speed on a root's
                    // animator moves the root dropdown to that root, so the panel follows
                    // whichever root is animating.
                    Observable.Merge(
                            animationRootView.Animator.IsPaused.Select(_ => Unit.Default),
                            animationRootView.Animator.AnimationName.Select(_ => Unit.Default),
                            animationRootView.Animator.PlayMode.Select(_ => Unit.Default),
                            animationRootView.Animator.PlaySpeed.Select(_ => Unit.Default))
                        .Subscribe(_ =>
                        {
                            UpdateAnimationRootDropdownOnAnimatorStateChange(animationRootView);
                        })
                        .AddTo(_animatorSubscriptions);
                }

                // Index 0 selects the "None" option added first, before RefreshAnimationDropdowns
                // rebuilds the animation list from that selection.
                _view.AnimationRootDropdown.Value = animationRootIndex;
                // RefreshAnimationDropdowns leaves _animatorSubscriptions alone, so the watchers
                // made just above stay active.
                RefreshAnimationDropdowns();
            }

            // Disables the root dropdown when it has no options.
            _view.AnimationRootDropdown.interactable =
                _view.AnimationRootDropdown.Options.Count > 0;
        }

        /// <summary>
        /// In VR the viewport is disabled and loses its camera. Outside VR a null camera keeps the
        /// previous viewport camera, but the capture camera is still set to the new value, even
        /// when null.
        /// </summary>
        private void OnSceneCameraChanged(IMtCamera camera)
        {
            if (_sceneSettings.Project.IsVrSelected)
            {
                _view.Viewport.enabled = false;
                _view.Viewport.ViewportCamera = null;
            }
            else if (camera != null)
            {
                _view.Viewport.ViewportCamera = camera.UnityCamera;
            }

            _screenCaptureSettings.Camera.Value = camera;
        }

        /// <summary>
        /// Only presentation mode disables the viewport; scene modes not listed leave it as it was.
        /// </summary>
        private void OnSceneModeChanged(SceneManager.SceneMode mode)
        {
            switch (mode)
            {
                case SceneManager.SceneMode.FreePlay:
                    _view.Viewport.enabled = true;
                    break;
                case SceneManager.SceneMode.Presentation:
                    _view.Viewport.enabled = false;
                    break;
                case SceneManager.SceneMode.ArTracking:
                    _view.Viewport.enabled = true;
                    break;
            }
        }

        /// <summary>
        /// F fires the focus signal unless another handler already used the key or the optional
        /// camera input handler reports active camera movement.
        /// </summary>
        private void OnViewRootKeyDown(IMgKeyDownArgs args)
        {
            if (args.IsUsed)
            {
                return;
            }

            if (_cameraInputHandler != null && _cameraInputHandler.CameraMovementActive)
            {
                return;
            }

            if (args.KeyCode == MgKeys.F)
            {
                _signalBus.TryFire<FocusSignal>();
                args.Use();
            }
        }
        
        private void OnInputRootKeyDown(IMgKeyDownArgs args)
        {
            if (args.IsUsed)
            {
                return;
            }

            if (args.KeyCode == MgKeys.V)
            {
                args.Use();
                VoipPushToTalkButtonState(true);
            }
        }

        private void OnInputRootKeyUp(IMgKeyUpArgs args)
        {
            if (args.KeyCode == MgKeys.V)
            {
                VoipPushToTalkButtonState(false);
            }
        }

        /// <summary>
        /// Switches the model mode by applying a StateData with the new state. Pressing the button
        /// of the current state does nothing except clear the autoplay flag set by the autoplay
        /// button.
        /// </summary>
        private void OnModelStateButtonPressed(StateData.ModelStates state)
        {
            _isAutoPlayModeSelected = false;
            
            if (state == _sceneManager.ModelState.Value)
            {
                return;
            }

            var stateData = new StateData() { ModelState = state };
            var change = new SceneObjectChangeData();

            // Expand mode carries the expand settings currently shown in the UI for the expand
            // root, so entering it reuses the sliders, method and point as they stand.
            if (state == StateData.ModelStates.Expand)
            {
                var expandChange = stateData.GetSceneObjectChangeData(
                    _sceneManager.ExpandRootView.Value.Id, true);
                expandChange.ExpandData = GetExpandData();
            }
            else if (state == StateData.ModelStates.Animation)
            {
                // Animation mode carries the selected root's animation, paused, only when a root
                // is selected and its animator holds a non-default animation name; otherwise only
                // the mode changes.
                if (_view.AnimationRootDropdown.SelectedOption?.Tag is SceneObjectView animationRootView &&
                    animationRootView.Animator.AnimationName.Value !=
                    AnimationData.Defaults.AnimationName)
                {
                    var animationChange = stateData.GetSceneObjectChangeData(animationRootView.Id, true);
                    animationChange.AnimationData = GetSelectedAnimationRootChange().AnimationData;
                    animationChange.AnimationData.IsPaused = true;
                }
            }

            _stateManager.ApplyChange(stateData, false);
        }

        private void OnArTrackingModeButtonPressed(ExplorerSceneController.TrackingMode mode)
        {
            _sceneController.SetActiveTrackingMode(mode);
        }

        /// <summary>
        /// The state list is shown only when settings are closed and the visibility key allows it.
        /// </summary>
        private void UpdatePlayerUiViewVisibility()
        {
            _view.StateListPanel.gameObject.SetActive(!_isSettingsPanelVisible.Value &&
                _playerUiVisibilityController.ResolveUiKeyVisibility("RootLevel.StateList"));

            _view.UpdateUiVisibility(_explorerClient.IsPresenter, _sceneController.IsArSupported.Value);

            // When the menu bar has no selection but a menu is still recorded here, the menu is
            // closed without toggling: None yields a null menu that differs from _selectedMenu, so
            // UnselectMenuOption runs.
            if (_view.MenuBar.SelectedOption == MenuBar.MenuOption.None && _selectedMenu != null)
            {
                SelectMainMenuOption(MenuBar.MenuOption.None, false);
            }
        }

        /// <summary>
        /// Selecting the open menu toggles Collapsed to Expanded and Expanded to closed; selecting
        /// another menu opens it; None closes. For example, pressing Modes twice when it has
        /// collapsible options gives Collapsed, then Expanded, and a third press closes it.
        /// </summary>
        private void SelectMainMenuOption(MenuBar.MenuOption menuOption, bool toggleContentState = true, bool updateCurrentTool = true)
        {
            if (_selectedMenu == null && menuOption == MenuBar.MenuOption.None)
            {
                return;
            }

            if (updateCurrentTool)
            {
                // Leaving the modes menu while the current tool needs custom free-play mode
                // switches to the default tool; callers pass updateCurrentTool false when they are
                // themselves reacting to a tool change.
                if (menuOption != MenuBar.MenuOption.Modes &&
                    _toolList.CurrentTool.Value.RequiresFreeplayMode == Tool.RequiredFreeplayMode.Custom)
                {
                    _signalBus.TryFire(new ChangeToolSignal(Tool.DefaultTool));
                }
            }

            // First throws if no main menu item matches the option.
            var menu = menuOption != MenuBar.MenuOption.None
                ? _view.MainMenuItems.Where(item => item.MenuOption == menuOption).First()
                : null;

            if (menu == _selectedMenu)
            {
                if (toggleContentState)
                {
                    Assert.That(_menuContentState != MenuContentState.Closed,
                        "Cannot have closed menu state with a selected menu");

                    if (_menuContentState == MenuContentState.Collapsed)
                    {
                        _menuContentState = MenuContentState.Expanded;
                    }
                    else if (_menuContentState == MenuContentState.Expanded)
                    {
                        UnselectMenuOption();
                    }
                    else
                    {
                        throw new NotImplementedException(
                            $"MenuContentState '{_menuContentState}' missing");
                    }
                }
            }
            else if (menu != null)
            {
                _selectedMenu = menu;
                _view.MenuBar.SelectedOption = menuOption;

                // A newly opened menu starts collapsed only if the panel isn't already expanded
                // and some option has collapsed content and is interactable; switching menus while
                // expanded keeps the expanded panel.
                if (_menuContentState != MenuContentState.Expanded
                    && _selectedMenu.MenuItemOptions.Any(option => HasCollapsedContent(option) && option.IsInteractable))
                {
                    _menuContentState = MenuContentState.Collapsed;
                }
                else
                {
                    _menuContentState = MenuContentState.Expanded;
                }

                SelectDefaultMenuOption();
            }
            else
            {
                UnselectMenuOption();
            }

            RefreshContent();
        }

        private void UnselectMenuOption()
        {
            _selectedMenu = null;
            _selectedMenuOption = null;
            _view.MenuBar.SelectedOption = MenuBar.MenuOption.None;
            _menuContentState = MenuContentState.Closed;
        }

        /// <summary>
        /// Picks the option a freshly opened menu shows. The modes menu follows the autoplay flag
        /// or the model state, the AR menu follows the active tracking mode, and other menus take
        /// their first option that fits the content state. The chosen option's action is then
        /// invoked and any autoplay is cancelled.
        /// </summary>
        private void SelectDefaultMenuOption()
        {
            if (_selectedMenu == _view.FreePlayModeMenuItem)
            {
                if (_isAutoPlayModeSelected)
                {
                    _selectedMenuOption = _view.FreePlayModeAutoPlayOption;
                }
                else
                {
                    // Original and custom states both map to the custom option; a model state not
                    // listed leaves the previous option in place.
                    switch (_sceneManager.ModelState.Value)
                    {
                        case StateData.ModelStates.OriginalState:
                        case StateData.ModelStates.Custom:
                            _selectedMenuOption = _view.FreePlayModeCustomOption;
                            break;
                        case StateData.ModelStates.Animation:
                            _selectedMenuOption = _view.FreePlayModeAnimationOption;
                            break;
                        case StateData.ModelStates.Expand:
                            _selectedMenuOption = _view.FreePlayModeExpandOption;
                            break;
                    }
                }
            }
            else if (_selectedMenu == _view.ArModeMenuItem && _sceneController.ActiveTrackingMode.HasValue &&
                _sceneController.ActiveTrackingMode.Value != ExplorerSceneController.TrackingMode.Invalid)
            {
                switch (_sceneController.ActiveTrackingMode.Value)
                {
                    case ExplorerSceneController.TrackingMode.Image:
                        Assert.That(_selectedMenu.MenuItemOptions.Contains(_view.ArImageModeMenuItemOption),
                            "Menu Options should contain Image Tracking Mode if active mode is Image");
                        _selectedMenuOption = _view.ArImageModeMenuItemOption;
                        break;
                    case ExplorerSceneController.TrackingMode.Surface:
                        Assert.That(_selectedMenu.MenuItemOptions.Contains(_view.ArSurfaceModeMenuItemOption),
                            "Menu Options should contain Surface Tracking Mode if active mode is Surface");
                        _selectedMenuOption = _view.ArSurfaceModeMenuItemOption;
                        break;
                    case ExplorerSceneController.TrackingMode.Object:
                        Assert.That(_selectedMenu.MenuItemOptions.Contains(_view.ArObjectModeMenuItemOption),
                            "Menu Options should contain Object Tracking Mode if active mode is Object");
                        _selectedMenuOption = _view.ArObjectModeMenuItemOption;
                        break;
                }
            }
            else if (_selectedMenu != null)
            {
                // Collapsed mode needs an option with collapsed content that is also interactable;
                // expanded mode only needs interactability. FirstOrDefault leaves the option null
                // when none qualifies.
                if (_menuContentState == MenuContentState.Collapsed)
                {
                    _selectedMenuOption = _selectedMenu.MenuItemOptions
                        .Where(option => HasCollapsedContent(option) && option.IsInteractable)
                        .FirstOrDefault();
                }
                else if (_menuContentState == MenuContentState.Expanded)
                {
                    _selectedMenuOption = _selectedMenu.MenuItemOptions
                        .Where(option => option.IsInteractable)
                        .FirstOrDefault();
                }
                else
                {
                    throw new InvalidOperationException(
                        $"MenuContent state '{_menuContentState}' is not allowed when there is a selected menu");
                }
            }
            else
            {
                _selectedMenuOption = null;
            }

            _selectedMenuOption?.Action?.Invoke();
            _autoplayStateController.CancelAutoplay();
        }

        private void OnSettingsButtonClicked(bool isEnabled)
        {
            _isSettingsPanelVisible.Value = isEnabled;
        }

        /// <summary>
        /// With the comment panel open, content, bottom, tool and state panels and both settings
        /// buttons are hidden. With only settings open, the close button shows and the open button
        /// hides. With neither open, the open button and the other panels return, the state list
        /// subject to its visibility key.
        /// </summary>
        private void OnPanelVisiblityChanged()
        {
            var settingsPanelVisible = _isSettingsPanelVisible.Value;
            var commentPanelVisible = _view.CommentPanel.IsRootPanelVisible.Value;

            _view.SettingsPanelRect.gameObject.SetActive(settingsPanelVisible);
            _view.CommentPanelRect.gameObject.SetActive(commentPanelVisible);

            _view.OpenSettingsButton.gameObject.SetActive(!settingsPanelVisible && !commentPanelVisible);
            _view.CloseSettingsButton.gameObject.SetActive(settingsPanelVisible && !commentPanelVisible);

            _view.ContentPanel.gameObject.SetActive(!settingsPanelVisible && !commentPanelVisible);
            _view.BottomPanel.gameObject.SetActive(!settingsPanelVisible && !commentPanelVisible);
            _view.ToolListPanel.gameObject.SetActive(!settingsPanelVisible && !commentPanelVisible);
            _view.StateListPanel.gameObject.SetActive(!settingsPanelVisible && !commentPanelVisible &&
                _playerUiVisibilityController.ResolveUiKeyVisibility("RootLevel.StateList"));

            // This handler may run before SetupClickBlocker has created the overlay, so the null
            // check is required.
            if (_clickBlocker != null)
            {
                _clickBlocker.gameObject.SetActive(settingsPanelVisible);
            }

            _menuActionHandler.HideDisplay();
        }

        /// <summary>
        /// Rebuilds image and object tracker dropdowns and the AR menu's option list from the
        /// tracking-enabled flags. A disabled tracking type leaves its dropdowns empty. An enabled
        /// one with no file id gets a single placeholder tagged Guid.Empty.
        /// </summary>
        private void UpdateArTrackingOptions()
        {
            _view.ArImageTrackingModeDropdown.ClearOptions();
            _view.CollapsedArImageDropdown.ClearOptions();
            if (_sceneController.IsImageTrackingEnabled.Value)
            {
                var imageTrackerFileId = _sceneController.ImageTrackerFileId.Value;
                if (imageTrackerFileId != Guid.Empty)
                {
                    const string imageTrackerText = "Image";

                    _view.ArImageTrackingModeDropdown.AddOption(imageTrackerText, null, imageTrackerFileId);
                    _view.CollapsedArImageDropdown.AddOption(imageTrackerText, null, imageTrackerFileId);
                }

                // Runs after the optional real entry is added, so the placeholder appears only
                // when the file id was Guid.Empty.
                if (_view.ArImageTrackingModeDropdown.Options.Count == 0)
                {
                    const string noImageText = "No Image Set";

                    _view.ArImageTrackingModeDropdown.AddOption(noImageText, null, Guid.Empty);
                    _view.CollapsedArImageDropdown.AddOption(noImageText, null, Guid.Empty);
                }
            }

            _view.ArObjectTrackingModeDropdown.ClearOptions();
            _view.CollapsedArObjectDropdown.ClearOptions();
            if (_sceneController.IsObjectTrackingEnabled.Value)
            {
                var objectTrackerFileId = _sceneController.ObjectTrackerFileId.Value;
                if (objectTrackerFileId != Guid.Empty)
                {
                    const string objectTrackerText = "3D Object";

                    _view.ArObjectTrackingModeDropdown.AddOption(objectTrackerText, null, objectTrackerFileId);
                    _view.CollapsedArObjectDropdown.AddOption(objectTrackerText, null, objectTrackerFileId);
                }

                if (_view.ArObjectTrackingModeDropdown.Options.Count == 0)
                {
                    const string noObjectText = "No 3D Object set";

                    _view.ArObjectTrackingModeDropdown.AddOption(noObjectText, null, Guid.Empty);
                    _view.CollapsedArObjectDropdown.AddOption(noObjectText, null, Guid.Empty);
                }
            }

            // The three tracking options are removed and the enabled ones added back in surface,
            // image, object order, so the menu lists them in this order whatever was there before.
            _view.ArModeMenuItem.MenuItemOptions.Remove(_view.ArSurfaceModeMenuItemOption);
            _view.ArModeMenuItem.MenuItemOptions.Remove(_view.ArImageModeMenuItemOption);
            _view.ArModeMenuItem.MenuItemOptions.Remove(_view.ArObjectModeMenuItemOption);

            if (_sceneController.IsSurfaceTrackingEnabled.Value)
            {
                _view.ArModeMenuItem.MenuItemOptions.Add(_view.ArSurfaceModeMenuItemOption);
            }

            if (_sceneController.IsImageTrackingEnabled.Value)
            {
                _view.ArModeMenuItem.MenuItemOptions.Add(_view.ArImageModeMenuItemOption);
            }

            if (_sceneController.IsObjectTrackingEnabled.Value)
            {
                _view.ArModeMenuItem.MenuItemOptions.Add(_view.ArObjectModeMenuItemOption);
            }

            // Content is rebuilt only when the AR menu is open, since other menus don't list these
            // options.
            if (_selectedMenu == _view.ArModeMenuItem)
            {
                RefreshContent();
            }
        }

        /// <summary>
        /// A tool that needs custom free-play mode opens the modes menu on the custom option, or
        /// closes the menu when the modes menu is hidden. updateCurrentTool is false so this
        /// doesn't fire a tool change back to the default tool.
        /// </summary>
        private void OnToolChanged(ITool tool)
        {
            if (tool.RequiresFreeplayMode == Tool.RequiredFreeplayMode.Custom)
            {
                if (_playerUiVisibilityController.ResolveUiKeyVisibility("MainMenu.Modes"))
                {
                    SelectMainMenuOption(MenuBar.MenuOption.Modes, false, false);
                    SelectMenuItemOption(null, _view.FreePlayModeCustomOption);
                }
                else
                {
                    SelectMainMenuOption(MenuBar.MenuOption.None, false, false);
                }
            }
        }

        // Show the previous collapsed content panel
        private void CollapsedPreviousButtonPressed()
        {
            Assert.That(_selectedMenu != null && _selectedMenuOption != null,
                "Collapsed content should not be shown without selecting menu options");

            // Walks backwards with wrap-around until an option has collapsed content and is
            // interactable; with 3 options and the current at index 0, --index gives -1 and
            // Mathf.Repeat(-1, 3) gives 2. The loop reaches the current option again after a full
            // cycle, which then qualifies only if it also meets both conditions.
            var index = _selectedMenu.MenuItemOptions.IndexOf(_selectedMenuOption);

            do
            {
                index = (int)Mathf.Repeat(--index, _selectedMenu.MenuItemOptions.Count);
            } while (!HasCollapsedContent(_selectedMenu.MenuItemOptions[index]) ||
                !_selectedMenu.MenuItemOptions[index].IsInteractable);

            SelectMenuItemOption(null, _selectedMenu.MenuItemOptions[index]);
        }

        // Show the next collapsed content panel
        private void CollapsedNextButtonPressed()
        {
            Assert.That(_selectedMenu != null && _selectedMenuOption != null,
                "Collapsed content should not be shown without selecting menu options");

            // Same walk forwards: with 3 options and the current at index 2, ++index gives 3 and
            // Mathf.Repeat(3, 3) gives 0, wrapping to the first option.
            var index = _selectedMenu.MenuItemOptions.IndexOf(_selectedMenuOption);

            do
            {
                index = (int)Mathf.Repeat(++index, _selectedMenu.MenuItemOptions.Count);
            } while (!HasCollapsedContent(_selectedMenu.MenuItemOptions[index]) ||
                !_selectedMenu.MenuItemOptions[index].IsInteractable);

            SelectMenuItemOption(null, _selectedMenu.MenuItemOptions[index]);
        }

        private void MenuItemOptionPressed(IMgListRowModel row, PlayerUiView.MainMenuItemOption menuOption)
        {
            SelectMenuItemOption(row, menuOption);
        }

        /// <summary>
        /// Reselecting the current option returns at once, so its action isn't invoked again. A
        /// change to any option other than custom resets a custom-mode tool to the default. Only
        /// the content area matching the content state is rebuilt.
        /// </summary>
        public void SelectMenuItemOption(IMgListRowModel row, PlayerUiView.MainMenuItemOption menuOption)
        {
            if (_selectedMenuOption == menuOption)
            {
                return;
            }

            // Row highlighting is only done for presses on the left list; calls from code pass a
            // null row and leave highlights as they are.
            if (row != null)
            {
                HighlightLeftRow(row);
            }

            _selectedMenuOption = menuOption;

            if (_selectedMenuOption != _view.FreePlayModeCustomOption &&
                _toolList.CurrentTool.Value.RequiresFreeplayMode == Tool.RequiredFreeplayMode.Custom)
            {
                _signalBus.TryFire(new ChangeToolSignal(Tool.DefaultTool));
            }

            _selectedMenuOption?.Action?.Invoke();
            _autoplayStateController.CancelAutoplay();

            if (_menuContentState == MenuContentState.Collapsed)
            {
                ClearCollapsedContent();
                FillCollapsedContent();
            }
            else if (_menuContentState == MenuContentState.Expanded)
            {
                ClearRightContent();
                FillRightContent();
            }
        }

        private void HighlightLeftRow(IMgListRowModel row)
        {
            foreach (var line in _view.LeftContentList.Rows)
            {
                var isUsed = line.IsInteractable;
                var viewRegistry = line.View.Registry;

                if (line.View.Root != null)
                {
                    var active = line == row;
                    var highlight = viewRegistry.Get<IMgImage>("RowSelected");
                    var textColor = viewRegistry.Get<IMgText>("txt_label");

                    highlight.gameObject.SetActive(active);
                    // Non-interactable rows always use the disabled color; interactable rows use
                    // the highlight color when they are the pressed row and the default color
                    // otherwise.
                    textColor.Color = isUsed ? active ? _view.HighlightedTextColor : _view.DefaultTextColor : _view.DisabledTextColor;
                }
            }
        }

        /// <summary>
        /// The visibility toggle is on when at least one considered object is hidden, the highlight
        /// toggle when all are highlighted. For an empty list All returns true, which turns
        /// visibility off and highlight on.
        /// </summary>
        private void UpdateFreeModeUi()
        {
            var selected = ListPool<SceneObjectView>.Instance.Spawn();
            PopulateSelected(selected);

            _view.VisibilityToggle.IsOn = !selected.All(x => x.IsVisible);
            _view.HighlightToggle.IsOn = selected.All(x => x.IsHighlighted);

            ListPool<SceneObjectView>.Instance.Despawn(selected);
        }

        /// <summary>
        /// Fills the list with the selected objects that lie under any free-play root, or with all
        /// of those objects when none is selected. Returns whether any selected object was found,
        /// which the toggle handlers use to choose between per-object and global changes.
        /// </summary>
        private bool PopulateSelected(List<SceneObjectView> selected)
        {
            _zoneHandlePopulateSelected.Auto();

            var found = false;

            var sceneObjectViews = ListPool<SceneObjectView>.Instance.Spawn();

            for (var i = 0; i < _sceneManager.SceneObjectViews.Count; i++)
            {
                var sceneObjectView = _sceneManager.SceneObjectViews[i];
                var match = false;
                
                for (var j = 0; j < _sceneManager.FreePlayRootViews.Count; j++)
                {
                    var freePlayRootView = _sceneManager.FreePlayRootViews[j];

                    // An object is considered when ViewIsParentOrSelf matches any free-play root;
                    // the inner loop stops at the first match.
                    if (sceneObjectView.ViewIsParentOrSelf(freePlayRootView))
                    {
                        match = true;
                        break;
                    }
                }

                if (match)
                {
                    sceneObjectViews.Add(sceneObjectView);
                }
            }

            foreach (var sceneObject in sceneObjectViews)
            {
                if (sceneObject.IsSelected)
                {
                    found = true;
                    selected.Add(sceneObject);
                }
            }

            if (selected.Count == 0)
            {
                selected.AddRange(sceneObjectViews);
            }
            
            ListPool<SceneObjectView>.Instance.Despawn(sceneObjectViews);

            return found;
        }

        /// <summary>
        /// Only an expanded panel is reduced to its collapsed widget; closed and collapsed states
        /// are left unchanged.
        /// </summary>
        private void CollapseContentPanels()
        {
            if (_menuContentState != MenuContentState.Expanded)
            {
                return;
            }

            _menuContentState = MenuContentState.Collapsed;
            RefreshContent();
        }

        /// <summary>
        /// Moves the root dropdown to this root unless the root's animator is paused at time
        /// exactly 1 or the root is already selected. SelectOptionByTag is passed true.
        /// </summary>
        private void UpdateAnimationRootDropdownOnAnimatorStateChange(SceneObjectView animationRootView)
        {
            if (animationRootView.Animator.IsPaused.Value && animationRootView.Animator.AnimationTime.Value == 1f)
            {
                return;
            }

            if (_view.AnimationRootDropdown.SelectedOption?.Tag as SceneObjectView == animationRootView)
            {
                return;
            }

            _view.AnimationRootDropdown.SelectOptionByTag(animationRootView, true);
        }

        #region Auto Play

        private void OnIsPausedChanged(bool isPaused)
        {
            _view.CollapsedAnimationPlayStateToggle.IsOn = !isPaused;
            _view.AnimationPlayStateToggle.IsOn = !isPaused;
        }

        /// <summary>
        /// First throws if no option text equals the name. The same index is written to both
        /// dropdowns, which works because RefreshAnimationDropdowns fills both from the same names
        /// list.
        /// </summary>
        private void OnAnimationNameChanged(string name)
        {
            var option = _view.AnimationDropdown.Options.First(x => x.Text == name);
            var index = _view.AnimationDropdown.Options.IndexOf(option);
            _view.AnimationDropdown.Value = index;
            _view.CollapsedAnimationDropdown.Value = index;
        }

        /// <summary>
        /// Matches speeds by exact float equality against AnimationSpeeds; a speed with no entry
        /// leaves the dropdown unchanged.
        /// </summary>
        private void OnAnimationPlaySpeedChanged(float speed)
        {
            for (var i = 0; i < AnimationData.AnimationSpeeds.Count; i++)
            {
                if (AnimationData.AnimationSpeeds[i].Value == speed)
                {
                    _view.AnimationPlaySpeedDropdown.Value = i;
                }
            }
        }

        private void OnAnimationPlayModeChanged(AnimationData.AnimationPlayModes mode)
        {
            _view.AnimationPlayModeDropdown.Value = (int)mode;
        }

        /// <summary>
        /// The slider is not overwritten while its ModifiedStream value is true, so model time
        /// updates don't fight the user. PingPong maps time 1.3 to 0.7 and Repeat maps it to 0.3,
        /// while Once shows the raw value.
        /// </summary>
        private void OnAnimationNormalizedTimeChanged(
            SceneObjectView view, float animationTime)
        {
            if (!_view.AnimationTimeSlider.ModifiedStream.Value)
            {
                var animator = view.Animator;

                if (animator.PlayMode.Value == AnimationData.AnimationPlayModes.PingPong)
                {
                    _view.AnimationTimeSlider.Value = Mathf.PingPong(animationTime, 1);
                }
                else if (animator.PlayMode.Value == AnimationData.AnimationPlayModes.Once)
                {
                    _view.AnimationTimeSlider.Value = animationTime;
                }
                else
                {
                    _view.AnimationTimeSlider.Value =
                        Mathf.Repeat(animationTime, 1);
                }
            }
        }

        #endregion

        #region Expand

        /// <summary>
        /// Selects the dropdown index whose tag equals the method, then shows the expand point
        /// fields only for the two center-based methods, filled from the root's current point.
        /// </summary>
        private void OnExpansionMethodChanged(ExpandData.ExpansionMethods mode)
        {
            for (var i = 0; i < _view.ExpansionMethodDropdown.Options.Count; i++)
            {
                if ((ExpandData.ExpansionMethods)_view.ExpansionMethodDropdown.Options[i].Tag == mode)
                {
                    _view.ExpansionMethodDropdown.Value = i;
                    break;
                }
            }

            if (mode is ExpandData.ExpansionMethods.SimpleExplodeCenter
                or ExpandData.ExpansionMethods.SimpleExplodeCenterRandom)
            {
                var expandRootView = _sceneManager.ExpandRootView.Value;

                _view.ExpandPointPanel.gameObject.SetActive(true);
                _view.ExpandPointX.Text = expandRootView.ExpandPoint.Value.x.ToString();
                _view.ExpandPointY.Text = expandRootView.ExpandPoint.Value.y.ToString();
                _view.ExpandPointZ.Text = expandRootView.ExpandPoint.Value.z.ToString();
            }
            else
            {
                _view.ExpandPointPanel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Any positive axis component turns that axis toggle on; GetExpandAxisCull writes 1 or 0
        /// back.
        /// </summary>
        private void OnExpandAxisCullChanged(Vector3 axisCull)
        {
            _view.ExpandAxisX.IsOn = axisCull.x > 0f;
            _view.ExpandAxisY.IsOn = axisCull.y > 0f;
            _view.ExpandAxisZ.IsOn = axisCull.z > 0f;
        }

        private void OnExpandPointChanged(Vector3 expansionPoint)
        {
            _view.ExpandPointX.Text = expansionPoint.x.ToString();
            _view.ExpandPointY.Text = expansionPoint.y.ToString();
            _view.ExpandPointZ.Text = expansionPoint.z.ToString();
        }

        /// <summary>
        /// Each slider is updated only while it isn't being modified, so dragging one slider isn't
        /// reset by the change it just produced.
        /// </summary>
        private void OnExpandPercentChanged(float percent)
        {
            if (!_view.ExpansionPercentSlider.ModifiedStream.Value)
            {
                _view.ExpansionPercentSlider.Value = percent;
            }

            if (!_view.CollapsedExpandSlider.ModifiedStream.Value)
            {
                _view.CollapsedExpandSlider.Value = percent;
            }
        }

        #endregion

        #region Animations

        private void AnimationRootDropDownChanged(DropdownSelectionChange args)
        {
            if (args.UserModified)
            {
                RefreshAnimationDropdowns();
            }
        }

        /// <summary>
        /// Rebuilds both animation dropdowns from the selected root's animation names and
        /// resubscribes to that root's animator, flushing the previous root's subscriptions first.
        /// Without a root both show a single "None" option.
        /// </summary>
        private void RefreshAnimationDropdowns()
        {
            _view.AnimationDropdown.ClearOptions();
            _view.CollapsedAnimationDropdown.ClearOptions();

            // Only the selected root's subscriptions are flushed. Per-animator watchers from
            // OnAnimationRootViewsChanged survive a rebuild.
            _animationRootSubscriptions.Flush();

            if (_view.AnimationRootDropdown.SelectedOption?.Tag is SceneObjectView animationRootView)
            {
                var names = animationRootView.Animator.AnimationNames;
                _view.AnimationDropdown.AddOptions(names);
                _view.CollapsedAnimationDropdown.AddOptions(names);

                animationRootView.Animator.IsPaused.Subscribe(OnIsPausedChanged)
                    .AddTo(_animationRootSubscriptions);
                animationRootView.Animator.AnimationName.Subscribe(OnAnimationNameChanged)
                    .AddTo(_animationRootSubscriptions);
                animationRootView.Animator.PlayMode.Subscribe(OnAnimationPlayModeChanged)
                    .AddTo(_animationRootSubscriptions);
                animationRootView.Animator.PlaySpeed.Subscribe(OnAnimationPlaySpeedChanged)
                    .AddTo(_animationRootSubscriptions);
                animationRootView.Animator.AnimationTime.Subscribe(animationTime =>
                    OnAnimationNormalizedTimeChanged(animationRootView, animationTime))
                    .AddTo(_animationRootSubscriptions);
            }
            else
            {
                _view.AnimationDropdown.AddOption("None", null, null);
                _view.CollapsedAnimationDropdown.AddOption("None", null, null);

                _view.AnimationDropdown.Value = 0;
            }

            UpdateAnimationSelectablesInteractiveState();
        }

        /// <summary>
        /// A user choice in the expanded dropdown is copied to the collapsed one before the state
        /// change, so both show the same animation; interactability is refreshed for any change.
        /// </summary>
        private void AnimationDropdownChanged(DropdownSelectionChange args)
        {
            if (args.UserModified)
            {
                _view.CollapsedAnimationDropdown.Value =
                    _view.AnimationDropdown.Value;

                UpdateSelectedRootAnimationState();
            }

            UpdateAnimationSelectablesInteractiveState();
        }

        private void AnimationCollapsedDropdownChanged(DropdownSelectionChange args)
        {
            if (args.UserModified)
            {
                _view.AnimationDropdown.Value = _view.CollapsedAnimationDropdown.Value;

                UpdateSelectedRootAnimationState();
            }

            UpdateAnimationSelectablesInteractiveState();
        }

        /// <summary>
        /// The speed comes from the selected option's tag, which holds the float value added in
        /// Initialize.
        /// </summary>
        private void AnimationPlaySpeedDropdownChanged(DropdownSelectionChange args)
        {
            if (args.UserModified)
            {
                var change = GetSelectedAnimationRootChange();
                change.AnimationData.AnimationPlaySpeed =
                    (float)_view.AnimationPlaySpeedDropdown.SelectedOption.Tag;
                _stateManager.ApplyChange(change, true);
            }
        }

        private void AnimationPlayModeDropdownChanged(DropdownSelectionChange args)
        {
            if (args.UserModified)
            {
                var change = GetSelectedAnimationRootChange();

                change.AnimationData.AnimationPlayMode =
                    (AnimationData.AnimationPlayModes)_view.AnimationPlayModeDropdown.Value;
                _stateManager.ApplyChange(change, true);
            }
        }

        /// <summary>
        /// Does nothing unless a root is selected and its animation isn't the default one;
        /// otherwise sends the snapshot with IsPaused flipped from the animator's current value.
        /// </summary>
        private void AnimationPlayStateButtonPressed()
        {
            if (_view.AnimationRootDropdown.SelectedOption?.Tag as SceneObjectView is not { } animationRootView ||
                animationRootView.Animator.AnimationName.Value == AnimationData.Defaults.AnimationName)
            {
                return;
            }

            var change = GetSelectedAnimationRootChange();
            change.AnimationData.IsPaused = !animationRootView.Animator.IsPaused.Value;
            _stateManager.ApplyChange(change, true);
        }

        /// <summary>
        /// Only slider moves made while ModifiedStream is true become changes; scrubbing also
        /// pauses the animation at the chosen time.
        /// </summary>
        private void AnimationTimeSliderChanged(float value)
        {
            if (_view.AnimationTimeSlider.ModifiedStream.Value)
            {
                var change = GetSelectedAnimationRootChange();
                change.AnimationData.AnimationNormalizedTime = _view.AnimationTimeSlider.Value;
                change.AnimationData.IsPaused = true;
                _stateManager.ApplyChange(change, true);
            }
        }

        private void ExpansionMethodDropdownChanged(DropdownSelectionChange args)
        {
            if (args.UserModified)
            {
                _stateManager.ApplyChange(
                    new SceneObjectChangeData
                    {
                        Id = _sceneManager.ExpandRootView.Value.Id,
                        ExpandData = GetExpandData()
                    },
                    true);
            }
        }

        /// <summary>
        /// Mirrors the value onto the collapsed slider, then sends the whole expand settings from
        /// the view; the collapsed slider's handler does the same the other way.
        /// </summary>
        private void ExpansionPercentSliderChanged(float value)
        {
            if (_view.ExpansionPercentSlider.ModifiedStream.Value)
            {
                _view.CollapsedExpandSlider.Value = _view.ExpansionPercentSlider.Value;

                _stateManager.ApplyChange(
                    new SceneObjectChangeData
                    {
                        Id = _sceneManager.ExpandRootView.Value.Id,
                        ExpandData = GetExpandData()
                    },
                    true);
            }
        }

        private void CollapsedExpansionPercentSliderChanged(float value)
        {
            if (_view.CollapsedExpandSlider.ModifiedStream.Value)
            {
                _view.ExpansionPercentSlider.Value = _view.CollapsedExpandSlider.Value;

                _stateManager.ApplyChange(
                    new SceneObjectChangeData
                    {
                        Id = _sceneManager.ExpandRootView.Value.Id,
                        ExpandData = GetExpandData()
                    },
                    true);
            }
        }

        /// <summary>
        /// Only user-made toggle changes are applied; GetExpandData then reads all three axes from
        /// the view, not only the toggle that fired.
        /// </summary>
        private void OnViewExpandAxisChanged(
            ToggleValueChange? x = null, ToggleValueChange? y = null, ToggleValueChange? z = null)
        {
            if ((x.HasValue && x.Value.UserModified) ||
                (y.HasValue && y.Value.UserModified) ||
                (z.HasValue && z.Value.UserModified))
            {
                _stateManager.ApplyChange(
                    new SceneObjectChangeData
                    {
                        Id = _sceneManager.ExpandRootView.Value.Id,
                        ExpandData = GetExpandData()
                    },
                    true);
            }
        }

        /// <summary>
        /// Animation choice needs a selected root; speed, mode, time slider and play toggles
        /// further need a selected animation whose text isn't "None".
        /// </summary>
        private void UpdateAnimationSelectablesInteractiveState()
        {
            var animationRootActive = _view.AnimationRootDropdown.SelectedOption?.Tag as SceneObjectView != null;
            _view.AnimationDropdown.interactable = animationRootActive;
            _view.CollapsedAnimationDropdown.interactable = animationRootActive;

            var animationActive = animationRootActive && _view.AnimationDropdown.SelectedOption != null &&
                _view.AnimationDropdown.SelectedOption.Text != "None";

            _view.AnimationPlaySpeedDropdown.interactable = animationActive;
            _view.AnimationPlayModeDropdown.interactable = animationActive;
            _view.AnimationTimeSlider.interactable = animationActive;
            _view.AnimationPlayStateToggle.interactable = animationActive;
            _view.CollapsedAnimationPlayStateToggle.interactable = animationActive;
        }

        /// <summary>
        /// Starts the chosen animation from time 0 and also sets the model state to Animation, so
        /// choosing an animation switches the mode in the same state change.
        /// </summary>
        private void UpdateSelectedRootAnimationState()
        {
            var change = GetSelectedAnimationRootChange();
            change.AnimationData.AnimationName = _view.AnimationDropdown.Options[
                _view.AnimationDropdown.Value].Text;
            change.AnimationData.AnimationEnabled = true;
            change.AnimationData.AnimationNormalizedTime = 0;

            var stateData = new StateData()
            {
                ModelState = StateData.ModelStates.Animation,
                SceneObjectChanges = new Dictionary<Pid, SceneObjectChangeData>
                {
                    {change.Id, change}
                }
            };

            _stateManager.ApplyChange(stateData, false);
        }

        /// <summary>
        /// Returns null when no root is selected; otherwise a snapshot of the root animator's
        /// current data with animation enabled, which callers change in one field before applying.
        /// </summary>
        private SceneObjectChangeData GetSelectedAnimationRootChange()
        {
            SceneObjectChangeData change = null;

            if (_view.AnimationRootDropdown.SelectedOption?.Tag as SceneObjectView is { } animationRoot)
            {
                change = new SceneObjectChangeData()
                {
                    Id = animationRoot.Id,
                    AnimationData = new AnimationData()
                };
                animationRoot.Animator.GetAnimationData(change.AnimationData);
                change.AnimationData.AnimationEnabled = true;
            }

            return change;
        }

        /// <summary>
        /// Every expand change is built from the full set of view values, so one control's change
        /// also sends the current method, percent, axes and point.
        /// </summary>
        private ExpandData GetExpandData()
        {
            return new ExpandData()
            {
                ExpandEnabled = true,
                ExpansionMethod = GetExpandMethod(),
                ExpandPercent = GetExpandPercent(),
                ExpandAxisCull = GetExpandAxisCull(),
                ExpandPoint = GetExpandPoint()
            };
        }

        private ExpandData.ExpansionMethods GetExpandMethod()
        {
            return (ExpandData.ExpansionMethods)_view.ExpansionMethodDropdown.SelectedOption.Tag;
        }

        private float GetExpandPercent()
        {
            return _view.ExpansionPercentSlider.Value;
        }

        private Vector3 GetExpandAxisCull()
        {
            return new Vector3(
                _view.ExpandAxisX.IsOn ? 1 : 0,
                _view.ExpandAxisY.IsOn ? 1 : 0,
                _view.ExpandAxisZ.IsOn ? 1 : 0);
        }

        /// <summary>
        /// Parses each field with float.TryParse in the current culture; a field that fails becomes
        /// 0 in the result and is rewritten to "0" in the view.
        /// </summary>
        private Vector3 GetExpandPoint()
        {
            var expandPoint = Vector3.zero;

            if (!float.TryParse(_view.ExpandPointX.Text, out expandPoint.x))
            {
                _view.ExpandPointX.Text = "0";
            }

            if (!float.TryParse(_view.ExpandPointY.Text, out expandPoint.y))
            {
                _view.ExpandPointY.Text = "0";
            }

            if (!float.TryParse(_view.ExpandPointZ.Text, out expandPoint.z))
            {
                _view.ExpandPointZ.Text = "0";
            }

            return expandPoint;
        }

        private void OnExpandPointFocusGained()
        {
            var expandRootView = _sceneManager.ExpandRootView.Value;
            _savedExpandPoint = expandRootView.ExpandPoint.Value;
        }

        /// <summary>
        /// Starts from the point saved on focus and replaces the edited axis if the text parses.
        /// The change sent is built from the view fields before they are rewritten. The fields then
        /// show the saved point with the edited axis, so unparsable text is replaced by the saved
        /// value.
        /// </summary>
        private void OnExpandPointFocusLost(IMgInputField field)
        {
            var expandPoint = _savedExpandPoint;

            if (float.TryParse(field.Text, out var n))
            {
                if (field == _view.ExpandPointX)
                {
                    expandPoint.x = n;
                }
                else if (field == _view.ExpandPointY)
                {
                    expandPoint.y = n;
                }
                else if (field == _view.ExpandPointZ)
                {
                    expandPoint.z = n;
                }
            }

            _stateManager.ApplyChange(
                new SceneObjectChangeData
                {
                    Id = _sceneManager.ExpandRootView.Value.Id,
                    ExpandData = GetExpandData()
                },
                true);

            _view.ExpandPointX.Text = expandPoint.x.ToString();
            _view.ExpandPointY.Text = expandPoint.y.ToString();
            _view.ExpandPointZ.Text = expandPoint.z.ToString();
        }

        #endregion

        #region Free Mode

        /// <summary>
        /// A user toggle flips visibility: if any considered object is hidden, all become visible,
        /// otherwise all hide. With a selection the change targets the selected ids; without one a
        /// single change with Pid.Empty as id is sent.
        /// </summary>
        private void VisibilityToggleChanged(ToggleValueChange value)
        {
            if (value.UserModified)
            {
                var sceneObjects = ListPool<SceneObjectView>.Instance.Spawn();
                var included = PopulateSelected(sceneObjects);

                var visible = sceneObjects.All(x => x.IsVisible);

                if (included && sceneObjects.Count > 0)
                {
                    _stateManager.ApplyChange(
                        sceneObjects.Select(x => x.Id).ToList(),
                        new SceneObjectChangeData
                        {
                            IsVisible = !visible,
                        },
                        true);
                }
                else
                {
                    _stateManager.ApplyChange(
                        new SceneObjectChangeData
                        {
                            Id = Pid.Empty,
                            IsVisible = !visible,
                        },
                        true);
                }

                ListPool<SceneObjectView>.Instance.Despawn(sceneObjects);
            }
        }

        /// <summary>
        /// Same flow for highlighting: unless every considered object is highlighted, the change
        /// turns highlighting on.
        /// </summary>
        private void HighlightToggleChanged(ToggleValueChange value)
        {
            if (value.UserModified)
            {
                var sceneObjects = ListPool<SceneObjectView>.Instance.Spawn();
                var included = PopulateSelected(sceneObjects);

                var highlighted = sceneObjects.All(x => x.IsHighlighted);

                if (included && sceneObjects.Count > 0)
                {
                    _stateManager.ApplyChange(
                        sceneObjects.Select(x => x.Id).ToList(),
                        new SceneObjectChangeData
                        {
                            IsHighlighted = !highlighted,
                        },
                        true);
                }
                else
                {
                    _stateManager.ApplyChange(
                        new SceneObjectChangeData
                        {
                            Id = Pid.Empty,
                            IsHighlighted = !highlighted,
                        },
                        true);
                }

                ListPool<SceneObjectView>.Instance.Despawn(sceneObjects);
            }
        }

        private void UpdateDropdownColors(IMgText text, IMgImage a, bool selected)
        {
            text.Color = selected ? _view.HighlightedTextColor : _view.DefaultTextColor;
        }

        private void FocusButtonPressed()
        {
            _signalBus.TryFire<FocusSignal>();
        }

        #endregion

        /// <summary>
        /// Order matters: the action display is hidden, the mode option is matched to the new model
        /// state, content is rebuilt, toggles are refreshed, and the animation root is reselected
        /// last.
        /// </summary>
        private void OnStateChanged()
        {
            _menuActionHandler.HideDisplay();

            RefreshModelState();
            RefreshContent();
            UpdateFreeModeUi();
            UpdateSelectedAnimationRoot();
        }

        /// <summary>
        /// Selects the one root with its animation enabled, else the "None" option, else no option
        /// (-1), then rebuilds the animation lists. SingleOrDefault throws if more than one option
        /// matches.
        /// </summary>
        private void UpdateSelectedAnimationRoot()
        {
            var animationRootOption =
                _view.AnimationRootDropdown.Options.SingleOrDefault(
                    x => x.Tag is SceneObjectView view && view.IsAnimationRootEnabled);

            if (animationRootOption == null)
            {
                animationRootOption = _view.AnimationRootDropdown.Options.SingleOrDefault(
                    x => x.Tag == null);
            }

            if (animationRootOption != null)
            {
                _view.AnimationRootDropdown.SelectedOption = animationRootOption;
            }
            else
            {
                _view.AnimationRootDropdown.Value = -1;
            }

            RefreshAnimationDropdowns();
        }

        /// <summary>
        /// Keeps the modes menu's option in line with the model state while autoplay isn't active.
        /// The autoplay option, once shown or remembered, takes priority over the model state.
        /// </summary>
        private void RefreshModelState()
        {
            if (_selectedMenu == _view.FreePlayModeMenuItem && !_autoplayStateController.IsAutoplayActive.Value)
            {
                if (_selectedMenuOption == _view.FreePlayModeAutoPlayOption)
                {
                    return;
                }
                
                if (_isAutoPlayModeSelected)
                {
                    SelectMenuItemOption(null, _view.FreePlayModeAutoPlayOption);
                    return;
                }
                
                switch (_sceneManager.ModelState.Value)
                {
                    case StateData.ModelStates.OriginalState:
                    case StateData.ModelStates.Custom:
                        SelectMenuItemOption(null, _view.FreePlayModeCustomOption);
                        break;
                    case StateData.ModelStates.Animation:
                        SelectMenuItemOption(null, _view.FreePlayModeAnimationOption);
                        break;
                    case StateData.ModelStates.Expand:
                        SelectMenuItemOption(null, _view.FreePlayModeExpandOption);
                        break;
                }
            }
        }

        /// <summary>
        /// Rows tagged with a menu option use its text and count as options; any other tag is
        /// treated as a plain string info row.
        /// </summary>
        private void LeftRowPopulator(IMgListRowModel model)
        {
            if (model.Tags.MainTag is PlayerUiView.MainMenuItemOption menuOption)
            {
                OptionRowPopulator(model, menuOption.OptionText, false);
            }
            else
            {
                OptionRowPopulator(model, model.Tags.MainTag as string, true);
            }
        }

        private void OptionRowPopulator(IMgListRowModel model, string label, bool isInfo)
        {
            Assert.That(model.View.Root is IMgButton);

            var isUsed = model.IsInteractable;
            var button = (IMgButton)model.View.Root;
            var viewRegistry = model.View.Registry;
            var labelText = viewRegistry.Get<IMgText>("txt_label");
            var highlight = viewRegistry.Get<IMgImage>("RowSelected");
            // The row is drawn as active when its tag is the currently selected menu option;
            // non-option tags cast to null.
            var active = (model.Tags.MainTag as PlayerUiView.MainMenuItemOption) == _selectedMenuOption;

            labelText.Text = label;

            if (isUsed)
            {
                button.interactable = true;
                labelText.Color = active ? _view.HighlightedTextColor : _view.DefaultTextColor;
            }
            else
            {
                button.interactable = false;
                labelText.Color = _view.DisabledTextColor;
            }

            highlight.gameObject.SetActive(active);
        }

        private void RightRowPopulator(IMgListRowModel model)
        {
            var isUsed = true;
            var active = false;
            var label = model.Tags.MainTag as string;
            
            var viewRegistry = model.View.Registry;
            var labelText = viewRegistry.Get<IMgText>("txt_label");
            var button = viewRegistry.Get<IMgButton>("RightContentRow");
            var highlight = viewRegistry.Get<IMgImage>("RowSelect");

            // The ellipsis text is reapplied whenever the label's rect changes size; the
            // subscription lives in _rightContentSubscriptions and is flushed with the right
            // content.
            labelText.RectTransformDimensionsChanged.Subscribe(_ => SetLabelValue(labelText, label))
                .AddTo(_rightContentSubscriptions);

            labelText.Color = active ? _view.HighlightedTextColor : _view.DefaultTextColor;

            button.interactable = isUsed;
            highlight.gameObject.SetActive(active);
        }

        private void SetLabelValue(IMgText label, string textValue)
        {
            if (label == null) return;
            label.SetTextWithEllipsis(textValue);
        }

        /// <summary>
        /// Review links open the comment panel's screenshot screen instead of capturing; otherwise
        /// the settings are reread so the capture uses the latest saved values.
        /// </summary>
        private void OnScreenshotButtonClicked()
        {
            if (_sceneSettings.DeepLink.IsReviewLink)
            {
                _view.CommentPanel.OpenScreenshotScreen();
            }
            else
            {
                _screenCaptureSettings.ReadFromPlayerPrefs();
                _signalBus.TryFire(new CommonSignals.CaptureScreenshot(_screenCaptureSettings));
            }
        }

        /// <summary>
        /// The pointer-down is marked used so no other handler also acts on it.
        /// </summary>
        private void OnPushToTalkButtonDown(IMgPointerDownArgs args)
        {
            args.Use();
            VoipPushToTalkButtonState(true);
        }

        private void OnPushToTalkButtonUp(IMgPointerUpArgs args)
        {
            VoipPushToTalkButtonState(false);
        }

        private void VoipPushToTalkButtonState(bool isPushed)
        {
            if (_playerSettingsModel == null)
            {
                return;
            }

            // Press first asks for microphone permission, and the pressed state is set only if it
            // is granted and the input is still held. Release is sent at once.
            _isPushToTalkHeld = isPushed;

            if (isPushed)
            {
                var requestPermissionProcess =
                    _devicePermissionManager.RequestMicrophone();
                // Example: press, then release before the permission result arrives. The release
                // clears _isPushToTalkHeld and sends false, so a later granted result finds the
                // flag false and leaves push-to-talk off.
                _asyncProcessor.Process(requestPermissionProcess, completedHandler: result =>
                {
                    {
                        var canUseMic = (bool)result;

                        if (canUseMic && _isPushToTalkHeld)
                        {
                            _playerSettingsModel.SetPushToTalkPressed(true, PushToTalkHandleKey);
                        }
                    }
                });
            }
            else
            {
                _playerSettingsModel.SetPushToTalkPressed(false, PushToTalkHandleKey);
            }
        }

        /// <summary>
        /// Toggles between AR tracking and free play based on whether AR is currently enabled; the
        /// toggles' IsOn is updated afterwards from the scene controller's streams.
        /// </summary>
        private void ArEnabledClicked()
        {
            if (_sceneController.IsArEnabled.Value)
            {
                _sceneController.SetMode(SceneManager.SceneMode.FreePlay);
            }
            else
            {
                _sceneController.SetMode(SceneManager.SceneMode.ArTracking);
            }
        }

        /// <summary>
        /// A rescan does nothing unless the scene is in AR tracking mode.
        /// </summary>
        private void ArReloadClicked()
        {
            if (_sceneController.ActiveSceneMode.Value == SceneManager.SceneMode.ArTracking)
            {
                _sceneController.ReloadMode();
            }
        }

        private void SurfaceArAnchorToggle()
        {
            if (_sceneController.IsAnchored.Value)
            {
                ArRemoveAnchor();
            }
            else
            {
                ArSetSurfaceAnchor();
            }
        }

        /// <summary>
        /// Gaining image tracking sets an image anchor. Losing it removes the anchor only if one is
        /// set, so a loss with no anchor does nothing.
        /// </summary>
        private void OnSetImageAnchor(bool tracked)
        {
            if (!tracked && _sceneController.IsAnchored.Value)
            {
                ArRemoveAnchor();
            }
            else if (tracked)
            {
                ArSetImageAnchor();
            }
        }

        private void OnSetObjectAnchor(bool tracked)
        {
            if (!tracked && _sceneController.IsAnchored.Value)
            {
                ArRemoveAnchor();
            }
            else if (tracked)
            {
                ArSetObjectAnchor();
            }
        }

        private void ArRemoveAnchor()
        {
            _sceneController.RemoveAnchor();
        }

        /// <summary>
        /// Collapses an expanded menu before anchoring, so the full content panel doesn't stay open
        /// over the anchored view.
        /// </summary>
        private void ArSetSurfaceAnchor()
        {
            CollapseContentPanels();
            _sceneController.TryAnchorSurface();
        }

        private void ArSetImageAnchor()
        {
            CollapseContentPanels();
            _sceneController.TryAnchorImage();
        }

        private void ArSetObjectAnchor()
        {
            CollapseContentPanels();
            _sceneController.TryAnchorObject();
        }

        private void OnSurfaceTrackingModeChange(ArData.SurfaceTrackingType trackingType)
        {
            _view.ArSurfaceTrackingModeDropdown.SelectOptionByTag(trackingType, true);
            _view.CollapsedArSurfaceDropdown.SelectOptionByTag(trackingType, true);
        }

        /// <summary>
        /// Only user-made selections reach the scene controller; changes not flagged as user-made
        /// are dropped.
        /// </summary>
        private void ArChangeSurfaceTrackingMode(DropdownSelectionChange change)
        {
            var shouldChangeTracking = false;
            var trackingType = ArData.SurfaceTrackingType.Horizontal;

            if (change.UserModified)
            {
                shouldChangeTracking = true;
                trackingType = (ArData.SurfaceTrackingType)change.OptionData.Tag;
            }

            if (shouldChangeTracking)
            {
                _sceneController.SetSurfaceTrackingType(trackingType);
            }
        }

        /// <summary>
        /// Focus buttons hide while AR is enabled or in VR.
        /// </summary>
        private void OnArEnabledChanged(bool enabled)
        {
            var disabledAlways = enabled || _isVr;
            _view.FocusButton.gameObject.SetActive(!disabledAlways);
            _view.NonPresenterFocusButton.gameObject.SetActive(!disabledAlways);
        }

        private void OnArInitializeChanged(bool value)
        {
            UpdatePlayerUiViewVisibility();
        }

        private void OnImageTrackerChange(Guid imageTrackerGuid)
        {
            _view.ArImageTrackingModeDropdown.SelectOptionByTag(imageTrackerGuid, false);
            _view.CollapsedArImageDropdown.SelectOptionByTag(imageTrackerGuid, false);
        }
        
        private void OnObjectTrackerChange(Guid objectGuid)
        {
            _view.ArObjectTrackingModeDropdown.SelectOptionByTag(objectGuid, false);
            _view.CollapsedArObjectDropdown.SelectOptionByTag(objectGuid, false);
        }

        /// <summary>
        /// A user selection sets the image tracker file id only when it differs from the current
        /// one; the placeholder option's tag is Guid.Empty.
        /// </summary>
        private void ArChangeImageTrackingMode(DropdownSelectionChange change)
        {
            var shouldChangeTracking = false;
            var fileId = Guid.Empty;

            if (change.UserModified)
            {
                shouldChangeTracking = true;
                fileId = (Guid)change.OptionData.Tag;
            }

            if (shouldChangeTracking && _sceneController.ImageTrackerFileId.Value != fileId)
            {
                _sceneController.SetImageTrackerFileId(fileId);
            }
        }
        
        private void ArChangeObjectTrackingMode(DropdownSelectionChange change)
        {
            var shouldChangeTracking = false;
            var fileId = Guid.Empty;

            if (change.UserModified)
            {
                shouldChangeTracking = true;
                fileId = (Guid)change.OptionData.Tag;
            }

            if (shouldChangeTracking && _sceneController.ObjectTrackerFileId.Value != fileId)
            {
                _sceneController.SetObjectTrackerFileId(fileId);
            }
        }

        /// <summary>
        /// The anchor toggles show in AR tracking mode when an anchor exists or the surface is
        /// tracked and unanchored. For example, AR on, surface tracked, not anchored shows them
        /// off; after anchoring they show on. All six enable toggles follow the AR mode flag.
        /// </summary>
        private void UpdateViewOnArStateChange()
        {
            var isArEnabled = _sceneController.ActiveSceneMode.Value == SceneManager.SceneMode.ArTracking;
            var isAnchored = _sceneController.IsAnchored.Value;
            var surfaceAnchorButtonForRemovingAnchor = isArEnabled && isAnchored;
            var surfaceAnchorButtonAndTextForSettingAnchor =
                isArEnabled && _sceneController.IsSurfaceTrackerTracked.Value && !isAnchored;

            _view.CollapsedArSurfaceAnchorToggle.gameObject.SetActive(
                surfaceAnchorButtonForRemovingAnchor ||
                surfaceAnchorButtonAndTextForSettingAnchor);
            _view.ArSurfaceTrackingAnchorToggle.gameObject.SetActive(
                surfaceAnchorButtonForRemovingAnchor ||
                surfaceAnchorButtonAndTextForSettingAnchor);
            _view.ArSurfaceTrackingAnchorToggleLabel.gameObject.SetActive(
                surfaceAnchorButtonForRemovingAnchor ||
                surfaceAnchorButtonAndTextForSettingAnchor);

            _view.ArSurfaceTrackingAnchorToggle.IsOn = isAnchored;
            _view.CollapsedArSurfaceAnchorToggle.IsOn = isAnchored;

            _view.CollapsedArImageEnableToggle.IsOn = isArEnabled;
            _view.CollapsedArSurfaceEnableToggle.IsOn = isArEnabled;
            _view.CollapsedArObjectEnableToggle.IsOn = isArEnabled;

            _view.ArImageTrackingEnableToggle.IsOn = isArEnabled;
            _view.ArSurfaceTrackingEnableToggle.IsOn = isArEnabled;
            _view.ArObjectTrackingEnableToggle.IsOn = isArEnabled;
        }

        /// <summary>
        /// Only one toast is kept: the previous handler is disposed before a new one is created
        /// under the notification panel.
        /// </summary>
        private void OnPlayerUiNotificationSignal(PlayerNotificationSignal signal)
        {
            _activeToastHandler?.Dispose();

            var args = new ToastHandler.Factory.Args
            {
                Parent = _view.NotificationWindowPanel.RectTransform,
                Type = signal.Type,
                ToastTitle = signal.TitleText,
                ToastMessage = signal.MessageText
            };

            _activeToastHandler = _toastFactory.Create(args);
        }

        /// <summary>
        /// Zenject placeholder factory taking the view, tool list and publish data as extra
        /// arguments for each new controller.
        /// </summary>
        public class Factory : PlaceholderFactory<PlayerUiView, ToolList, PublishData, PlayerUiMenuController>
        {
        }

        /// <summary>
        /// Closed means no main menu is open; Collapsed shows the selected option's compact widget;
        /// Expanded shows the full left and right panels.
        /// </summary>
        private enum MenuContentState
        {
            // No main menu option is selected
            Closed,
            // Collapsed Widget
            Collapsed,
            // Full Panel
            Expanded,
        }

        /// <summary>
        /// Static, so all instances share one profiling zone handle; PopulateSelected calls Auto on
        /// it when it starts.
        /// </summary>
        private static readonly ZoneHandle _zoneHandlePopulateSelected = new("PlayerUiMenuController.PopulateSelected");
    }
}
