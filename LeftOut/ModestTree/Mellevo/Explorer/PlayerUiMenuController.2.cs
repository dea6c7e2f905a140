/*
 * Sets up the player menu controller in one pass after injection. It subscribes handlers to view
 * controls, command signals, scene-controller state, permission streams and room-user changes, and
 * fills the dropdowns. It then builds the tool view models, and last sets the starting UI state.
 * Events from the view and reactive state flow into the controller's handler methods, and every
 * subscription is registered with this object through AddTo(this). _isVr is read near the start
 * because later branches use it to skip subscriptions, hide the focus buttons and decide whether
 * drawing tools are added. Tool rows, the first SelectTool call and the final collapse and colour
 * calls come after all subscriptions exist.
 */
using System;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Mellevo;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public partial class PlayerUiMenuController : DisposableCollectorBase, ITickable, ILateTickable
	{
		/// <summary>
		/// Zenject calls this [Inject] method after injecting the fields, so every injected
		/// dependency used below is already available.
		/// </summary>
		[Inject]
		public void Initialize()
		{
	  	// Registers this for both normal and late ticks, matching the ITickable and ILateTickable
	  	// interfaces the class implements.
	  	_tickManager.Add(this);
			_tickManager.AddLate(this);

	  		// The alternate player-row factory wraps the injected factory interface and is built
	  		// once here.
	  		_playerListAltRowFactory = new UiFactoryListRowFactory(_playerListAltRowFactoryInterface);
			_talsalioSceneSettings = ProductSceneSettings.GetSceneSettings();
			// _isVr is read once, during setup. A VR selection changed after this point does not
			// re-run any of the VR branches below.
			_isVr = _talsalioSceneSettings.Project.IsVrSelected;

			if (!_isVr)
			{
				// Only non-VR sessions route player notifications to the notification preview; in
				// VR this signal has no subscriber here.
				_playerNotificationSignal.AsObservable.Subscribe(_view.NotificationPreview.SetNotification).AddTo(this);
			}
			_playerUiErrorSignal.AsObservable.Subscribe(OnPlayerUiError).AddTo(this);
			_menuActionHandler.ActionTriggeredStream.Subscribe(OnActionTriggered).AddTo(this);
			_menuActionHandler.HideDisplayStream.Subscribe(OnHideDisplay).AddTo(this);
			// All three preview close buttons share CloseSlideContentWindow, so closing works the
			// same for video, image and question content.
			_view.VideoPreview.CloseButton.MouseClickStream.Use().Subscribe(CloseSlideContentWindow).AddTo(this);
			_view.ImagePreview.CloseButton.MouseClickStream.Use().Subscribe(CloseSlideContentWindow).AddTo(this);
			_view.QuestionPreview.CloseButton.MouseClickStream.Use().Subscribe(CloseSlideContentWindow).AddTo(this);
			// Next and previous ignore the command arguments, while the move command passes its
			// arguments on to OnMoveSlide.
			_nextSlideCommand.AsObservable.Subscribe((args) => { OnNextSlide(); }).AddTo(this);
			_prevSlideCommand.AsObservable.Subscribe((args) => { OnPrevSlide(); }).AddTo(this);
			_moveSlideCommand.AsObservable.Subscribe((args) => { OnMoveSlide(args); }).AddTo(this);
			_toggleVisibilityCommand.AsObservable.Subscribe(ToggleSceneObjectVisibility).AddTo(this);
			_toggleHighlightCommand.AsObservable.Subscribe(ToggleSceneObjectHighlight).AddTo(this);
			_toggleEffectCommand.AsObservable.Subscribe(ToggleSceneObjectEffect).AddTo(this);

			// Each animation speed entry's key becomes the option label, so option indices follow
			// the collection's enumeration order.
			foreach (var animationSpeed in ExplorerPlayerConstants.AnimationSpeeds)
				_view.AnimationPlaySpeedDropdown.options.Add(new MgDropdown.OptionData($"{animationSpeed.Key}"));

			// Enum.GetValues returns the play modes sorted by underlying value, and each option is
			// labelled with the value's name.
			foreach (var animationPlayMode in (AnimationData.AnimationPlayModes[]) Enum.GetValues(typeof(AnimationData.AnimationPlayModes)))
				_view.AnimationPlayModeDropdown.options.Add(new MgDropdown.OptionData($"{animationPlayMode.ToString()}"));

			// Expansion methods show the readable Value text while the Key is kept as userdata, so
			// the change handler can read the method back from the option.
			foreach(var pair in ExpandData.ReadableExpansionMethods)
				_view.ExpansionMethodDropdown.options.Add(new MgDropdown.OptionData(pair.Value, userdata: pair.Key));

			// For each surface tracking type, the prettified enum name is the label and the boxed
			// enum value is the userdata. The full and collapsed dropdowns each get their own
			// OptionData with the same contents.
			var arTypes = typeof(ArData.SurfaceTrackingType);

			foreach(object o in Enum.GetValues(arTypes))
			{
				var name = StringUtil.PrettifyId(Enum.GetName(arTypes, o));
				_view.ArSurfaceTrackingModeDropdown.options.Add(new MgDropdown.OptionData(name, userdata: o));
				_view.CollapsedArSurfaceDropdown.options.Add(new MgDropdown.OptionData(name, userdata: o));
			}

			//Only show image tracking options if the scene supports it.
			if (_sceneController.IsImageTrackingEnabled.Value)
			{
				// Image options are built only when the scene enables image tracking, so otherwise
				// both image dropdowns keep whatever options they started with.
				var fileId = _sceneController.ImageTrackerFileId.Value;

				// A set tracker file id produces one "Image" option whose userdata is that id.
				if (fileId != Guid.Empty)
				{
					// The same OptionData instance goes into both the full and collapsed image
					// dropdowns.
					var imageOption = new MgDropdown.OptionData("Image", userdata: fileId);
					_view.ArImageTrackingModeDropdown.options.Add(imageOption);
					_view.CollapsedArImageDropdown.options.Add(imageOption);
				}

				//If no image id set, add an emtpy image option to both dropdowns.
				if(_view.ArImageTrackingModeDropdown.options.Count == 0)
				{
					// When no image option was added above and the dropdown was empty, this
					// placeholder keeps the dropdown from having no entries. Its userdata is
					// Guid.Empty, the same value the check above treats as "no file".
					var emptyImageOption = new MgDropdown.OptionData("No Image Set", userdata: Guid.Empty);
					_view.ArImageTrackingModeDropdown.options.Add(emptyImageOption);
					_view.CollapsedArImageDropdown.options.Add(emptyImageOption);
				}
			}

			// Each dropdown gets two subscriptions: a selection handler, and a recolour through
			// UpdateDropdownColours every time its list is shown.
			_view.AnimationDropdown.SelectedItemChangeStream.Subscribe(AnimationDropdownChanged).AddTo(this);
			_view.AnimationDropdown.ShowListStream.Subscribe(() => UpdateDropdownColours(_view.AnimationDropdown)).AddTo(this);

			// The collapsed animation dropdown has its own change handler, separate from the full
			// panel's AnimationDropdownChanged.
			_view.CollapsedAnimationDropdown.SelectedItemChangeStream.Subscribe(AnimationCollapsedDropdownChanged).AddTo(this);
			_view.CollapsedAnimationDropdown.ShowListStream.Subscribe(() => UpdateDropdownColours(_view.CollapsedAnimationDropdown)).AddTo(this);

			_view.AnimationPlaySpeedDropdown.SelectedItemChangeStream.Subscribe(AnimationPlaySpeedDropdownChanged).AddTo(this);
			_view.AnimationPlaySpeedDropdown.ShowListStream.Subscribe(() => UpdateDropdownColours(_view.AnimationPlaySpeedDropdown)).AddTo(this);

			_view.AnimationPlayModeDropdown.SelectedItemChangeStream.Subscribe(AnimationPlayModeDropdownChanged).AddTo(this);
			_view.AnimationPlayModeDropdown.ShowListStream.Subscribe(() => UpdateDropdownColours(_view.AnimationPlayModeDropdown)).AddTo(this);

			_view.AnimationTimeSlider.ValueChangeStream.Subscribe(AnimationTimeSliderChanged).AddTo(this);
			// Turning off the control's own on-click toggling leaves the play-state toggle's state
			// to AnimationPlayStateButtonPressed.
			_view.CollapsedAnimationPlayStateToggle.ToggleOnClick = false;
			_view.CollapsedAnimationPlayStateToggle.MouseClickStream.Use().Subscribe(AnimationPlayStateButtonPressed).AddTo(this);
			// The animation permission stream enables or disables the collapsed play button
			// directly.
			_permissionsManager.PlayAnimationsEnabledStream.Subscribe(value => _view.CollapsedAnimationPlayStateToggle.enabled = value).AddTo(this);

			_view.ExpansionMethodDropdown.SelectedItemChangeStream.Subscribe(ExpansionMethodDropdownChanged).AddTo(this);
			_view.ExpansionMethodDropdown.ShowListStream.Subscribe(() => UpdateDropdownColours(_view.ExpansionMethodDropdown)).AddTo(this);
			// The full-panel and collapsed expansion sliders feed separate handlers.
			_view.ExpansionPercentSlider.ValueChangeStream.Subscribe(ExpansionPercentSliderChanged).AddTo(this);
			_view.CollapsedExpandSlider.ValueChangeStream.Subscribe(CollapsedExpansionPercentSliderChanged).AddTo(this);
			// The X value is passed positionally, while Y and Z are passed as named arguments, so
			// each axis change fills only its own parameter.
			_view.ExpandAxisX.ValueChangeStream.Subscribe(args => OnViewExpandAxisChanged(args)).AddTo(this);
			_view.ExpandAxisY.ValueChangeStream.Subscribe(args => OnViewExpandAxisChanged(expandY: args)).AddTo(this);
			_view.ExpandAxisZ.ValueChangeStream.Subscribe(args => OnViewExpandAxisChanged(expandZ: args )).AddTo(this);
			// Focus gained is handled the same way for all three expand point fields.
			_view.ExpandPointX.FocusGainedStream.Subscribe(OnExpandPointFocusGained).AddTo(this);
			_view.ExpandPointY.FocusGainedStream.Subscribe(OnExpandPointFocusGained).AddTo(this);
			_view.ExpandPointZ.FocusGainedStream.Subscribe(OnExpandPointFocusGained).AddTo(this);
			// Both submitting and losing focus on a point field call OnExpandPointFocusLost with
			// that field, so either way of finishing an edit takes the same path.
			_view.ExpandPointX.SubmitStream.Subscribe(args => OnExpandPointFocusLost(_view.ExpandPointX)).AddTo(this);
			_view.ExpandPointY.SubmitStream.Subscribe(args => OnExpandPointFocusLost(_view.ExpandPointY)).AddTo(this);
			_view.ExpandPointZ.SubmitStream.Subscribe(args => OnExpandPointFocusLost(_view.ExpandPointZ)).AddTo(this);
			_view.ExpandPointX.FocusLostStream.Subscribe(args => OnExpandPointFocusLost(_view.ExpandPointX)).AddTo(this);
			_view.ExpandPointY.FocusLostStream.Subscribe(args => OnExpandPointFocusLost(_view.ExpandPointY)).AddTo(this);
			_view.ExpandPointZ.FocusLostStream.Subscribe(args => OnExpandPointFocusLost(_view.ExpandPointZ)).AddTo(this);

			// Visibility and highlight toggles report value changes, while both focus buttons
			// share FocusButtonPressed.
			_view.VisibilityToggle.ValueChangeStream.Subscribe(VisibilityToggleChanged).AddTo(this);
			_view.HighlightToggle.ValueChangeStream.Subscribe(HighlightToggleChanged).AddTo(this);
			_view.FocusButton.MouseClickStream.Use().Subscribe(FocusButtonPressed).AddTo(this);
			_view.NonPresenterFocusButton.MouseClickStream.Use().Subscribe(FocusButtonPressed).AddTo(this);

			//Hide ability to focus on items if vr.
			if (_isVr)
			{
				// In VR, both focus buttons are hidden after their click subscriptions were
				// already made, so those handlers stay subscribed but cannot be clicked.
				_view.FocusButton.gameObject.SetActive(false);
				_view.NonPresenterFocusButton.gameObject.SetActive(false);
			}

			// Each list calls its populator when a row view is attached, so rows are filled on
			// demand instead of all at once.
			_view.RightContentList.ViewAttachedStream.Subscribe(RightRowPopulator).AddTo(this);
			_view.RightContentPlayerList.ViewAttachedStream.Subscribe(PlayerRowPopulator).AddTo(this);
			_view.LeftContentList.ViewAttachedStream.Subscribe(LeftRowPopulator).AddTo(this);
			_view.SlideList.ViewAttachedStream.Subscribe(SlideListPopulator).AddTo(this);
			_view.InviteList.ViewAttachedStream.Subscribe(InviteListPopulator).AddTo(this);

			// Scene-controller and state-manager changes drive the AR and state handlers. Either
			// image or surface tracking being enabled or disabled refreshes all AR tracking
			// options through one method.
			_stateManager.ActiveStateChangedStream.Subscribe(OnStateChanged).AddTo(this);
			_sceneController.SurfaceTrackingType.Subscribe(OnSurfaceTrackingModeChange).AddTo(this);
			_sceneController.ImageTrackerFileId.Subscribe(OnImageTrackerChange).AddTo(this);

			_sceneController.IsImageTrackingEnabled.Subscribe(_ => UpdateArTrackingOptions()).AddTo(this);
			_sceneController.IsSurfaceTrackingEnabled.Subscribe(_ => UpdateArTrackingOptions()).AddTo(this);
			_sceneController.IsArEnabled.Subscribe(OnArEnabledChanged).AddTo(this);
			// Key down and key up come from the input manager's root control, so they are seen
			// regardless of which view control has focus.
			_inputManager.RootControl.KeyDownStream.Subscribe(OnKeyDown).AddTo(this);
			_inputManager.RootControl.KeyUpStream.Subscribe(OnKeyUp).AddTo(this);

			// A change in any of anchoring, image tracking, surface tracking or the active scene
			// mode triggers UpdateViewOnArStateChange. The emitted values are not passed on, so
			// the handler reads the current state itself.
			ObservableEx.ParameterlessMerge(
				_sceneController.IsAnchored,
				_sceneController.IsImageTrackerTracked,
				_sceneController.IsSurfaceTrackerTracked,
				_sceneController.ActiveSceneMode)
				.Subscribe(UpdateViewOnArStateChange).AddTo(this);

			// Tool navigation buttons. The expand buttons for the tool and slide lists start
			// hidden, and their visibility is left to other code after this setup.
			_view.PreviousToolButton.MouseClickStream.Use().Subscribe(PreviousToolPressed).AddTo(this);
			_view.NextToolButton.MouseClickStream.Use().Subscribe(NextToolPressed).AddTo(this);
			_view.ExpandToolListButton.MouseClickStream.Use().Subscribe(_ => _view.ExpandToolsList()).AddTo(this);
			_view.CollapseToolListButton.MouseClickStream.Use().Subscribe(_ => _view.CollapseToolsList()).AddTo(this);
			_view.ExpandToolListButton.gameObject.SetActive(false);

			_view.ExpandSlideListButton.MouseClickStream.Use().Subscribe(_ => _view.ExpandSlidesList()).AddTo(this);
			_view.CollapseSlideListButton.MouseClickStream.Use().Subscribe(_ => _view.CollapseSlidesList()).AddTo(this);
			_view.ExpandSlideListButton.gameObject.SetActive(false);

			// Both expand buttons open the content panels, and a single button collapses them.
			_view.ExpandContentPanelButton.MouseClickStream.Use().Subscribe(_ => ExpandContentPanels()).AddTo(this);
			_view.ExpandContentPanelButton2.MouseClickStream.Use().Subscribe(_ => ExpandContentPanels()).AddTo(this);
			_view.CollapseContentPanelButton.MouseClickStream.Use().Subscribe(_ => CollapseContentPanels()).AddTo(this);

			_view.CollapsedContentPreviousButton.MouseClickStream.Use().Subscribe(_ => CollapsedPreviousButtonPressed()).AddTo(this);
			_view.CollapsedContentNextButton.MouseClickStream.Use().Subscribe(_ => CollapsedNextButtonPressed()).AddTo(this);
			// Any emission from the view's ToolListExpanded stream calls ToolListExpanded.
			_view.ToolListExpanded.Subscribe(_ => ToolListExpanded()).AddTo(this);
			_view.CollapsedSlideContentVisibilityToggle.ToggleOnClick = false;
			// Like the play-state toggle, the slide-content toggle has on-click toggling off and
			// relies on ShowSlideContentToggleClick.
			_view.CollapsedSlideContentVisibilityToggle.MouseClickStream.Use().Subscribe(_ => ShowSlideContentToggleClick()).AddTo(this);
			_view.ScreenshotImageEnabledButtonToggle.ToggleOnClick = false;
			_view.CollapsedScreenshotEnableButtonToggle.ToggleOnClick = false;
			// Full-panel and collapsed screenshot toggles are merged, so either one calls the same
			// handler and the two copies stay in step.
			ObservableEx.ParameterlessMerge(
				_view.ScreenshotImageEnabledButtonToggle.MouseClickStream.Use(),
				_view.CollapsedScreenshotEnableButtonToggle.MouseClickStream.Use()).Subscribe(_ => ToggleScreenshotButtonState()).AddTo(this);
			_view.ScreenshotImageIncludeUiToggle.ToggleOnClick = false;
			_view.CollapsedScreenshotIncludeUiToggle.ToggleOnClick = false;
			ObservableEx.ParameterlessMerge(
				_view.ScreenshotImageIncludeUiToggle.MouseClickStream.Use(),
				_view.CollapsedScreenshotIncludeUiToggle.MouseClickStream.Use()).Subscribe(_ => ToggleScreenshotIncludeUi()).AddTo(this);

			// All four surface toggles have on-click toggling off. Both surface dropdowns go to
			// one handler, ArChangeSurfaceTrackingMode, and both anchor toggles go to
			// SurfaceArAnchorToggle.
			_view.ArSurfaceTrackingEnableToggle.ToggleOnClick = false;
			_view.ArSurfaceTrackingAnchorToggle.ToggleOnClick = false;
			_view.CollapsedArSurfaceEnableToggle.ToggleOnClick = false;
			_view.CollapsedArSurfaceAnchorToggle.ToggleOnClick = false;
			_view.ArSurfaceTrackingModeDropdown.SelectedItemChangeStream.Subscribe(ArChangeSurfaceTrackingMode).AddTo(this);
			_view.CollapsedArSurfaceDropdown.SelectedItemChangeStream.Subscribe(ArChangeSurfaceTrackingMode).AddTo(this);
			_view.ArSurfaceTrackingModeDropdown.ShowListStream.Subscribe(() => UpdateDropdownColours(_view.ArSurfaceTrackingModeDropdown)).AddTo(this);
			_view.CollapsedArSurfaceDropdown.ShowListStream.Subscribe(() => UpdateDropdownColours(_view.CollapsedArSurfaceDropdown)).AddTo(this);
			ObservableEx.ParameterlessMerge(
				_view.CollapsedArSurfaceAnchorToggle.MouseClickStream,
				_view.ArSurfaceTrackingAnchorToggle.MouseClickStream)
				.Subscribe(_ => SurfaceArAnchorToggle()).AddTo(this);

			// The image tracking controls mirror the surface setup: on-click toggling off, a
			// shared mode handler and a shared anchor handler for the full and collapsed copies.
			_view.ArImageTrackingEnableToggle.ToggleOnClick = false;
			_view.ArImageTrackingAnchorToggle.ToggleOnClick = false;
			_view.CollapsedArImageEnableToggle.ToggleOnClick = false;
			_view.CollapsedArImageAnchorToggle.ToggleOnClick = false;
			_view.ArImageTrackingModeDropdown.SelectedItemChangeStream.Subscribe(ArChangeImageTrackingMode).AddTo(this);
			_view.CollapsedArImageDropdown.SelectedItemChangeStream.Subscribe(ArChangeImageTrackingMode).AddTo(this);
			_view.ArImageTrackingModeDropdown.ShowListStream.Subscribe(() => UpdateDropdownColours(_view.ArImageTrackingModeDropdown)).AddTo(this);
			_view.CollapsedArImageDropdown.ShowListStream.Subscribe(() => UpdateDropdownColours(_view.CollapsedArImageDropdown)).AddTo(this);
			ObservableEx.ParameterlessMerge(
				_view.CollapsedArImageAnchorToggle.MouseClickStream,
				_view.ArImageTrackingAnchorToggle.MouseClickStream)
				.Subscribe(_ => ImageArAnchorToggle()).AddTo(this);

			// All four AR enable toggles, for surface and image in both layouts, call one
			// ArEnabledClicked handler.
			ObservableEx.ParameterlessMerge(
				_view.CollapsedArSurfaceEnableToggle.MouseClickStream,
				_view.CollapsedArImageEnableToggle.MouseClickStream,
				_view.ArSurfaceTrackingEnableToggle.MouseClickStream,
				_view.ArImageTrackingEnableToggle.MouseClickStream)
				.Subscribe(_ => ArEnabledClicked()).AddTo(this);

			_view.CollapsedSlideContentDropdown.SelectedItemChangeStream.Subscribe(SlideContentDropdownChanged).AddTo(this);
			_view.CollapsedSlideContentDropdown.ShowListStream.Subscribe(() => UpdateDropdownColours(_view.CollapsedSlideContentDropdown)).AddTo(this);

			// Throttle forwards a menu option change only after 0.01 s with no further change. For
			// example, three changes 2 ms apart give a single call to SelectedMenuOptionChanged,
			// with the last value, 10 ms after the third change.
			_selectedMenuOptionChanged.Throttle(TimeSpan.FromSeconds(0.01f)).Subscribe(SelectedMenuOptionChanged).AddTo(this);

			// Each mode button maps to a fixed StateData.ModelStates value: Free, Expand or
			// Animate.
			_view.FreeModeSelect.Subscribe(_ => OnModelStateButtonPressed(StateData.ModelStates.Free)).AddTo(this);
			_view.ExpandModeSelect.Subscribe(_ => OnModelStateButtonPressed(StateData.ModelStates.Expand)).AddTo(this);
			_view.AnimationModeSelect.Subscribe(_ => OnModelStateButtonPressed(StateData.ModelStates.Animate)).AddTo(this);

			// Main menu buttons. Quit, camera and voip fill their menus directly, while the others
			// go through their own click handlers.
			_view.InvitePlayersClicked.Subscribe(_ => InvitePlayersClicked()).AddTo(this);
			_view.LobbyClicked.Subscribe(_ => LobbyClicked()).AddTo(this);
			_view.LessonsClicked.Subscribe(_ => LessonsClicked()).AddTo(this);
			_view.QuitClicked.Subscribe(_ => PopulateQuitMenu()).AddTo(this);
			_view.CameraClicked.Subscribe(_ => PopulateCameraMenu()).AddTo(this);
			_view.VoipClicked.Subscribe(_ => PopulateVoipMenu()).AddTo(this);

			// The two AR tracking-mode buttons pass the matching
			// ExplorerSceneController.TrackingMode value.
			_view.SurfaceTrackingModeClicked.Subscribe(_ => OnArTrackingModeButtonPressed(ExplorerSceneController.TrackingMode.Surface)).AddTo(this);
			_view.ImageTrackingModeClicked.Subscribe(_ => OnArTrackingModeButtonPressed(ExplorerSceneController.TrackingMode.Image)).AddTo(this);

			//Tool View Models
			_questionMenuItemOption = new PlayerUiView.MainMenuItemOption()
			{
				OptionText = "Questions",
				Action = PopulateQuestions,
				CollapsedContent = _view.CollapsedSlideContentPanel,
			};

			// The question, video and image menu items all show the same collapsed slide-content
			// panel and differ only in their text and populate action.
			_videoMenuItemOption = new PlayerUiView.MainMenuItemOption()
			{
				OptionText = "Videos",
				Action = PopulateVideo,
				CollapsedContent = _view.CollapsedSlideContentPanel,
			};

			_imageMenuItemOption = new PlayerUiView.MainMenuItemOption()
			{
				OptionText = "Images",
				Action = PopulateImages,
				CollapsedContent = _view.CollapsedSlideContentPanel,
			};

			//Player tool for interacting with scene objects.
			_selectionTool = new PlayerUiView.Tool()
			{
				ToolName = "Interact",
				Icon = _view.GetToolIcon("SelectionToolIcon"),
				VisibleToolStates = PlayerUiView.Tool.ToolSceneState.All,
			};

			//Tool to allow dynamically moving objects around in freemode
			_freeGrabTool = new PlayerUiView.Tool()
			{
				ToolName = "Grab",
				Icon = _view.GetToolIcon("FreeGrabToolIcon"),
				RequiresFreeplayMode = PlayerUiView.Tool.RequiredFreeplayMode.Custom,
			};

			//Options available for effect tools.
			_effectToolClearOption = new PlayerUiView.ToolOption()
			{
				Icon = _view.GetToolIcon("ClearEffectsToolIcon"),
        		SelectionGroup = -1,
			};

			//Tool options for drawing tools only available in vr.
			_drawModeLineThicknessOptions = new List<PlayerUiView.ToolOption>()
			{
				new PlayerUiView.ToolOption()
				{
					// The four thickness options share SelectionGroup 1, and each carries its own
					// Tag value in ascending order, matching icons 1 to 4.
					Icon = _view.GetToolIcon("DrawToolThickness1Icon"),
					SelectionGroup = 1,
					Tag = 0.02f
				},
				new PlayerUiView.ToolOption()
				{
					Icon = _view.GetToolIcon("DrawToolThickness2Icon"),
					SelectionGroup = 1,
					Tag = 0.1f
				},
				new PlayerUiView.ToolOption()
				{
					Icon = _view.GetToolIcon("DrawToolThickness3Icon"),
					SelectionGroup = 1,
					Tag = 0.3f
				},
				new PlayerUiView.ToolOption()
				{
					Icon = _view.GetToolIcon("DrawToolThickness4Icon"),
					SelectionGroup = 1,
					Tag = 0.5f
				}
			};

			 // Clear, delete and undo style options use SelectionGroup -1, while the
			 // value-carrying options use groups 0, 1 or 2.
			 _drawToolClearOption = new PlayerUiView.ToolOption()
			{
				Icon = _view.GetToolIcon("DeleteIcon"),
				SelectionGroup = -1,
			};

			//Draw tools
			_drawToolOptions = new List<PlayerUiView.ToolOption>();
			// The list order is the clear option first, then the colours, then the thicknesses.
			// The list object is shared by both drawing tools below, so changing it changes both.
			_drawToolOptions.Add(_drawToolClearOption);
			_drawToolOptions.AddRange(_colorOptions);
			_drawToolOptions.AddRange(_drawModeLineThicknessOptions);

			// _colorOptions must already hold at least one entry at this point, or the [0] index
			// throws. The shape tool starts with the first colour and the thinnest line.
			_drawArrowTool = new PlayerUiView.Tool()
			{
				ToolName = "Draw Shape",
				Icon = _view.GetToolIcon("DrawShapeToolIcon"),
				ToolOptions = _drawToolOptions,
				SelectedOptions = new List<PlayerUiView.ToolOption>()
				{
					_colorOptions[0],
					_drawModeLineThicknessOptions[0]
				},
			};

			// Free Draw starts with the same first colour and first thickness as Draw Shape, each
			// in its own selected-options list.
			_freeDrawTool = new PlayerUiView.Tool()
			{
				ToolName = "Free Draw",
				Icon = _view.GetToolIcon("DrawToolIcon"),
				ToolOptions = _drawToolOptions,
				SelectedOptions = new List<PlayerUiView.ToolOption>()
				{
					_colorOptions[0],
					_drawModeLineThicknessOptions[0]
				},
			};

			// The beacon lights option is in SelectionGroup 0, and the remove option uses -1 like
			// the other clear-type options.
			_beaconLightsOption = new PlayerUiView.ToolOption()
			{
				Icon = _view.GetToolIcon("BeaconToolHighlightIcon"),
				SelectionGroup = 0,
			};

			_beaconRemoveOption = new PlayerUiView.ToolOption()
			{
				Icon = _view.GetToolIcon("DeleteIcon"),
				SelectionGroup = -1,
			};

			//Beacon Tools
			_beaconToolOptions = new List<PlayerUiView.ToolOption>();
			// The remove option comes first, matching the clear-first order of the draw and effect
			// option lists.
			_beaconToolOptions.Add(_beaconRemoveOption);
			_beaconToolOptions.Add(_beaconLightsOption);

			// The beacon tool starts with no option selected. It is both visible and enabled only
			// in the states flagged Presenter or Multiplayer.
			_beaconTool = new PlayerUiView.Tool()
			{
				ToolName = "Beacon",
				Icon = _view.GetToolIcon("BeaconToolIcon"),
				ToolOptions = _beaconToolOptions,
				SelectedOptions = new List<PlayerUiView.ToolOption>(),
				VisibleToolStates = PlayerUiView.Tool.ToolSceneState.Presenter | PlayerUiView.Tool.ToolSceneState.Multiplayer,
				EnabledToolStates = PlayerUiView.Tool.ToolSceneState.Presenter | PlayerUiView.Tool.ToolSceneState.Multiplayer,
			};

			//Tool to teleport group to user location.
			_groupTeleportPatterns = new List<PlayerUiView.ToolOption>()
			{
				new PlayerUiView.ToolOption()
				{
					// The three teleport patterns, Line, Circle and Arc, share SelectionGroup 0.
					// Each Tag holds the matching TeleportPatterns value for the handler to read.
					Icon = _view.GetToolIcon("BeaconToolLineIcon"),
					SelectionGroup = 0,
					Tag = GroupTeleportClientHandler.TeleportPatterns.Line,
				},
				new PlayerUiView.ToolOption()
				{
					Icon = _view.GetToolIcon("BeaconToolCircleIcon"),
					SelectionGroup = 0,
					Tag = GroupTeleportClientHandler.TeleportPatterns.Circle,
				},
				new PlayerUiView.ToolOption()
				{
					Icon = _view.GetToolIcon("BeaconToolArcIcon"),
					SelectionGroup = 0,
					Tag = GroupTeleportClientHandler.TeleportPatterns.Arc,
				},
			};

			// Group teleport starts with Line, the first pattern, selected, and has the same
			// Presenter or Multiplayer visibility and enabled flags as the beacon tool.
			_groupTeleportTool = new PlayerUiView.Tool()
			{
				ToolName = "Group Teleport",
				Icon = _view.GetToolIcon("ForceTeleportToolIcon"),
				ToolOptions = _groupTeleportPatterns,
				SelectedOptions = new List<PlayerUiView.ToolOption>()
				{
					_groupTeleportPatterns[0]
				},
				VisibleToolStates = PlayerUiView.Tool.ToolSceneState.Presenter | PlayerUiView.Tool.ToolSceneState.Multiplayer,
				EnabledToolStates = PlayerUiView.Tool.ToolSceneState.Presenter | PlayerUiView.Tool.ToolSceneState.Multiplayer,
			};

			// The laser pointer combines five scene-state flags, including ArTracking. Unlike the
			// selection tool, it does not use ToolSceneState.All.
			_laserPointerTool = new PlayerUiView.Tool()
			{
				ToolName = "Laser Pointer",
				Icon = _view.GetToolIcon("LaserPointerToolIcon"),
				VisibleToolStates = PlayerUiView.Tool.ToolSceneState.Presenter | PlayerUiView.Tool.ToolSceneState.Observer | PlayerUiView.Tool.ToolSceneState.SinglePlayer | PlayerUiView.Tool.ToolSceneState.Multiplayer | PlayerUiView.Tool.ToolSceneState.ArTracking,
			};

			//Effect tools
			_highlightToolOptions = new List<PlayerUiView.ToolOption>();
			// The single _effectToolClearOption instance is placed first in the highlight, X-ray,
			// colour and glow option lists.
			_highlightToolOptions.Add(_effectToolClearOption);

			_highlightTool = new PlayerUiView.Tool()
			{
				ToolName = "Highlight",
				Icon = _view.GetToolIcon("HighlightToolIcon"),
				ToolOptions = _highlightToolOptions,
				RequiresFreeplayMode = PlayerUiView.Tool.RequiredFreeplayMode.Any,
			};

			_xrayToolOptions = new List<PlayerUiView.ToolOption>();
			_xrayToolOptions.Add(_effectToolClearOption);
			_xrayToolOptions.AddRange(_colorOptions);

			_xrayTool = new PlayerUiView.Tool()
			{
				ToolName = "X-Ray",
				Icon = _view.GetToolIcon("XRayToolIcon"),
				ToolOptions = _xrayToolOptions,
				RequiresFreeplayMode = PlayerUiView.Tool.RequiredFreeplayMode.Any,
			};

			// Solid colour is the only option in SelectionGroup 2, and it sits between the clear
			// option and the colours.
			_solidColorToolOption = new PlayerUiView.ToolOption()
			{
				Icon = _view.GetToolIcon("FillColorToolIcon"),
				SelectionGroup = 2,
				LabelText = "Solid Color",
			};

			_colorToolOptions = new List<PlayerUiView.ToolOption>();
			_colorToolOptions.Add(_effectToolClearOption);
			_colorToolOptions.Add(_solidColorToolOption);
			_colorToolOptions.AddRange(_colorOptions);

			_colorTool = new PlayerUiView.Tool()
			{
				ToolName = "Color",
				Icon = _view.GetToolIcon("ColorToolIcon"),
				ToolOptions = _colorToolOptions,
				RequiresFreeplayMode = PlayerUiView.Tool.RequiredFreeplayMode.Any,
			};

			_glowToolOptions = new List<PlayerUiView.ToolOption>();
			_glowToolOptions.Add(_effectToolClearOption);
			_glowToolOptions.AddRange(_colorOptions);

			_glowTool = new PlayerUiView.Tool()
			{
				ToolName = "Glow",
				Icon = _view.GetToolIcon("GlowToolIcon"),
				ToolOptions = _glowToolOptions,
				RequiresFreeplayMode = PlayerUiView.Tool.RequiredFreeplayMode.Any,
			};

			_clearEffectsTool = new PlayerUiView.Tool()
			{
				ToolName = "Clear Effect",
				Icon = _view.GetToolIcon("ClearEffectsToolIcon"),
				RequiresFreeplayMode = PlayerUiView.Tool.RequiredFreeplayMode.Any,
			};

			//Visibility settings
			_visibilityToolUndoOption = new PlayerUiView.ToolOption()
			{
				Icon = _view.GetToolIcon("UndoToolIcon"),
				SelectionGroup = -1,
				LabelText = "Undo",
			};

			// Visibility has only undo and show-all actions, both in SelectionGroup -1, and no
			// colour options.
			_visibilityToolShowAllOption = new PlayerUiView.ToolOption()
			{
				Icon = _view.GetToolIcon("VisibilityToolIcon"),
				SelectionGroup = -1,
				LabelText = "Show All",
			};

			_visibilityTool = new PlayerUiView.Tool()
			{
				ToolName = "Visibility",
				Icon = _view.GetToolIcon("VisibilityToolHideIcon"),
				ToolOptions = new List<PlayerUiView.ToolOption>()
				{
					_visibilityToolUndoOption,
					_visibilityToolShowAllOption,
				},
				RequiresFreeplayMode = PlayerUiView.Tool.RequiredFreeplayMode.Any,
			};

			//Add tool view models
			_view.Tools.Add(_selectionTool);
			// Tools are added in display order: 11 tools outside VR, and 13 in VR, where the two
			// drawing tools follow Grab.
			_view.Tools.Add(_freeGrabTool);

			if (_isVr)
			{
				_view.Tools.Add(_drawArrowTool);
				_view.Tools.Add(_freeDrawTool);
			}

			_view.Tools.Add(_beaconTool);
			_view.Tools.Add(_groupTeleportTool);
			_view.Tools.Add(_laserPointerTool);
			_view.Tools.Add(_highlightTool);
			_view.Tools.Add(_xrayTool);
			_view.Tools.Add(_colorTool);
			_view.Tools.Add(_glowTool);
			_view.Tools.Add(_clearEffectsTool);
			_view.Tools.Add(_visibilityTool);

			// Each tool gets a list row. Because the foreach variable is a new variable per
			// iteration, each lambda keeps its own tool and row.
			foreach(var tool in _view.Tools)
			{
				var row = _view.ToolList.AddRow(tool);
				row.ViewAttachedStream.Subscribe(() => OnToolAttatched(tool, row)).AddTo(this);
				row.MouseClickStream.Use().Subscribe(() => SelectTool(tool)).AddTo(this);
			}

			// The Interact tool is selected only after every row exists, so the selection can be
			// shown on a row.
			SelectTool(_selectionTool);

			// When either list's vertical layout changes, the matching collapse button is
			// repositioned.
			_view.SlideList.VerticalLayoutUpdatedStream.Subscribe(UpdateCollapseSlidesPosition).AddTo(this);
			_view.ToolList.VerticalLayoutUpdatedStream.Subscribe(UpdateCollapseToolsPosition).AddTo(this);

			// One drawing permission stream sets the permission on both draw tools. The
			// subscriptions exist even outside VR, where those tools are not in the tool list.
			_permissionsManager.DrawingEnabledStream.Subscribe(value => SetToolPermission(_freeDrawTool, value)).AddTo(this);
			_permissionsManager.DrawingEnabledStream.Subscribe(value => SetToolPermission(_drawArrowTool, value)).AddTo(this);

			_permissionsManager.ChangePresenterEnabledStream.Subscribe(ChangedPresenter).AddTo(this);

			//Players in room
			_roomUsers.AddedKeyStream.Subscribe(pair =>
			{
				// A newly added room user has its data updated through the async processor, and
				// then gets subscriptions for display-data changes.
				_asyncProcessor.Process(UpdateUserData(pair.Value));

				//Listen for player display data updates.
				SetupUserModelSubscriptions(pair.Value);
			}).AddTo(this);

			// When a user is removed, its model value is disposed. The subscription is also
			// registered in _rightContentSubscriptions.
			_roomUsers.RemovedKeyStream.Subscribe(pair => pair.Value.Dispose()).AddTo(_rightContentSubscriptions).AddTo(this);

			// Any room-user change rebuilds only the player list currently on screen, lobby or
			// invite, and nothing if another menu is selected.
			_roomUsers.ChangedStream.Subscribe(_   =>
			{
				if (_selectedMenuOption == _view.LobbyMenuItemOption)
				{
					PopulateLobbyPlayers();
				}
				else if (_selectedMenuOption == _view.InviteMenuItemOption)
				{
					PopulateInvitePlayers();
				}
			}).AddTo(this);

			// AR support, camera and scene-mode changes from the scene controller each have their
			// own handler.
			_sceneController.IsArSupported.Subscribe(OnArSupportedChanged).AddTo(this);
			_sceneController.Camera.Subscribe(OnCameraChanged).AddTo(this);
			_sceneController.ActiveSceneMode.Subscribe(OnSceneModeChanged).AddTo(this);

			// Camera
			_view.ScreenshotButton.MouseClickStream.Subscribe(OnScreenshotButtonClicked).AddTo(this);

			// Voip and push-to-talk wiring happens only for online clients. Offline, the
			// push-to-talk button is simply hidden.
			if (_explorerClient.IsOnline)
			{
				//Voip
				_playerSettingsModel.VoipMethod.Subscribe(method =>
					{
						// The button shows only when a voip client exists and the method is
						// PushToTalk. Any other method, or a null client, hides it.
						_view.IsPushtoTalkButtonVisible = _voipClient != null && method == PlayerSettingsModel.Method.PushToTalk;
					}).AddTo(this);

				_playerSettingsModel.ButtonPressed.Subscribe(isPressed =>
				{
                    // The on and off icons are shown in opposite states, and the off icon's colour
                    // is reset to the default on every change.
                    _view.PushToTalkIconOn.gameObject.SetActive(isPressed);
                    _view.PushToTalkIconOff.gameObject.SetActive(!isPressed);
                    _view.PushToTalkIconOff.color = _view.DefaultIconColor;
				}).AddTo(this);

				// Pressing and releasing push-to-talk are handled as separate mouse-down and
				// mouse-up events.
				_view.PushToTalkButton.MouseDownStream.Subscribe(OnPushToTalkButtonDown).AddTo(this);
				_view.PushToTalkButton.MouseUpStream.Subscribe(OnPushToTalkButtonUp).AddTo(this);
			}
			else
			{
				_view.IsPushtoTalkButtonVisible = false;
			}

			// Each camera setting value is passed to the scene controller as the active camera
			// type.
			_playerSettingsModel.CameraSetting.Subscribe((cameraType) =>
			{
				_sceneController.SetActiveCameraType(cameraType);
			}).AddTo(this);

			_screenCaptureSettings = new ScreenCaptureSettings();

			// This subscription is made before ReadFromPlayerPrefs, so a value loaded there also
			// reaches _view.ScreenshotIncludeUi.
			_screenCaptureSettings.CaptureUi.Subscribe(args => _view.ScreenshotIncludeUi.Value = args).AddTo(this);
			_screenCaptureSettings.ReadFromPlayerPrefs();
			// The player camera is assigned after the stored preferences are read.
			_screenCaptureSettings.Camera.Value = _playerCamera;

			//Main Menu
			_view.MenuBar.MenuButtonPressed.Subscribe(option => { SelectMainMenuOption(option, true); }).AddTo(this);

			// Only scene objects already in _sceneManager.SceneObjectViews at this point get
			// handlers. Click handling is skipped in VR, but selection changes are tracked in
			// every mode.
			foreach (var sceneObjectView in _sceneManager.SceneObjectViews)
			{
				if (!_isVr)
				{
					sceneObjectView.Control.MouseClickStream.Subscribe(() => ToolSceneObjectClicked(sceneObjectView)).AddTo(this);
				}

				sceneObjectView.IsSelectedChangedStream.Subscribe(OnSceneObjectIsSelectedChanged).AddTo(this);
			}

			// Online, multiplayer is enabled and the user list starts loading. The starting menu
			// is PartsList for non-presenters and StateDetails for presenters.
			if (_explorerClient.IsOnline)
			{
				_asyncProcessor.Process(InitializeUsers());
				_view.MenuBar.IsMultiplayerEnabled = true;
				if (!_explorerClient.IsPresenter)
				{
                    SelectMainMenuOption(MenuBar.MenuOption.PartsList, true);
				}
				else
				{
                    SelectMainMenuOption(MenuBar.MenuOption.StateDetails, true);
				}
			}
			else
			{
				// Offline sessions always open on StateDetails, with multiplayer disabled on the
				// menu bar.
				_view.MenuBar.IsMultiplayerEnabled = false;
                SelectMainMenuOption(MenuBar.MenuOption.StateDetails, true);
			}

			// Tool listeners
			_playerToolState.ToolColorObservable.Subscribe(OnToolColorChanged).AddTo(this);

			//Setup the initial state of the controller
			CollapseContentPanels();
			// The tool list starts collapsed. A null _isPresenter is treated as not presenter when
			// updating the slide list.
			_view.CollapseToolsList();
			_view.UpdateSlidesList(_isPresenter ?? false);

			//Initial tool color
			SelectEffectToolColor(_colorOptions[0]);
			// The first colour is selected for the effect tools before UpdateToolsState refreshes
			// all tool states.
			UpdateToolsState();

			// Animation-root and expand-root subscriptions are made last, after the tools and
			// menus they update have been set up.
			_sceneManager.AnimationRootView.Subscribe(OnAnimationRootChanged).AddTo(this);
			_sceneManager.ExpandRootView.Subscribe(OnExpandRootChanged).AddTo(this);
		}
	}
}
