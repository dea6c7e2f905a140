/*
 * Builds and runs the player screen UI for one lesson and tears it down again. Reinitialize
 * creates the view from a factory and fills it, then creates the state list, tool list and
 * settings controller under the view's panels. It then sets up the popup container, subscribes to
 * view streams, signals and autoplay state, and creates the menu controller; last of all it sets
 * the initialized flag that Dispose checks. User input on the expanded and collapsed controls goes
 * to the autoplay controller, and that controller's streams drive both sets of controls back, so
 * they stay in step. The parts tree is rebuilt from the scene manager's free-play root views, and
 * clicks on its rows change which scene objects are selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ModestTree.Mellevo.Explorer;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Mellevo;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Common;
using ModestTree;
using ModestTree.Util;
using ModestTree.Profiling;

namespace ModestTree.Mellevo.Explorer
{
	/// <summary>
	/// Stream subscriptions are tied to this object with AddTo(this), while row-level subscriptions
	/// are tied to each row's ViewDisposables instead.
	/// </summary>
	public class PlayerUi : DisposableCollectorBase, IPlayerUi
	{
		readonly PlayerUiView.Factory _viewFactory;
		readonly PlayerUiMenuController.Factory _menuControllerFactory;
		readonly PlayerUiSettingsController.Factory _settingsControllerFactory;
		readonly StateList.Factory _stateListFactory;
		readonly ToolList.Factory _toolListFactory;
		readonly AutoplayStateController _autoplayStateController;
		readonly PopupColorPickerHandler _popupColorPickerHandler;
		readonly ScreenshotToolHandler _screenshotToolHandler;
		readonly ProductSceneSettings _sceneSettings;
		readonly MenuActionHandler _menuActionHandler;
		readonly ExplorerViewport _playerViewport;
		readonly AsyncProcessor _asyncProcessor;
		readonly WindowManager _windowManager;
		readonly SceneManager _sceneManager;
		readonly StateManager _stateManager;
		readonly WindowStack _windowStack;
		readonly RectTransform _rootPanel;
		readonly SignalBus _signalBus;
		readonly IMtCamera _camera;

		readonly List<MgOptionData> _autoplayDelayOptions = new List<MgOptionData>();
		/// <summary>
		/// Set to true only at the end of Reinitialize and never set back to false here; Dispose
		/// releases the child controllers only when it is true.
		/// </summary>
		readonly ReactiveProperty<bool> _isInitialized = new ReactiveProperty<bool>();

		PlayerUiSettingsController _settingsController;
		PlayerUiMenuController _menuController;
		/// <summary>
		/// Anchor row for shift-click range selection. Plain clicks and ctrl-clicks move it;
		/// shift-clicks leave it where it is.
		/// </summary>
		IMgTreeListRowModel _lastSelected;
		PlayerUiView _view;
		/// <summary>
		/// Non-null while a color prompt is running; PromptColorChange ignores new signals until
		/// the async processor's completion callback sets this back to null.
		/// </summary>
		Task _colorPickerTask;
		StateList _stateList;
		ToolList _toolList;
		/// <summary>
		/// The color popup shown most recently, closed again by CloseColorPickerPopup.
		/// </summary>
		PopupBase _colorPopup;
		/// <summary>
		/// Created by SetupPopupWindows on every Reinitialize and destroyed in Dispose.
		/// </summary>
		RectTransform _popupPanel;

		/// <summary>
		/// playerViewport is optional and may be null, which Reinitialize checks; rootPanel is the
		/// RectTransform bound with the id "RootPanel".
		/// </summary>
		public PlayerUi(PlayerUiView.Factory viewFactory,
		PlayerUiMenuController.Factory menuControllerFactory,
		PlayerUiSettingsController.Factory settingsControllerFactory,
		StateList.Factory stateListFactory,
		ToolList.Factory toolListFactory,
		AutoplayStateController autoplayStateController,
		PopupColorPickerHandler popupColorPickerHandler,
		ScreenshotToolHandler screenshotToolHandler,
		ProductSceneSettings sceneSettings,
		MenuActionHandler menuActionHandler,
		[InjectOptional] ExplorerViewport playerViewport,
		AsyncProcessor asyncProcessor,
		WindowManager windowManager,
		SceneManager sceneManager,
		StateManager stateManager,
		WindowStack windowStack,
		[Inject(Id = "RootPanel")] RectTransform rootPanel,
		SignalBus signalBus,
		IMtCamera camera)
		{
			_viewFactory = viewFactory;
			_menuControllerFactory = menuControllerFactory;
			_settingsControllerFactory = settingsControllerFactory;
			_stateListFactory = stateListFactory;
			_toolListFactory = toolListFactory;
			_autoplayStateController = autoplayStateController;
			_popupColorPickerHandler = popupColorPickerHandler;
			_screenshotToolHandler = screenshotToolHandler;
			_sceneSettings = sceneSettings;
			_menuActionHandler = menuActionHandler;
			_playerViewport = playerViewport;
			_asyncProcessor = asyncProcessor;
			_windowManager = windowManager;
			_sceneManager = sceneManager;
			_stateManager = stateManager;
			_windowStack = windowStack;
			_rootPanel = rootPanel;
			_signalBus = signalBus;
			_camera = camera;
		}

		public ToolList ToolList => _toolList;

		/// <summary>
		/// Reads the view, tool list and menu controller, so it is only valid after Reinitialize.
		/// The comment panel hides the joystick unless it is in screenshot mode: with the panel
		/// visible and screenshot mode on, the last clause is still true.
		/// </summary>
		public bool ShowLookJoystick => !_view.ContentListIsOpen &&
		!_toolList.ToolSliderIsOpen &&
		!_menuController.IsSettingsPanelVisible.Value &&
		(!_view.CommentPanel.IsRootPanelVisible.Value || _view.CommentPanel.IsScreenshotMode);

		/// <summary>
		/// Same rule as ShowLookJoystick, except that an open state list hides it instead of an
		/// open tool slider.
		/// </summary>
		public bool ShowMoveJoystick => !_stateList.StatesListIsOpen &&
		!_view.ContentListIsOpen &&
		!_menuController.IsSettingsPanelVisible.Value &&
		(!_view.CommentPanel.IsRootPanelVisible.Value || _view.CommentPanel.IsScreenshotMode);

		/// <summary>
		/// Unlike the other joystick checks, any visible comment panel hides this one, with no
		/// screenshot-mode exception, and the content list is not considered.
		/// </summary>
		public bool ShowUpDownJoystick => !_toolList.ToolListIsOpen &&
		!_menuController.IsSettingsPanelVisible.Value &&
		!_view.CommentPanel.IsRootPanelVisible.Value;

		public bool IsSettingsPanelVisible => _menuController.IsSettingsPanelVisible.Value;

		public IReadOnlyReactiveProperty<bool> IsViewInitialized => _isInitialized;

		public PlayerUiView View => _view;

		public StateList StateList => _stateList;

		public RectTransform Root => _rootPanel;

		public MgCanvas RootCanvas => _view.RootCanvas;

		public RectTransform DisplayInfoContainer => _view.MenuWindowParentPanel.RectTransform;

		/// <summary>
		/// Before the first Reinitialize these fields are still null, hence the guard. The four
		/// unsubscribes match the signals added in ViewSubscriptions, and base.Dispose runs in
		/// either case.
		/// </summary>
		public override void Dispose()
		{
			if (_isInitialized.Value)
			{
				_menuController.Dispose();
				_settingsController.Dispose();
				_toolList.Dispose();
				_stateList.Dispose();
				_view.Dispose();

				// The popup panel is its own GameObject, so disposing the view does not remove it.
				if (_popupPanel != null)
				{
					UnityEngine.Object.Destroy(_popupPanel.gameObject);
				}

				_signalBus.Unsubscribe<PromptColorChangeSignal>(PromptColorChange);
				_signalBus.Unsubscribe<GoToQuitSignal>(GoToQuit);
				_signalBus.Unsubscribe<PlayerUiResetSignal>(ResetPlayerUi);
				_signalBus.Unsubscribe<LoadFrontendSignal>(OnLoadFrontend);
			}
			base.Dispose();
		}

		/// <summary>
		/// Builds the whole UI for one lesson. Stream subscriptions added in earlier calls are still
		/// held by this object until Dispose, while the signal handlers are removed before
		/// ViewSubscriptions subscribes them again.
		/// </summary>
		public void Reinitialize(Guid lessonAssetKey, PublishData publishData, FileManifest projectManifest)
		{
			// Only the menu controller, settings controller, view and signal handlers are released
			// before rebuilding. The previous state list, tool list and popup panel are replaced
			// without being disposed here.
			if (_view != null)
			{
				_menuController.Dispose();
				_settingsController.Dispose();
				_view.Dispose();

				_signalBus.Unsubscribe<PromptColorChangeSignal>(PromptColorChange);
				_signalBus.Unsubscribe<GoToQuitSignal>(GoToQuit);
				_signalBus.Unsubscribe<PlayerUiResetSignal>(ResetPlayerUi);
				_signalBus.Unsubscribe<LoadFrontendSignal>(OnLoadFrontend);
			}

			// The view must be populated first, because the state list, tool list and settings
			// controller are created under its panels and read its sub-views.
			_view = _viewFactory.Create();
			_view.PopulateView(_rootPanel.gameObject);
			_view.CommentPanel.PopulateView(publishData);

			_stateList = _stateListFactory.Create(_view.StateListPanel.transform);
			_stateList.Reinitialize(publishData.States);

			_toolList = _toolListFactory.Create(_view.ToolListPanel.transform, false);
			_toolList.Reinitialize(publishData);

			_settingsController = _settingsControllerFactory.Create();
			_settingsController.Reinitialize(_view.SettingsPanel.View, lessonAssetKey, publishData, projectManifest);

			// The loop toggle does not flip itself on click. OnAutoplayLoopPressed flips the
			// controller's value, and OnAutoplayLoopChanged then sets IsOn, so the toggle always
			// shows the controller's state.
			_view.AutoplayLoopToggle.ToggleOnClick = false;

			// Runs before the subscriptions so the window manager's container is in place before
			// any color popup can be requested.
			SetupPopupWindows();

			ViewSubscriptions();
			AutoplaySubscriptions();

			InitParts();
			InitLeftContentList();

			// On each state change the state panel text is refreshed, the parts filter is
			// reapplied and open dropdowns are closed.
			_stateManager.ActiveStateChangedStream.Subscribe(_ => OnStateChanged()).AddTo(this);

			// In VR, or when no viewport was injected, the screen-space viewport and menu window
			// panel are turned off instead of being wired to the camera.
			if (!_sceneSettings.Project.IsVrSelected && _playerViewport != null)
			{
				_view.Viewport.ViewportCamera = _camera.UnityCamera;
				_playerViewport.Viewport = _view.Viewport;
			}
			else
			{
				_view.MenuWindowParentPanel.enabled = false;
				_view.Viewport.enabled = false;
			}

			// Created after the view and tool list it takes. GoToQuit and ResetPlayerUi null-check
			// it because their signals are already subscribed by the time this runs on the first
			// build.
			_menuController = _menuControllerFactory.Create(_view, _toolList, publishData);

			// Any add or remove in the free-play root views rebuilds the whole parts tree.
			_sceneManager.FreePlayRootViews.ObserveCountChanged()
			.Subscribe(_ => OnFreePlayRootViewChanged()).AddTo(this);

			// Set last, so observers of IsViewInitialized and Dispose only see a fully built UI.
			_isInitialized.Value = true;
		}

		public void CenterStateListAndToolListPanels()
		{
			_view.StateListPanel.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center, 0);
			_view.ToolListPanel.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center, 0);
		}

		public void ClosePopups()
		{
			CloseColorPickerPopup();
			CloseDropdowns();
		}

		/// <summary>
		/// Does nothing before the first Reinitialize, because every call is null-conditional on
		/// _view.
		/// </summary>
		public void CloseDropdowns()
		{
			_view?.CollapsedAnimationDropdown.HideDropdownList();
			_view?.CollapsedAutoplayTimeDropdown.HideDropdownList();
			_view?.AnimationDropdown.HideDropdownList();
			_view?.AnimationPlayModeDropdown.HideDropdownList();
			_view?.AnimationPlaySpeedDropdown.HideDropdownList();
			_view?.AutoplayTimeDropdown.HideDropdownList();
			_view?.ExpansionMethodDropdown.HideDropdownList();
			_view?.AnimationRootDropdown.HideDropdownList();
			_view?.ArSurfaceTrackingModeDropdown.HideDropdownList();
			_view?.CollapsedArSurfaceDropdown.HideDropdownList();
			_view?.ArImageTrackingModeDropdown.HideDropdownList();
			_view?.CollapsedArImageDropdown.HideDropdownList();
			_view?.ArObjectTrackingModeDropdown.HideDropdownList();
			_view?.CollapsedArObjectDropdown.HideDropdownList();
		}

		/// <summary>
		/// Profiling zones around the parts tree rebuild and the filter pass.
		/// </summary>
		private static readonly ZoneHandle _zoneHandlePartsListRebuild = new ZoneHandle("PlayerUi.PartsListRebuild");
		private static readonly ZoneHandle _zoneHandleFilterParts = new ZoneHandle("PlayerUi.FilterParts");

		/// <summary>
		/// Handler for PlayerUiResetSignal; it only hides the settings panel.
		/// </summary>
		public void ResetPlayerUi()
		{
			if  (_menuController != null)
			{
				_menuController.IsSettingsPanelVisible.Value = false;
			}
		}

		/// <summary>
		/// Handler for GoToQuitSignal: opens the settings panel, switches it to the Quit tab and
		/// hides the display.
		/// </summary>
		public void GoToQuit()
		{
			if  (_menuController != null)
			{
				_menuController.IsSettingsPanelVisible.Value = true;
			}

			_settingsController?.SetNavigation(PlayerUiSettingsNavBar.NavButton.Quit);
			_menuActionHandler.HideDisplay();
		}

		/// <summary>
		/// The panel is created even for the kiosk product, where the early return leaves it
		/// unattached and leaves the window manager's root and container unchanged.
		/// </summary>
		private void SetupPopupWindows()
		{
			_popupPanel = new GameObject("PlayerUi Popup Panel").AddComponent<RectTransform>();
			_popupPanel.name = "PlayerUi Popup Panel";

			if (_sceneSettings.ProductInfo.Product == MelleVoProduct.ExplorerKiosk)
			{
				return;
			}

			_windowManager.RootWindow = _windowStack;

			//For vr we are adding the popup windows to our root panel.
			if (_sceneSettings.Project.IsVrSelected)
			{
				_windowManager.Container = _rootPanel;
			}
			//If were not vr we keep all of our popup
			//windows local to the screen on our own popup panel.
			else
			{
				// SetParent keeps world position and scale by default. The panel is therefore made
				// last sibling to draw above the root panel's other children, stretched to fill
				// it, and reset to unit local scale.
				_popupPanel.SetParent(_rootPanel);
				_popupPanel.SetAsLastSibling();

				_popupPanel.FillToParent();
				_popupPanel.localScale = Vector3.one;
				_windowManager.Container = _popupPanel;

				// If a scaler is present, it scales against a 1920x1080 reference, and a match of
				// 0.5 weights width and height equally.
				var canvasScaler = _windowManager.Container.GetComponent<MgCanvasScaler>();
				if (canvasScaler != null)
				{
					canvasScaler.uiScaleMode = MgCanvasScaler.ScaleMode.ScaleWithScreenSize;
					canvasScaler.referenceResolution = new Vector2(1920, 1080);
					canvasScaler.matchWidthOrHeight = 0.5f;
				}
			}
		}

		private void ViewSubscriptions()
		{
			// The immediate call after subscribing syncs the label and icons with the toggle's
			// current state before any change event arrives.
			_view.CollapsedAnimationPlayStateToggle.ValueChangeStream
				.Subscribe(_ => OnAnimationPlayStateChanged()).AddTo(this);
			OnAnimationPlayStateChanged();

			_view.VisibilityToggle.ValueChangeStream
				.Subscribe(OnVisibilityToggleChanged).AddTo(this);

			_view.HighlightToggle.ValueChangeStream
				.Subscribe(OnHighlightToggleChanged).AddTo(this);

			_view.CollapsedArSurfaceEnableToggle.ValueChangeStream
				.Subscribe(OnCollapsedArSurfaceEnableToggleChanged).AddTo(this);

			_view.CollapsedArSurfaceAnchorToggle.ValueChangeStream
				.Subscribe(OnCollapsedArSurfaceAnchorToggleChanged).AddTo(this);

			_view.CollapsedArImageEnableToggle.ValueChangeStream
				.Subscribe(OnCollapsedArImageEnableToggleChanged).AddTo(this);

			_view.CollapsedArObjectEnableToggle.ValueChangeStream
				.Subscribe(OnCollapsedArObjectEnableToggleChanged).AddTo(this);

			// Either stream firing recomputes screenshot button visibility, which reads both
			// current values.
			_screenshotToolHandler.ScreenshotButtonEnabled
				.ParameterlessMerge(_view.CommentPanel.IsRootPanelVisible)
				.Subscribe(_ => OnScreenshotButtonEnableChanged())
				.AddTo(this);

			// These four handlers are removed again in Reinitialize and Dispose, so rebuilding
			// does not stack duplicate signal handlers.
			_signalBus.Subscribe<PromptColorChangeSignal>(PromptColorChange);
			_signalBus.Subscribe<GoToQuitSignal>(GoToQuit);
			_signalBus.Subscribe<PlayerUiResetSignal>(ResetPlayerUi);
			_signalBus.Subscribe<LoadFrontendSignal>(OnLoadFrontend);
		}

		private void AutoplaySubscriptions()
		{
			// The expanded and collapsed play toggles share one handler; their visuals are set
			// from IsAutoplayActive, not from the press.
			_view.AutoplayStateToggle.Events.ControlPress
				.Subscribe(_ => OnAutoplayStatePressed()).AddTo(this);

			_view.CollapsedAutoplayStateToggle.Events.ControlPress
				.Subscribe(_ => OnAutoplayStatePressed()).AddTo(this);

			_view.AutoplayLoopToggle.Events.ControlPress
				.Subscribe(_ => OnAutoplayLoopPressed()).AddTo(this);

			// Each option's tag is the delay in seconds as a boxed float. AutoplayDropdownChanged
			// casts it back, and OnAutoplayDelayChanged matches on it.
			PopulateAutoplayDelays(_view.AutoplayTimeDropdown);
			PopulateAutoplayDelays(_view.CollapsedAutoplayTimeDropdown);
			_view.AutoplayTimeDropdown.SelectedItemChangeStream
				.Subscribe(args => AutoplayDropdownChanged(_view.AutoplayTimeDropdown, args)).AddTo(this);
			_view.CollapsedAutoplayTimeDropdown.SelectedItemChangeStream
				.Subscribe(args => AutoplayDropdownChanged(_view.CollapsedAutoplayTimeDropdown, args)).AddTo(this);

			_autoplayStateController.IsAutoplayActive.Subscribe(OnAutoplayStateChanged).AddTo(this);
			_autoplayStateController.LoopStateList.Subscribe(OnAutoplayLoopChanged).AddTo(this);
			_autoplayStateController.AutoplayDelay.Subscribe(OnAutoplayDelayChanged).AddTo(this);
		}

		/// <summary>
		/// Adds eight options per call, so it relies on being given a freshly created dropdown from
		/// a new view.
		/// </summary>
		private void PopulateAutoplayDelays(IMgDropdown dropdown)
		{
			dropdown.AddOption("Every second", null, 1f);
			dropdown.AddOption("Every 2 seconds", null, 2f);
			dropdown.AddOption("Every 3 seconds", null, 3f);
			dropdown.AddOption("Every 5 seconds", null, 5f);
			dropdown.AddOption("Every 10 seconds", null, 10f);
			dropdown.AddOption("Every 15 seconds", null, 15f);
			dropdown.AddOption("Every 30 seconds", null, 30f);
			dropdown.AddOption("Every minute", null, 60f);
		}

		private void OnLoadFrontend()
		{
			_menuActionHandler.HideDisplay();
		}

		/// <summary>
		/// Flips autoplay based on the controller's current state rather than on the toggle's own
		/// value.
		/// </summary>
		private void OnAutoplayStatePressed()
		{
			if (_autoplayStateController.IsAutoplayActive.Value)
			{
				_autoplayStateController.CancelAutoplay();
			}
			else
			{
				_autoplayStateController.StartAutoplay();
			}
		}

		private void OnAutoplayLoopPressed()
		{
			_autoplayStateController.LoopStateList.Value = !_autoplayStateController.LoopStateList.Value;
		}

		/// <summary>
		/// Changes not marked UserModified are ignored. For example, picking "Every 5 seconds"
		/// reads tag 5f and calls SetAutoplayDelay(5).
		/// </summary>
		private void AutoplayDropdownChanged(IMgDropdown dropdown, DropdownSelectionChange args)
		{
			if(args.UserModified)
			{
				float delay = (float)dropdown.Options[dropdown.Value].Tag;
				_autoplayStateController.SetAutoplayDelay(delay);
			}
		}

		/// <summary>
		/// Drives both play toggles, the collapsed label and all four icons from one value: when
		/// active, the label reads "Pause" and the pause icons show.
		/// </summary>
		private void OnAutoplayStateChanged(bool isAutoplayActive)
		{
			_view.AutoplayStateToggle.IsOn = isAutoplayActive;
			_view.CollapsedAutoplayStateToggle.IsOn = isAutoplayActive;

			_view.CollpasedAutoplayStateLabel.Text = isAutoplayActive ? "Pause" : "Play";
			_view.AutoplayStateTogglePlayIcon.gameObject.SetActive(!isAutoplayActive);
			_view.AutoplayStateTogglePauseIcon.gameObject.SetActive(isAutoplayActive);
			_view.CollapsedAutoplayStateTogglePlayIcon.gameObject.SetActive(!isAutoplayActive);
			_view.CollapsedAutoplayStateTogglePauseIcon.gameObject.SetActive(isAutoplayActive);
		}

		private void OnAutoplayLoopChanged(bool isLooping)
		{
			_view.AutoplayLoopToggle.IsOn = isLooping;
		}

		/// <summary>
		/// Selects the option whose tag equals the delay on both dropdowns; for example, 10f
		/// selects "Every 10 seconds".
		/// </summary>
		private void OnAutoplayDelayChanged(float delay)
		{
			_view.AutoplayTimeDropdown.SelectOptionByTag(delay);
			_view.CollapsedAutoplayTimeDropdown.SelectOptionByTag(delay);
		}

		/// <summary>
		/// The label text is always "Enable"; only its color follows the toggle, highlighted when
		/// on.
		/// </summary>
		void OnCollapsedArObjectEnableToggleChanged(ToggleValueChange value)
		{
			var on = value.IsOn;
			_view.CollapsedArObjectEnableToggleLabel.Text = "Enable";

			if (on)
			{
				_view.CollapsedArObjectEnableToggleLabel.Color = _view.HighlightedTextColor;
			}
			else
			{
				_view.CollapsedArObjectEnableToggleLabel.Color = _view.DefaultTextColor;
			}
		}

		/// <summary>
		/// Reads the collapsed toggle and updates the labels and icons of both the expanded and
		/// collapsed play-state controls.
		/// </summary>
		private void OnAnimationPlayStateChanged()
		{
			var isPlaying = _view.CollapsedAnimationPlayStateToggle.IsOn;
			_view.CollapsedAnimationPlayStateLabel.Color = _view.DefaultTextColor;
			_view.CollapsedAnimationPlayStateLabel.Text = isPlaying ? "Pause" : "Play";

			_view.AnimationPlayStatePlayIcon.gameObject.SetActive(!isPlaying);
			_view.AnimationPlayStatePauseIcon.gameObject.SetActive(isPlaying);
			_view.CollapsedAnimationPlayStatePlayIcon.gameObject.SetActive(!isPlaying);
			_view.CollapsedAnimationPlayStatePauseIcon.gameObject.SetActive(isPlaying);
		}

		private void OnVisibilityToggleChanged(ToggleValueChange value)
		{
			if(value.IsOn)
			{
				_view.VisibilityLabel.Color = _view.HighlightedTextColor;
			}
			else
			{
				_view.VisibilityLabel.Color = _view.DefaultTextColor;
			}
		}

		private void OnHighlightToggleChanged(ToggleValueChange value)
		{
			if(value.IsOn)
			{
				_view.HighlightLabel.Color = _view.HighlightedTextColor;
			}
			else
			{
				_view.HighlightLabel.Color = _view.DefaultTextColor;
			}
		}

		void OnCollapsedArSurfaceEnableToggleChanged(ToggleValueChange value)
		{
			var on = value.IsOn;
			_view.CollapsedArSurfaceEnableToggleLabel.Text = "Enable";

			if (on)
			{
				_view.CollapsedArSurfaceEnableToggleLabel.Color = _view.HighlightedTextColor;
			}
			else
			{
				_view.CollapsedArSurfaceEnableToggleLabel.Color = _view.DefaultTextColor;
			}
		}

		/// <summary>
		/// The label names the action the toggle offers: "Remove" while anchored, "Set" otherwise.
		/// </summary>
		void OnCollapsedArSurfaceAnchorToggleChanged(ToggleValueChange value)
		{
			if (value.IsOn)
			{
				_view.CollapsedArSurfaceAnchorToggleLabel.Text = "Remove";
			}
			else
			{
				_view.CollapsedArSurfaceAnchorToggleLabel.Text = "Set";
			}
		}

		void OnCollapsedArImageEnableToggleChanged(ToggleValueChange value)
		{
			var on = value.IsOn;
			_view.CollapsedArImageEnableToggleLabel.Text = "Enable";

			if (on)
			{
				_view.CollapsedArImageEnableToggleLabel.Color = _view.HighlightedTextColor;
			}
			else
			{
				_view.CollapsedArImageEnableToggleLabel.Color = _view.DefaultTextColor;
			}
		}

		/// <summary>
		/// Outside a review link, the button follows ScreenshotButtonEnabled. In a review link it
		/// shows only while the comment panel is hidden; for example, review link with the panel
		/// open means no button.
		/// </summary>
		private void OnScreenshotButtonEnableChanged()
		{
			bool isReviewLink = _sceneSettings.DeepLink.IsReviewLink;

			_view.ScreenshotButton.gameObject.SetActive
			((!isReviewLink && _screenshotToolHandler.ScreenshotButtonEnabled.Value)
				|| (isReviewLink && !_view.CommentPanel.IsRootPanelVisible.Value));
		}

		/// <summary>
		/// Allows only one color prompt at a time; a signal that arrives while one is running is
		/// dropped, not queued.
		/// </summary>
		private void PromptColorChange(PromptColorChangeSignal data)
		{
			if (_colorPickerTask == null)
			{
				_colorPickerTask = AsyncPromptColorChange(data);
				_asyncProcessor.Process(_colorPickerTask, AsyncBlockModes.None, null, null, _ =>
				{
					_colorPickerTask = null;
				});
			}
		}

		/// <summary>
		/// Closes any earlier popup, configures and shows a new one, and waits for its result.
		/// data.Callback receives the chosen color only when the choice is Ok, and the popup is
		/// closed in every case that reaches the end.
		/// </summary>
		private async Task AsyncPromptColorChange(PromptColorChangeSignal data)
		{
			//close popup if it already exists
			CloseColorPickerPopup();

			var colorPopup = _popupColorPickerHandler.ShowColorPickerNoFieldPopup() as PopupColorPickerNoField;
			_colorPopup = colorPopup;
			colorPopup.CloseOnBlockedClick = true;
			colorPopup.WindowWidth = 600;
			colorPopup.WindowHeight = 680;
			colorPopup.Color = data.Color;
			colorPopup.AlphaText = data.AlphaText;
			colorPopup.SetAlphaMinMax(0, 1);
			colorPopup.Show();

			PopupColorPickerBase.Result scaleRes = await colorPopup.ResultStream;

			if (scaleRes.Choice == PopupColorPickerBase.Choices.Ok)
			{
				data.Callback(colorPopup.Color);
			}

			colorPopup.Close(true);
		}

		private void SubscribeSignal<T>(T mgMonoControl, ISignal command) where T : IMgControlBase
		{
			if (mgMonoControl != null)
			{
				mgMonoControl.Events.PointerClick
				.Subscribe(args => OnButtonClick(command, args))
				.AddTo(mgMonoControl);
			}
		}

		private void OnButtonClick(ISignal command, IMgPointerClickArgs args)
		{
			if (command != null)
			{
				command.Fire();
			}
		}

		private bool ShouldListStateRecursivly(StateData stateData)
		{
			if (stateData.IsListable.HasValue)
			{
				return stateData.IsListable.Value;
			}
			else
			{
				return stateData.Parent == null || ShouldListStateRecursivly(stateData.Parent);
			}
		}

		private void InitLeftContentList()
		{
			// Each row view attached to the list gets its label from the row's main tag.
			_view.LeftContentList.ViewAttachedStream.Subscribe(CreateListString).AddTo(this);
		}

		private void CreateListString(IMgListRowModel model)
		{
			// A main tag that is not a string leaves the label null.
			var label = model.Tags.MainTag as string;
			model.View.Registry.Get<IMgText>("txt_label").Text = label;
		}

		private void InitParts()
		{
			// Row views get their part data when attached, and every edit to the filter text
			// reruns FilterParts.
			_view.LeftContentTreeView.ViewAttachedStream.Subscribe(PopulateParts).AddTo(this);

			_view.LeftContentTreeFilter.ValueChangeStream.Subscribe(_ => FilterParts()).AddTo(this);


		}

		//Rebuild and populate the parts list
		void OnFreePlayRootViewChanged()
		{
			// Clears all rows, then adds each root view's hierarchy under the tree's root row.
			using (_zoneHandlePartsListRebuild.Auto())
			{
				_view.LeftContentTreeView.ClearRows();

				foreach (var part in _sceneManager.FreePlayRootViews)
				{
					UpdateFromTransformHierarchy(part, _view.LeftContentTreeView.RootRow);
				}
			}
		}

		private IMgTreeListRowModel UpdateFromTransformHierarchy(
			SceneObjectView currentView, IMgTreeListRowModel parentRow)
		{
			// Depth-first: the row for this view is added before its children's rows.
			var newChildRow = parentRow.AddRow(currentView);

			for (int transformIndex = 0; transformIndex < currentView.Children.Count; transformIndex++)
			{
				UpdateFromTransformHierarchy(currentView.Children[transformIndex], newChildRow);
			}

			// Collapsed after its children are added, so a rebuilt tree starts fully collapsed.
			newChildRow.IsExpanded = false;
			return newChildRow;
		}

		private void PopulateParts(IMgTreeListRowModel model)
		{
			// Attached rows are handled by tag type: rows tagged with a scene object get a label,
			// click handlers and live highlighting, while other rows are unhighlighted.
			var partView = model.Tags.MainTag as SceneObjectView;

			// An anchor whose tag is not a scene object cannot be used for range selection, so it
			// is dropped.
			if (_lastSelected != null && !(_lastSelected.Tags.MainTag is SceneObjectView))
			{
				_lastSelected = null;
			}

			if (partView != null)
			{
				model.View.Label.Text = partView.DisplayName;

				// Added to ViewDisposables so these subscriptions end with the row's view, not
				// with this object.
				model.View.Root.Events.PointerClick
					.Subscribe(args => PartClicked(model, args))
					.AddTo(model.ViewDisposables);

				model.View.Root.Events.PointerDoubleClick
					.Subscribe(args => PartDoubleClicked(model, args))
					.AddTo(model.ViewDisposables);

				partView.IsSelectedChangedStream.Subscribe(() =>
					{
						_view.SetHighlightForTreeRow(model, partView.IsSelected);
					})
					.AddTo(model.ViewDisposables);
				// Sets the highlight now, since the selection stream only reports later changes.
				_view.SetHighlightForTreeRow(model, partView.IsSelected);
			}
			else
			{
				if (model == _lastSelected)
				{
					_lastSelected = null;
				}

				_view.SetHighlightForTreeRow(model, false);
			}
		}

		/// <summary>
		/// Only left clicks count. Without ctrl, every scene object is first deselected.
		/// </summary>
		void PartClicked(IMgTreeListRowModel model, IMgPointerClickArgs args)
		{
			if (args.Button != MouseButtons.Left)
			{
				return;
			}

			if (!args.IsControlDown)
			{
				for (int i = 0; i < _sceneManager.SceneObjectViews.Count; i++)
				{
					_sceneManager.SceneObjectViews[i].IsSelected = false;
				}
			}

			// Range selection walks rows in GetAllDescendantsAndSelf order and selects from
			// whichever of the anchor or clicked row comes first, through the other. For example,
			// anchor row 3 and clicked row 7 select rows 3 to 7. If either row is not in the tree,
			// the click only clears the selection.
			if (args.IsShiftDown && _lastSelected != null)
			{
				var allChildren = model.Owner.RootRow.GetAllDescendantsAndSelf();
				if (allChildren.Contains(_lastSelected) && allChildren.Contains(model))
				{
					var startFound = false;
					var endFound = false;

					foreach (var parentRow in allChildren)
					{
						if (parentRow == _lastSelected)
						{
							startFound = true;
						}

						if (parentRow == model)
						{
							endFound = true;
						}

						if (startFound || endFound)
						{
							SetSelectObject(parentRow, true, false);
						}

						if (startFound && endFound)
						{
							break;
						}
					}
				}
			}
			else if (args.IsControlDown)
			{
				_lastSelected = model;
				ToggleSelectObject(model, args.IsAltDown);
			}
			else
			{
				// A plain click selects just this row, or with alt its whole subtree, and marks
				// the menu controller dirty.
				_lastSelected = model;

				SetSelectObject(model, true, args.IsAltDown);
				_menuController.SetDirty();
			}

			_view.RefreshPartListHighlights();
		}

		void PartDoubleClicked(IMgTreeListRowModel model, IMgPointerClickArgs args)
		{
			if (args.Button != MouseButtons.Left)
			{
				return;
			}

			// TryFire does not throw when FocusSignal is not declared on the bus.
			_signalBus.TryFire<FocusSignal>();
		}

		/// <summary>
		/// The new value comes from the clicked row alone, so with includeChildren every descendant
		/// gets that same value rather than flipping its own.
		/// </summary>
		private void ToggleSelectObject(IMgTreeListRowModel rowModel, bool includeChildren)
		{
			bool isChecked = !((SceneObjectView)rowModel.Tags.MainTag).IsSelected;
			SetSelectObject(rowModel, isChecked, includeChildren);
		}

		private void SetSelectObject(IMgTreeListRowModel rowModel, bool select, bool includeChildren)
		{
			if(includeChildren)
			{
				// The list is taken from the pool and returned once the selection is applied.
				var objects = ListPool<SceneObjectView>.Instance.Spawn();
				GetHierarchyObjectsRecursivly(rowModel, objects);

				foreach (var obj in objects)
				{
					obj.IsSelected = select;
				}

				ListPool<SceneObjectView>.Instance.Despawn(objects);
			}
			else
			{
				((SceneObjectView)rowModel.Tags.MainTag).IsSelected = select;
			}
		}

		/// <summary>
		/// Collects the row's scene object first and then its descendants' objects, depth-first.
		/// </summary>
		private void GetHierarchyObjectsRecursivly(IMgTreeListRowModel rowModel, List<SceneObjectView> childObjects)
		{
			childObjects.Add((SceneObjectView)rowModel.Tags.MainTag);

			foreach (var child in rowModel.Children)
			{
				GetHierarchyObjectsRecursivly(child, childObjects);
			}
		}

		/// <summary>
		/// An empty filter shows every row. Otherwise, rows tagged with a scene object are shown
		/// when their display name contains the filter ignoring case, and rows with other tags keep
		/// their previous visibility.
		/// </summary>
		private void FilterParts()
		{
			using (_zoneHandleFilterParts.Auto())
			{
				var filterString = _view.LeftContentTreeFilter.Text;

				if (string.IsNullOrEmpty(filterString))
				{
					foreach (var row in _view.LeftContentTreeView.Rows)
					{
						row.IsVisible = true;
					}

					return;
				}

				foreach (var row in _view.LeftContentTreeView.Rows)
				{
					var view = row.Tags.MainTag as SceneObjectView;
					if (view != null)
					{
						row.IsVisible = view.DisplayName.CaseInsensitiveContains(filterString);
					}
				}

				// Ancestors of each match are then shown and expanded. For example, filter "bolt"
				// matching a child "Bolt A" under "Frame" also shows and expands "Frame".
				foreach (var row in _view.LeftContentTreeView.Rows)
				{
					if (row.IsVisible)
					{
						SetParentsVisibleAndExpanded(row);
					}
				}
			}
		}

		/// <summary>
		/// Walks parent links upward until a row with no parent.
		/// </summary>
		private void SetParentsVisibleAndExpanded(IMgTreeListRowModel row)
		{
			if (row.Parent == null)
			{
				return;
			}

			row.Parent.IsVisible = true;
			row.Parent.IsExpanded = true;

			SetParentsVisibleAndExpanded(row.Parent);
		}

		private void OnStateChanged()
		{
			var currentState = _stateManager.ActiveState;

			bool isNameEmpty = string.IsNullOrEmpty(currentState.Name);
			bool isDescEmpty = string.IsNullOrEmpty(currentState.Description);

			// Empty names and descriptions get placeholder text; for example, an empty description
			// shows "No Description" and also hides the instructions.
			var stateName = isNameEmpty ? "Untitled State" : currentState.Name;
			var stateDesc = isDescEmpty ? "No Description" : currentState.Description;

			// hide the instructions text when the description is empty
			bool hideInstructions = isDescEmpty;
			_view.SetStatePanelDetails(stateName, stateDesc, hideInstructions);

			// Reapplies the filter and closes open dropdowns for the new state.
			FilterParts();
			CloseDropdowns();
		}

		private void CloseColorPickerPopup()
		{
			// Does nothing until a color popup has been shown; the reference is kept after
			// closing.
			_colorPopup?.Close(true);
		}

		/// <summary>
		/// Zenject factory used to create PlayerUi with its injected dependencies.
		/// </summary>
		public class Factory : PlaceholderFactory<PlayerUi>
		{
		}
	}
}
