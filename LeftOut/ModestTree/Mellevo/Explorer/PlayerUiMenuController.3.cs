/*
 * Runs the player menu UI's per-frame work and its reactions to scene, slide and input events, and
 * decides which left, right and collapsed content panels show. Most change handlers only set
 * _isDirty, and LateTick turns any number of changes in one frame into a single free-mode UI
 * refresh. Lobby refreshes are queued the same way and run in Tick. A menu choice starts in
 * SelectMainMenuOption, falls back to SelectDefaultMenuOption when the current option no longer
 * fits, and reaches the panels through the Fill methods. Each Fill method clears its own
 * subscription group before it rebuilds rows, so handlers bound to the previous menu's rows stop
 * firing.
 */
using System;
using System.Linq;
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
		/// Releases any pending image or video load, stops ticking, runs the base teardown and
		/// clears every subscription group. The client events are detached only when
		/// _userInitialized is set.
		/// </summary>
		public override void Dispose()
		{
			_textureHandle?.Dispose();
			_videoHandle?.Dispose();

			// Both registrations are removed, so neither Tick nor LateTick runs on the disposed
			// controller.
			_tickManager.Remove(this);
			_tickManager.RemoveLate(this);

			base.Dispose();

			// The three client handlers are detached only under this flag, so the flag must be
			// true exactly when they were attached.
			if(_userInitialized)
			{
				_explorerClient.FullStateRecieved -= ClientFullStateRecieved;
				_explorerClient.UserKicked -= UserKicked;
				_explorerClient.UserMuted -= UserMuted;
			}

			_leftContentSubscriptions.Clear();
			_leftContentSelectionSubscriptions.Clear();
			_rightContentSubscriptions.Clear();
			_collapsedSlideContentDropdownListSubscriptions.Clear();
			_currentToolSubscriptions.Clear();
			_toolDetailsSubscriptions.Clear();
		}

		public void Tick()
		{
			// Lobby changes only raise a flag, so several changes in one frame cause a single
			// PopulateLobbyPlayers call. The flag is cleared after the call.
			if(_lobbyUpdateQueued)
			{
				PopulateLobbyPlayers();
				_lobbyUpdateQueued = false;
			}
		}

		public void LateTick()
		{
			if(_isDirty)
			{
				UpdateFreeModeUi();

				// Part list highlights are refreshed only while the parts options panel is active.
				// FillRightContent refreshes them again when that panel is opened.
				if(_view.PartsListOptionsPanel.gameObject.activeSelf)
				{
					_view.RefreshPartListHighlights();
				}

				_isDirty = false;
			}
		}

		void OnSceneObjectIsSelectedChanged()
		{
			_isDirty = true;
		}

		/// <summary>
		/// Clearing first detaches the handlers bound to the previous expand root. Without it,
		/// changes on an old root would keep driving the UI.
		/// </summary>
		void OnExpandRootChanged(SceneObjectView expantRoot)
		{
			_isDirty = true;

			_expandRootSubscriptions.Clear();

			expantRoot.ExpansionMethod.Subscribe(OnExpansionMethodChanged)
				.AddTo(_expandRootSubscriptions);

			expantRoot.ExpandAxisCull.Subscribe(OnExpandAxisCullChanged)
				.AddTo(_expandRootSubscriptions);

			expantRoot.ExpandPercent.Subscribe(OnExpandPecentChanged)
				.AddTo(_expandRootSubscriptions);

			expantRoot.ExpandPoint.Subscribe(OnExpandPointChanged)
				.AddTo(_expandRootSubscriptions);
		}

		void OnAnimationRootChanged(SceneObjectView animationRoot)
		{
			_isDirty = true;

			_animationRootSubscriptions.Clear();

			// Both dropdowns are rebuilt from the same AnimationNames in the same order, so an
			// option index means the same animation in the full and collapsed views.
			_view.AnimationDropdown.options.Clear();
			_view.CollapsedAnimationDropdown.options.Clear();

			foreach(string animationName in animationRoot.AnimationNames)
			{
				_view.AnimationDropdown.options.Add(new MgDropdown.OptionData(animationName));
				_view.CollapsedAnimationDropdown.options.Add(new MgDropdown.OptionData(animationName));
			}

			animationRoot.Animator.IsPaused.Subscribe(OnIsPausedChanged)
				.AddTo(_animationRootSubscriptions);

			animationRoot.Animator.AnimationName.Subscribe(OnAnimationNameChanged)
				.AddTo(_animationRootSubscriptions);

			animationRoot.Animator.PlayMode.Subscribe(OnAnimationPlayModeChanged)
				.AddTo(_animationRootSubscriptions);

			animationRoot.Animator.PlaySpeed.Subscribe(OnAnimationPlaySpeedChanged)
				.AddTo(_animationRootSubscriptions);

			animationRoot.Animator.NormalizedTime.Subscribe(OnAnimationNormalizedTimeChanged)
				.AddTo(_animationRootSubscriptions);
		}

		void OnCameraChanged(IMtCamera camera)
		{
			// In VR the viewport camera is cleared whatever camera is passed in. Outside VR a null
			// camera leaves the previous viewport camera in place.
			if(_talsalioSceneSettings.Project.IsVrSelected)
			{
				_view.Viewport.ViewportCamera = null;
				return;
			}

			if(camera != null)
			{
				_view.Viewport.ViewportCamera = camera.UnityCamera;
			}
		}

		void OnSceneModeChanged(ExplorerSceneController.SceneMode mode)
		{
			// The viewport is enabled for Pc and Ar and disabled for Vr. None leaves it as it was.
			switch(mode)
			{
				case ExplorerSceneController.SceneMode.Pc:
				{
					_view.Viewport.enabled = true;
					break;
				}

				case ExplorerSceneController.SceneMode.Vr:
				{
					_view.Viewport.enabled = false;
					break;
				}

				case ExplorerSceneController.SceneMode.Ar:
				{
					_view.Viewport.enabled = true;
					break;
				}

				case ExplorerSceneController.SceneMode.None:
				{
					break;
				}
			}
		}

		void OnToolAttatched(PlayerUiView.Tool tool, MgList.RowModel row)
		{
			// The row is highlighted only when this tool is the currently selected tool.
			bool isSelected = _selectedTool == tool;

			_view.SetUpToolRow(row, tool.Icon, isSelected, tool.ToolName);
		}

		void OnActionTriggered(MenuActionHandler.InteractionInfo info)
		{
			// In VR, slide actions do not change this display.
			if(_isVr)
			{
				return;
			}

			// The previous loads are disposed before a new one starts, so a late image or video
			// cannot appear over newer content. Each subscription is added to its handle, so
			// disposing the handle also ends it.
			_textureHandle?.Dispose();
			_videoHandle?.Dispose();

			switch(info.Data.ActionType.Value)
			{
				case ActionData.ActionTypes.Video:
				{
					_desiredAssetKey = info.Data.FileId;
					// A null FileId is loaded as Guid.Empty, while _desiredAssetKey keeps the raw,
					// possibly null, id.
					_videoHandle = _assetManager.Load<VideoLoadResult>(info.Data.FileId ?? Guid.Empty);

					_videoHandle.Content
						.Subscribe(x => _view.ShowVideo(x, info.Data.MediaSettings))
						.AddTo(_videoHandle);

					_videoHandle.LoadException
						.Subscribe(_view.SetText)
						.AddTo(_videoHandle);

					break;
				}

				case ActionData.ActionTypes.Image:
				{
					_desiredAssetKey = info.Data.FileId;
					_textureHandle = _assetManager.Load<Texture2D>(info.Data.FileId ?? Guid.Empty);

					_textureHandle.Content
						.Subscribe(_view.ShowImage)
						.AddTo(_textureHandle);

					_textureHandle.LoadException
						.Subscribe(_view.SetText)
						.AddTo(_textureHandle);

					break;
				}

				case ActionData.ActionTypes.Question:
				{
					_view.ShowQuestion(info.Data.Title, info.Data.Description);

					// The menu is shown only when the root's parent is inactive, so the question
					// becomes visible even while the menu is hidden.
					if(!_view.Root.transform.parent.gameObject.activeSelf)
					{
						_showMenuCommand.Fire(true);
					}
					break;
				}

				// None and any unlisted action type hide the display.
				case ActionData.ActionTypes.None:
				default:
				{
					OnHideDisplay();
					break;
				}
			}
		}

		void OnPlayerUiError(UniRx.Tuple<Guid, string> param)
		{
			var error = param.Item2;

			// Only the message is used, and an empty message is not logged.
			if(!string.IsNullOrEmpty(error))
			{
				Log.Error("Unable to update display: '{0}'", error);
			}
		}

		void OnKeyDown(MgKeyDownArgs args)
		{
			// A key event already used by another handler does not start talking. When V starts
			// push-to-talk, the event is marked used.
			if(args.IsUsed)
			{
				return;
			}

			if(args.KeyCode == KeyCode.V)
			{
				args.Use();
				VoipPushToTalkButtonState(true);
			}
		}

		void OnKeyUp(MgKeyUpArgs args)
		{
			// Key-up does not check IsUsed, so releasing V always ends push-to-talk.
			if(args.KeyCode == KeyCode.V)
			{
				VoipPushToTalkButtonState(false);
			}
		}

		void OnModelStateButtonPressed(StateData.ModelStates state)
		{
			// Requesting the current model state does nothing, so no duplicate change is applied.
			if(state == _sceneManager.ModelState.Value)
			{
				return;
			}

			var stateData = new StateData
			{
				ModelState = state,
			};

			switch(state)
			{
				case StateData.ModelStates.Animation:
				{
					// Entering Animation records the current animation settings on the animation
					// root and always starts paused. Entering Expand records the current expand
					// settings on the expand root. Any other state is sent with no per-object
					// data.
					stateData.GetSceneObjectChangeData(_sceneManager.AnimationRootView.Value.Id, true).AnimationData =
						new AnimationData()
						{
							AnimationName = GetAnimationName(),
							AnimationNormalizedTime = GetAnimationNormalizedTime(),
							AnimationPlayMode = GetAnimationPlayMode(),
							AnimationPlaySpeed = GetAnimationPlaySpeed(),
							IsPaused = true,
						};

					break;
				}
				case StateData.ModelStates.Expand:
				{
					stateData.GetSceneObjectChangeData(_sceneManager.ExpandRootView.Value.Id, true).ExpandData =
						new ExpandData()
						{
							ExpansionMethod = GetExpandMethod(),
							ExpandPercent = GetExpandPercent(),
							ExpandAxisCull = GetExpandAxisCull(),
							ExpandPoint = GetExpandPoint(),
						};
					break;
				}
			}

			// The change goes through the state manager, and the UI does not switch state
			// directly.
			_stateManager.ApplyChange(stateData);
		}

		void OnArTrackingModeButtonPressed(ExplorerSceneController.TrackingMode mode)
		{
			_sceneController.SetActiveTrackingMode(mode);
		}

		void SelectMainMenuOption(MenuBar.MenuOption option, bool toggleExpandIfSelected = true)
		{
			var menuItem = _view.MainMenuItems
				.Where(item => item.MenuOption == option).FirstOrDefault();

			Assert.That(menuItem != null, "'{0}' Does not have a corresponding MainMenuItem".Fmt(option.ToString()));

			// When the user leaves free-play mode, a tool that requires a free-play mode is
			// swapped for the selection tool, and free mode is turned off.
			if(menuItem != _view.FreePlayModeMenuItem)
			{
				if(_selectedTool.RequiresFreeplayMode != PlayerUiView.Tool.FreePlayModes.None)
				{
					SelectTool(_selectionTool);
				}

				_freeModeSignal.Fire(false);
			}

			// On slide details, the option follows the active content's type: info shows the
			// question option, video the video option, image the image option.
			if(menuItem == _view.SlideDetailsMenuItem && _activeSlideContent != null)
			{
				if(_activeSlideContent is InfoActionData)
				{
					_selectedMenuOption = _questionMenuItemOption;
				}

				if(_activeSlideContent is VideoActionData)
				{
					_selectedMenuOption = _videoMenuItemOption;
				}

				if(_activeSlideContent is ImageActionData)
				{
					_selectedMenuOption = _imageMenuItemOption;
				}
			}

			// Choosing the menu that is already selected toggles collapse, and only when
			// toggleExpandIfSelected is true.
			if(_selectedMenu == menuItem)
			{
				if(toggleExpandIfSelected)
				{
					if(_contentCollapsed)
					{
						ExpandContentPanels();
					}
					else
					{
						CollapseContentPanels();
					}
				}
			}
			else
			{
				_selectedMenu = menuItem;

				_view.MenuBar.SelectedOption = option;

				// An option from another menu is not valid here, so a default is chosen.
				if(!menuItem.LeftContentOptions.Contains(_selectedMenuOption))
				{
					SelectDefaultMenuOption();
				}

				// Free play, AR and screenshot never auto-expand. Other menus expand only when
				// toggleExpandIfSelected is true.
				if(_selectedMenu != _view.FreePlayModeMenuItem
					&& _selectedMenu != _view.ArModeMenuItem
					&& _selectedMenu != _view.ScreenshotMenuItem
					&& toggleExpandIfSelected)
				{
					ExpandContentPanels();
				}
			}

			_view.LeftContentTitleText.text = menuItem.LeftContentTitle;

			RefreshContent();
		}

		void SelectedMenuOptionChanged(PlayerUiView.MainMenuItemOption tool)
		{
			// The tool parameter is not read. The current _selectedMenuOption's Action runs after
			// the previous selection's subscriptions are cleared.
			_leftContentSelectionSubscriptions.Clear();
			_selectedMenuOption?.Action?.Invoke();
		}

		void SelectDefaultMenuOption()
		{
			// The choice depends on the menu. Free play follows the model state, with None and
			// Custom both giving the custom option. AR follows the active tracking mode, if there
			// is one. Other menus take the first permitted option that has collapsed content when
			// collapsed, or text when expanded. The result may be null.
			Assert.That(_selectedMenu != null);

			if(_selectedMenu == _view.FreePlayModeMenuItem)
			{
				switch(_sceneManager.ModelState.Value)
				{
					case StateData.ModelStates.None:
					case StateData.ModelStates.Custom:
					{
						_selectedMenuOption = _view.FreePlayModeCustomOption;
						break;
					}
					case StateData.ModelStates.Animation:
					{
						_selectedMenuOption = _view.FreePlayModeAnimationOption;
						break;
					}
					case StateData.ModelStates.Expand:
					{
						_selectedMenuOption = _view.FreePlayModeExpandOption;
						break;
					}
				}
			}
			else if(_selectedMenu == _view.ArModeMenuItem && _sceneController.ActiveTrackingMode.HasValue)
			{
				switch(_sceneController.ActiveTrackingMode.Value)
				{
					case ExplorerSceneController.TrackingMode.Surface:
					{
						_selectedMenuOption = _view.ArSurfaceModeMenuItemOption;
						break;
					}
					case ExplorerSceneController.TrackingMode.Image:
					{
						_selectedMenuOption = _view.ArImageModeMenuItemOption;
						break;
					}
				}
			}
			else if(_contentCollapsed)
			{
				_selectedMenuOption = _selectedMenu.LeftContentOptions
					.Where(x => x.CollapsedContent != null
						&& IsActionAllowed(x.PresenterOnly))
					.FirstOrDefault();
			}
			else
			{
				_selectedMenuOption = _selectedMenu.LeftContentOptions
					.Where(x => !string.IsNullOrEmpty(x.OptionText)
						&& IsActionAllowed(x.PresenterOnly))
					.FirstOrDefault();
			}

			// The choice is published every time, even when it did not change.
			_selectedMenuOptionChanged.OnNext(_selectedMenuOption);
		}

		bool IsActionAllowed(bool isActionPresenterOnly)
		{
			// Allowed when offline, when the action is not presenter-only, or when the user is
			// presenter. For example, online, presenter-only and not presenter gives false.
			return !_explorerClient.IsOnline || !isActionPresenterOnly || _explorerClient.IsPresenter;
		}

		void FillLeftContentRows()
		{
			_view.LeftContentList.ClearRows();
			_leftContentSelectionSubscriptions.Clear();
			_leftContentSubscriptions.Clear();

			// The three slide options are removed and then added back only if the current state
			// has data of that kind. This keeps each option at most once, in the order image,
			// question, video.
			if(_selectedMenu == _view.SlideDetailsMenuItem)
			{
				_selectedMenu.LeftContentOptions.Remove(_questionMenuItemOption);
				_selectedMenu.LeftContentOptions.Remove(_videoMenuItemOption);
				_selectedMenu.LeftContentOptions.Remove(_imageMenuItemOption);

				if(_currentState != null)
				{
					if(_currentStateImageData != null && _currentStateImageData.Count > 0)
					{
						_selectedMenu.LeftContentOptions.Add(_imageMenuItemOption);
					}
					if(_currentStateInfoData != null && _currentStateInfoData.Count > 0)
					{
						_selectedMenu.LeftContentOptions.Add(_questionMenuItemOption);
					}
					if(_currentStateVideoData != null && _currentStateVideoData.Count > 0)
					{
						_selectedMenu.LeftContentOptions.Add(_videoMenuItemOption);
					}
				}
			}

			if(_selectedMenu == _view.SettingsMenuItem)
			{
				// These Settings options are removed and never added back in this method.
				if(_talsalioSceneSettings.Project.IsVrSelected)
				{
					_selectedMenu.LeftContentOptions.Remove(_view.CameraMenuItemOption);
				}

				if(!_explorerClient.IsOnline)
				{
					_selectedMenu.LeftContentOptions.Remove(_view.VoipMenuItemOption);
				}
			}

			if(_selectedMenu == _view.ArModeMenuItem)
			{
				UpdateArTrackingOptions();
			}

			// The parts list uses the tree view and filter panel instead of the list rows.
			if(_selectedMenu == _view.PartsListMenuItem)
			{
				_view.LeftContentList.gameObject.SetActive(false);
				_view.LeftContentTreeView.gameObject.SetActive(true);
				_view.LeftContentTreeFilterPanel.gameObject.SetActive(true);
				_view.NoLeftContentMessage.gameObject.SetActive(false);
			}
			else
			{
				_view.LeftContentList.gameObject.SetActive(true);
				_view.LeftContentTreeView.gameObject.SetActive(false);
				_view.LeftContentTreeFilterPanel.gameObject.SetActive(false);

				foreach(var item in _selectedMenu.LeftContentOptions)
				{
					// Options without text get no row, though they can still be selected for
					// collapsed content.
					if(!string.IsNullOrEmpty(item.OptionText))
					{
						var row = _view.LeftContentList.AddRow(item);

						row.MouseClickStream.Use()
							.Subscribe(_ => MenuItemOptionPressed(row, item))
							.AddTo(_leftContentSubscriptions);

						if(item.PresenterOnly)
						{
							// A presenter-only row follows presenter permission. If it is the
							// option currently shown, the right panel is rebuilt so permission is
							// checked again.
							_permissionsManager.ChangePresenterEnabledStream
								.Subscribe(value =>
								{
									row.IsVisible = value;

									if(item == _selectedMenuOption && _selectedMenuOption.PresenterOnly)
									{
										FillRightContent();
									}
								})
								.AddTo(_leftContentSubscriptions);
						}

						if(item == _view.CameraMenuItemOption)
						{
							if(_playerCamera != null)
							{
								// Either source firing re-reads both current values. The camera
								// row hides when the camera type is locked or AR is on, and the
								// focus buttons hide in AR or VR.
								ObservableEx.ParameterlessMerge<bool, bool>(_playerCamera.CameraTypeLocked, _sceneController.IsArEnabled)
									.Subscribe(() =>
									{
										var cameraTypeLocked = _playerCamera.CameraTypeLocked.Value;
										var arEnabled = _sceneController.IsArEnabled.Value;

										row.IsVisible = !(cameraTypeLocked || arEnabled);

										_view.FocusButton.gameObject.SetActive(!arEnabled && !_isVr);
										_view.NonPresenterFocusButton.gameObject.SetActive(!arEnabled && !_isVr);
									})
									.AddTo(_leftContentSubscriptions);
							}
							else
							{
								row.IsVisible = false;
							}
						}
					}
				}

				_view.NoLeftContentMessage.gameObject.SetActive(_view.LeftContentList.Rows.Count == 0);
			}

			// The selection is replaced when it is missing, belongs to another menu, or cannot
			// show in the current collapse state. For example, when collapsed, an option with no
			// CollapsedContent is replaced.
			if(_selectedMenuOption == null
				|| !_selectedMenu.LeftContentOptions.Contains(_selectedMenuOption)
				|| (!_contentCollapsed && string.IsNullOrEmpty(_selectedMenuOption.OptionText))
				|| (_contentCollapsed && _selectedMenuOption.CollapsedContent == null))
			{
				SelectDefaultMenuOption();
			}
		}

		void UpdateArTrackingOptions()
		{
			if(_selectedMenu != null)
			{
				if(_selectedMenu == _view.ArModeMenuItem)
				{
					// Remove-then-add lists the surface and image options only while each kind of
					// tracking is enabled, at most once each, with surface first.
					_selectedMenu.LeftContentOptions.Remove(_view.ArSurfaceModeMenuItemOption);
					_selectedMenu.LeftContentOptions.Remove(_view.ArImageModeMenuItemOption);

					if(_sceneController.IsSurfaceTrackingEnabled.Value)
					{
						_selectedMenu.LeftContentOptions.Add(_view.ArSurfaceModeMenuItemOption);
					}
					if(_sceneController.IsImageTrackingEnabled.Value)
					{
						_selectedMenu.LeftContentOptions.Add(_view.ArImageModeMenuItemOption);
					}
				}
			}
		}

		void FillRightContent()
		{
			ClearRightContent();

			Assert.That(_selectedMenu != null);

			// The parts list has a fixed title and uses the first option when none is selected.
			// Its right panel is shown without the permission checks below.
			if(_selectedMenu == _view.PartsListMenuItem)
			{
				_view.RightContentTitleText.text = "Part Actions";

				if(_selectedMenuOption == null)
				{
					_selectedMenuOption = _selectedMenu.LeftContentOptions.FirstOrDefault();
				}

				_selectedMenuOption.RightPanelContent.gameObject.SetActive(true);

				_view.RefreshPartListHighlights();

				_view.NoRightContentMessage.gameObject.SetActive(false);

				return;
			}

			// A stale or forbidden option is dropped, and the empty-panel message is shown
			// instead.
			if(_selectedMenuOption == null
				|| !_selectedMenu.LeftContentOptions.Contains(_selectedMenuOption)
				|| !IsActionAllowed(_selectedMenuOption.PresenterOnly))
			{
				_selectedMenuOption = null;
			}

			if(_selectedMenuOption == null)
			{
				// A bit of a hack to clear the text here
				_view.RightContentTitleText.text = "";
				_view.NoRightContentMessage.gameObject.SetActive(true);
			}
			else
			{
				_view.RightContentTitleText.text = _selectedMenuOption.OptionText;

				// Rows.Count is read after Action runs, so rows that Action adds to the right list
				// hide the no-content message.
				_selectedMenuOption.Action?.Invoke();

				_selectedMenuOption.RightPanelContent?.gameObject.SetActive(true);

				_view.NoRightContentMessage.gameObject.SetActive(_selectedMenuOption.RightPanelContent == null
					&& _view.RightContentList.Rows.Count == 0);
			}
		}

		void FillCollapsedContent()
		{
			_view.ClearCollapsedContent();

			var includeNextButton = false;

			if(_selectedMenu != null)
			{
				// The current option is kept if it belongs to this menu and has collapsed content.
				// Otherwise the first option with collapsed content is chosen and published.
				if(_selectedMenuOption != null
					&& _selectedMenuOption.CollapsedContent != null
					&& _selectedMenu.LeftContentOptions.Contains(_selectedMenuOption))
				{
					_selectedCollapsedContentPanel = _selectedMenuOption.CollapsedContent;
				}
				else
				{
					_selectedMenuOption = _selectedMenu.LeftContentOptions
						.Where(x => x.CollapsedContent != null)
						.FirstOrDefault();

					_selectedMenuOptionChanged.OnNext(_selectedMenuOption);

					_selectedCollapsedContentPanel = _selectedMenuOption?.CollapsedContent;
				}

				// The previous and next buttons show only when more than one option has collapsed
				// content. For example, three options with two panels show them, and one panel
				// hides them.
				includeNextButton = _selectedMenu.LeftContentOptions
					.Where(x => x.CollapsedContent != null)
					.Count() > 1;
			}
			else
			{
				_selectedCollapsedContentPanel = null;
				_selectedMenuOption = null;
				_selectedMenuOptionChanged.OnNext(_selectedMenuOption);
			}

			// With no collapsed panel, the collapsed area is hidden and the second expand button
			// is shown instead.
			if(_selectedCollapsedContentPanel != null)
			{
				_selectedCollapsedContentPanel.gameObject.SetActive(true);
				_view.CollapsedContentPanel.gameObject.SetActive(true);
				_view.ExpandContentPanelButton2.gameObject.SetActive(false);
			}
			else
			{
				_view.CollapsedContentPanel.gameObject.SetActive(false);
				_view.ExpandContentPanelButton2.gameObject.SetActive(true);
			}

			_view.CollapsedContentPreviousButton.gameObject.SetActive(includeNextButton);
			_view.CollapsedContentNextButton.gameObject.SetActive(includeNextButton);
		}
	}
}
