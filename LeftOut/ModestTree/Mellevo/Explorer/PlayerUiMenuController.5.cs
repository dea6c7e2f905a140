/*
 * Keeps the player menu's animation and expansion controls in step with the scene, fills the
 * menu's list rows, and handles the voice mute and presenter controls in player rows. On*Changed
 * methods push scene values into the view, and the *Changed and *Pressed handlers turn user input
 * into SceneObjectChangeData or StateData passed to _stateManager.ApplyChange. Most handlers act
 * only when the control's ModifiedStream is true, the same flag the model-to-view methods check
 * before writing. The Get* methods read back what the controls currently show. The mute handlers
 * change flags on ExplorerUser objects, and MuteUpdatedForUser merges the three UserModel mute
 * flags into one VOIP call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using ModestTree.Util.Extensions;
using ModestTree.Util.Signals;
using UniRx;
using UnityEngine;
using ModestTree.Mellevo;
using ModestTree.Mellevo.PortalHelper;
using ModestTree.Util.Threading;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public partial class PlayerUiMenuController : DisposableCollectorBase, ITickable, ILateTickable
	{
		/// <summary>
		/// Selects the first dropdown option whose Tag equals mode; if no option matches, the
		/// dropdown keeps its current value. The point panel is shown only for the two point-based
		/// methods and is filled from ExpandRootView's current ExpandPoint, not from the point
		/// passed to OnExpandPointChanged.
		/// </summary>
		void OnExpansionMethodChanged(ExpandData.ExpansionMethods mode)
		{
			for (int i = 0; i < _view.ExpansionMethodDropdown.options.Count; ++i)
			{
				if ((ExpandData.ExpansionMethods)_view.ExpansionMethodDropdown.options[i].Tag == mode)
				{
					_view.ExpansionMethodDropdown.value = i;
					break;
				}
			}
			if (mode == ExpandData.ExpansionMethods.RadialFromPoint || mode == ExpandData.ExpansionMethods.NormalFromPoint)
			{
				var scene = _sceneManager.ExpandRootView.Value;
				_view.ExpandPointPanel.gameObject.SetActive(true);
				_view.ExpandPointX.text = scene.ExpandPoint.Value.x.ToString();
				_view.ExpandPointY.text = scene.ExpandPoint.Value.y.ToString();
				_view.ExpandPointZ.text = scene.ExpandPoint.Value.z.ToString();
			}
			else
			{
				_view.ExpandPointPanel.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// A component counts as on only when it is above zero, so (1, 0, -1) turns X on and both Y
		/// and Z off.
		/// </summary>
		void OnExpandAxisCullChanged(Vector3 axisCull)
		{
			_view.ExpandAxisX.isOn = axisCull.x > 0.0f;
			_view.ExpandAxisY.isOn = axisCull.y > 0.0f;
			_view.ExpandAxisZ.isOn = axisCull.z > 0.0f;
		}

		void OnExpandPointChanged(Vector3 expansionPoint)
		{
			_view.ExpandPointX.text = expansionPoint.x.ToString();
			_view.ExpandPointY.text = expansionPoint.y.ToString();
			_view.ExpandPointZ.text = expansionPoint.z.ToString();
		}

		/// <summary>
		/// Both the expanded and collapsed sliders show the same percent. Each is written only
		/// while its ModifiedStream is false, so a slider the user is changing is not overwritten.
		/// </summary>
		void OnExpandPecentChanged(float percent)
		{
			if (!_view.ExpansionPercentSlider.ModifiedStream.Value)
			{
				_view.ExpansionPercentSlider.value = percent;
			}
			if (!_view.CollapsedExpandSlider.ModifiedStream.Value)
			{
				_view.CollapsedExpandSlider.value = percent;
			}
		}

		/// <summary>
		/// Choosing an animation always sends it paused, with the option's display text as the
		/// animation name.
		/// </summary>
		void AnimationDropdownChanged(int value)
		{
			if (_view.AnimationDropdown.ModifiedStream.Value)
			{
				_stateManager.ApplyChange(new SceneObjectChangeData
				{
					Id = _sceneManager.AnimationRootView.Value.Id,
					AnimationData = new AnimationData
					{
						IsPaused = true,
						AnimationName = _view.AnimationDropdown.options[value].text
					}
				});
			}
		}

		/// <summary>
		/// Same as AnimationDropdownChanged, but reads the collapsed dropdown, so both dropdowns
		/// must list names in a form the animator accepts.
		/// </summary>
		void AnimationCollapsedDropdownChanged(int value)
		{
			if (_view.CollapsedAnimationDropdown.ModifiedStream.Value)
			{
				_stateManager.ApplyChange(new SceneObjectChangeData
				{
					Id = _sceneManager.AnimationRootView.Value.Id,
					AnimationData = new AnimationData
					{
						IsPaused = true,
						AnimationName = _view.CollapsedAnimationDropdown.options[value].text
					}
				});
			}
		}

		/// <summary>
		/// The dropdown index is used directly as an index into
		/// ExplorerPlayerConstants.AnimationSpeeds, so the option order must match that array. The
		/// current paused state is resent unchanged.
		/// </summary>
		void AnimationPlaySpeedDropdownChanged(int value)
		{
			if (_view.AnimationPlaySpeedDropdown.ModifiedStream.Value)
			{
				_stateManager.ApplyChange(new SceneObjectChangeData
				{
					Id = _sceneManager.AnimationRootView.Value.Id,
					AnimationData = new AnimationData
					{
						IsPaused = _sceneManager.AnimationRootView.Value.Animator.IsPaused.Value,
						AnimationPlaySpeed = ExplorerPlayerConstants.AnimationSpeeds[value].Value,
					}
				});
			}
		}

		void AnimationPlayModeDropdownChanged(int value)
		{
			if (_view.AnimationPlayModeDropdown.ModifiedStream.Value)
			{
				// Enum.GetValues returns the values sorted by their underlying number, so dropdown
				// index i maps to the i-th smallest mode. GetAnimationPlayMode casts the index
				// instead; the two agree only while the enum values run 0, 1, 2 and so on.
				AnimationData.AnimationPlayModes[] playModes = (AnimationData.AnimationPlayModes[])Enum.GetValues(typeof(AnimationData.AnimationPlayModes));
				_stateManager.ApplyChange(new SceneObjectChangeData
				{
					Id = _sceneManager.AnimationRootView.Value.Id,
					AnimationData = new AnimationData
					{
						IsPaused = _sceneManager.AnimationRootView.Value.Animator.IsPaused.Value,
						AnimationPlayMode = playModes[value]
					}
				});
			}
		}

		/// <summary>
		/// Flips the paused flag. When the animator is paused (so this press starts playback), the
		/// same StateData also switches ModelState to Animation; when pausing, ModelState is left
		/// as constructed. Both parts go in one ApplyChange call.
		/// </summary>
		void AnimationPlayStateButtonPressed()
		{
			var animationRoot = _sceneManager.AnimationRootView.Value;
			var stateData = new StateData();
			if (animationRoot.Animator.IsPaused.Value)
			{
				stateData.ModelState = StateData.ModelStates.Animation;
			}
			stateData.SceneObjectChanges = new List<SceneObjectChangeData>();
			stateData.SceneObjectChanges.Add(new SceneObjectChangeData
			{
				Id = animationRoot.Id,
				AnimationData = new AnimationData
				{
					IsPaused = !animationRoot.Animator.IsPaused.Value,
				}
			});
			_stateManager.ApplyChange(stateData);
		}

		/// <summary>
		/// Scrubbing the time slider always pauses the animation at the chosen normalized time.
		/// </summary>
		void AnimationTimeSliderChanged(float value)
		{
			if (_view.AnimationTimeSlider.ModifiedStream.Value)
			{
				_stateManager.ApplyChange(new SceneObjectChangeData
				{
					Id = _sceneManager.AnimationRootView.Value.Id,
					AnimationData = new AnimationData
					{
						AnimationNormalizedTime = value,
						IsPaused = true
					}
				});
			}
		}

		/// <summary>
		/// The method is taken from the selected option's Tag rather than from the index, so
		/// options may be in any order.
		/// </summary>
		void ExpansionMethodDropdownChanged(int value)
		{
			if (_view.ExpansionMethodDropdown.ModifiedStream.Value)
			{
				_stateManager.ApplyChange(new SceneObjectChangeData
				{
					Id = _sceneManager.ExpandRootView.Value.Id,
					ExpandData = new ExpandData
					{
						ExpansionMethod = (ExpandData.ExpansionMethods)_view.ExpansionMethodDropdown.SelectedOption.Tag
					}
				});
			}
		}

		/// <summary>
		/// The expanded and collapsed sliders send the same ExpandPercent change to the expand
		/// root.
		/// </summary>
		void ExpansionPercentSliderChanged(float value)
		{
			if (_view.ExpansionPercentSlider.ModifiedStream.Value)
			{
				_stateManager.ApplyChange(new SceneObjectChangeData
				{
					Id = _sceneManager.ExpandRootView.Value.Id,
					ExpandData = new ExpandData
					{
						ExpandPercent = value
					}
				});
			}
		}

		/// <summary>
		/// Mirrors ExpansionPercentSliderChanged for the collapsed slider, guarded by that slider's
		/// own ModifiedStream.
		/// </summary>
		void CollapsedExpansionPercentSliderChanged(float value)
		{
			if (_view.CollapsedExpandSlider.ModifiedStream.Value)
			{
				_stateManager.ApplyChange(new SceneObjectChangeData
				{
					Id = _sceneManager.ExpandRootView.Value.Id,
					ExpandData = new ExpandData
					{
						ExpandPercent = value
					}
				});
			}
		}

		/// <summary>
		/// Only the axes passed in are changed; the others are copied from the scene's current
		/// ExpandAxisCull. Example: x = true with the scene at (0, 1, 0) gives (1, 1, 0). The
		/// change is sent if any of the three toggles reports ModifiedStream.
		/// </summary>
		void OnViewExpandAxisChanged(bool? x = null, bool? y = null, bool? z = null)
		{
			if (_view.ExpandAxisX.ModifiedStream.Value || _view.ExpandAxisY.ModifiedStream.Value || _view.ExpandAxisZ.ModifiedStream.Value)
			{
				var scene = _sceneManager.ExpandRootView.Value;
				var axis = new Vector3(x.HasValue ? x.Value ? 1.0f : 0.0f : scene.ExpandAxisCull.Value.x,
										y.HasValue ? y.Value ? 1.0f : 0.0f : scene.ExpandAxisCull.Value.y,
										z.HasValue ? z.Value ? 1.0f : 0.0f : scene.ExpandAxisCull.Value.z);
				_stateManager.ApplyChange(new SceneObjectChangeData
				{
					Id = _sceneManager.ExpandRootView.Value.Id,
					ExpandData = new ExpandData
					{
						ExpandAxisCull = axis
					}
				});
			}
		}

		/// <summary>
		/// Returns the text of the option at the dropdown's current index.
		/// </summary>
		string GetAnimationName()
		{
			return _view.AnimationDropdown.options[_view.AnimationDropdown.value].text; ;
		}

		/// <summary>
		/// Casts the index directly; see the Enum.GetValues mapping in
		/// AnimationPlayModeDropdownChanged.
		/// </summary>
		AnimationData.AnimationPlayModes GetAnimationPlayMode()
		{
			return (AnimationData.AnimationPlayModes)_view.AnimationPlayModeDropdown.value; ;
		}

		float GetAnimationPlaySpeed()
		{
			return ExplorerPlayerConstants.AnimationSpeeds[_view.AnimationPlaySpeedDropdown.value].Value;
		}

		float GetAnimationNormalizedTime()
		{
			return _view.AnimationTimeSlider.value;
		}

		ExpandData.ExpansionMethods GetExpandMethod()
		{
			return (ExpandData.ExpansionMethods)_view.ExpansionMethodDropdown.SelectedOption.Tag;
		}

		float GetExpandPercent()
		{
			return _view.ExpansionPercentSlider.value;
		}

		/// <summary>
		/// Inverse of OnExpandAxisCullChanged; each component is exactly 0 or 1.
		/// </summary>
		Vector3 GetExpandAxisCull()
		{
			return new Vector3(_view.ExpandAxisX.isOn ? 1 : 0, _view.ExpandAxisY.isOn ? 1 : 0, _view.ExpandAxisZ.isOn ? 1 : 0);
		}

		/// <summary>
		/// float.Parse throws on text that is not a number, unlike OnExpandPointFocusLost, which
		/// uses TryParse.
		/// </summary>
		Vector3 GetExpandPoint()
		{
			return new Vector3(float.Parse(_view.ExpandPointX.text),
								float.Parse(_view.ExpandPointY.text),
								float.Parse(_view.ExpandPointZ.text));
		}

		/// <summary>
		/// Snapshots the scene's point when a field gains focus, so OnExpandPointFocusLost edits
		/// one axis of this snapshot rather than rereading the other two fields.
		/// </summary>
		void OnExpandPointFocusGained()
		{
			var scene = _sceneManager.ExpandRootView.Value;
			_savedExpandPoint = scene.ExpandPoint.Value;
		}

		/// <summary>
		/// Replaces only the axis of the field that lost focus. Example: saved (1, 2, 3) and X text
		/// "5" gives (5, 2, 3). Text that fails to parse leaves the snapshot unchanged, which is
		/// still applied. All three fields are then rewritten, so X text "abc" shows "1" again.
		/// </summary>
		void OnExpandPointFocusLost(MgInputField field)
		{
			var point = _savedExpandPoint;
			if (float.TryParse(field.text, out float p))
			{
				if (field == _view.ExpandPointX)
				{
					point.x = p;
				}
				else if (field == _view.ExpandPointY)
				{
					point.y = p;
				}
				else if (field == _view.ExpandPointZ)
				{
					point.z = p;
				}
			}
			_stateManager.ApplyChange(new SceneObjectChangeData
			{
				Id = _sceneManager.ExpandRootView.Value.Id,
				ExpandData = new ExpandData
				{
					ExpandPoint = point
				}
			});
			_view.ExpandPointX.text = point.x.ToString();
			_view.ExpandPointY.text = point.y.ToString();
			_view.ExpandPointZ.text = point.z.ToString();
		}

		void VisibilityToggleChanged(bool value)
		{
			if (_view.VisibilityToggle.ModifiedStream.Value)
			{
				// The list comes from a pool and goes back to it at the end on both branches.
				// All() is true on an empty list, so with nothing selected the change sets
				// IsVisible to false.
				var objects = ListPool<SceneObjectView>.Instance.Spawn();
				bool valid = PopulateSelected(objects);
				// If every selected object is visible they are all hidden; if any is hidden they
				// are all shown. Example: one visible and one hidden gives IsVisible = true for
				// both.
				bool allVisible = objects.All(x => x.IsVisible);
				if (valid && objects.Count > 0)
				{
					// The ids go in a new list built by ToList, separate from the pooled list that
					// is despawned below.
					var ids = objects.Select(x => x.Id).ToList();
					var change = new SceneObjectChangeData
					{
						IsVisible = !allVisible
					};
					_stateManager.ApplyChange(ids, change);
				}
				else
				{
					// Used when PopulateSelected returns false or selects nothing; the change is
					// sent with Pid.Empty as its Id.
					_stateManager.ApplyChange(new SceneObjectChangeData
					{
						Id = Pid.Empty,
						IsVisible = !allVisible
					});
				}
				ListPool<SceneObjectView>.Instance.Despawn(objects);
			}
		}

		/// <summary>
		/// Same logic as VisibilityToggleChanged, applied to IsHighlighted: all highlighted
		/// selected objects are unhighlighted, otherwise all are highlighted.
		/// </summary>
		void HighlightToggleChanged(bool value)
		{
			if (_view.HighlightToggle.ModifiedStream.Value)
			{
				var objects = ListPool<SceneObjectView>.Instance.Spawn();
				bool valid = PopulateSelected(objects);
				bool allHighlighted = objects.All(x => x.IsHighlighted);
				if (valid && objects.Count > 0)
				{
					var ids = objects.Select(x => x.Id).ToList();
					var change = new SceneObjectChangeData
					{
						IsHighlighted = !allHighlighted
					};
					_stateManager.ApplyChange(ids, change);
				}
				else
				{
					_stateManager.ApplyChange(new SceneObjectChangeData
					{
						Id = Pid.Empty,
						IsHighlighted = !allHighlighted
					});
				}
				ListPool<SceneObjectView>.Instance.Despawn(objects);
			}
		}

		/// <summary>
		/// Every item except the selected one gets HighlightedTextColor; the item at dropDown.value
		/// gets DefaultTextColor.
		/// </summary>
		void UpdateDropdownColours(MgDropdown dropDown)
		{
			for (int i = 0; i < dropDown.DropDownItems.Count; ++i)
			{
				dropDown.DropDownItems[i].text.color = i != dropDown.value ? _view.HighlightedTextColor : _view.DefaultTextColor;
			}
		}

		void FocusButtonPressed()
		{
			_focusSelectedHandler.FocusSelected();
		}

		/// <summary>
		/// One CompositeDisposable per row view. Each is added to this controller, so it is
		/// disposed along with the controller.
		/// </summary>
		private readonly Dictionary<object, CompositeDisposable> _slideRowSubscriptions = new Dictionary<object, CompositeDisposable>();

		/// <summary>
		/// Rows whose tag is not a StateData are left untouched. A row counts as active when its
		/// state's Id matches the current state's Id.
		/// </summary>
		void SlideListPopulator(MgList.RowModel model)
		{
			if (model.MainTag is StateData state)
			{
				var controller = UiListStandardController.GetRow(model);
				bool active = state.Id == _currentState.Id;
				controller.View.Label.text = string.IsNullOrEmpty(state.Name) ? "Untitled State" : state.Name;
				controller.View.Label.color = active ? _view.HighlightedTextColor : _view.DefaultTextColor;
				controller.View.Registry.Get<MgImage>("SlideRowSelected").gameObject.SetActive(active);
				// Each row view holds one subscription, which is replaced each time the row is populated.
				if (!_slideRowSubscriptions.TryGetValue(controller.View, out var rowSubscriptions))
				{
					rowSubscriptions = new CompositeDisposable().AddTo(this);
					_slideRowSubscriptions.Add(controller.View, rowSubscriptions);
				}
				// Rows can be populated again for another state. Clearing first disposes the
				// previous subscription, so a reused view keeps only one binding of its button to
				// ChangeSlidesEnabledStream.
				rowSubscriptions.Clear();
				_permissionsManager.ChangeSlidesEnabledStream.Subscribe(value => controller.View.Button.interactable = value).AddTo(rowSubscriptions);
			}
		}

		/// <summary>
		/// A tag that is not a string leaves the label text null.
		/// </summary>
		void InviteListPopulator(MgList.RowModel model)
		{
			var value = model.MainTag as string;
			var controller = UiListStandardController.GetRow(model);
			controller.View.Label.text = value;
		}

		/// <summary>
		/// Rebuilds everything that depends on the flattened state: hides any display, recomputes
		/// enabled content and the selected slide, refreshes the open left content, and ends with
		/// RefreshContent.
		/// </summary>
		void OnStateChanged()
		{
			_currentState = _stateManager.FlattenedStateData;
			_menuActionHandler.HideDisplay();

			// These fields are reset before rebuilding. A content list stays null when the state
			// has no matching changes, and otherwise holds only entries with Enabled true.
			_selectedSlide = -1;
			_currentStateImageData = null;
			_currentStateInfoData = null;
			_currentStateVideoData = null;
			if (_currentState.ImageChanges != null)
			{
				_currentStateImageData = _currentState.ImageChanges.Where(x => x.Enabled == true).ToList<IStateActionData>();
			}
			if (_currentState.InfoChanges != null)
			{
				_currentStateInfoData = _currentState.InfoChanges.Where(x => x.Enabled == true).ToList<IStateActionData>();
			}
			if (_currentState.VideoChanges != null)
			{
				_currentStateVideoData = _currentState.VideoChanges.Where(x => x.Enabled == true).ToList<IStateActionData>();
			}

			// If several rows match the current state's Id, the last one becomes _selectedSlide.
			// Rows with no view yet only update the index; their colours come from
			// SlideListPopulator when they are populated.
			foreach (var model in _view.SlideList.Rows)
			{
				var data = model.MainTag as StateData;
				if (data != null && data.Id == _currentState.Id)
				{
					_selectedSlide = model.Index;
				}
				if (model.View != null)
				{
					var controller = UiListStandardController.GetRow(model);
					bool active = model.Index == _selectedSlide;
					controller.View.Label.color = active ? _view.HighlightedTextColor : _view.DefaultTextColor;
					controller.View.Registry.Get<MgImage>("SlideRowSelected").gameObject.SetActive(active);
				}
			}

			// Lists are repopulated only when the selected option belongs to the open menu's left
			// content.
			if (_selectedMenu.LeftContentOptions.Contains(_selectedMenuOption))
			{
				if (_selectedMenuOption == _questionMenuItemOption)
				{
					PopulateQuestions();
				}
				else if (_selectedMenuOption == _imageMenuItemOption)
				{
					PopulateImages();
				}
				else if (_selectedMenuOption == _videoMenuItemOption)
				{
					PopulateVideo();
				}
			}

			// In free-play mode the menu follows the scene's ModelState by pressing the matching
			// option. Hide maps to the custom option, as Free does.
			if (_selectedMenu == _view.FreePlayModeMenuItem)
			{
				switch (_sceneManager.ModelState.Value)
				{
					case StateData.ModelStates.Free: 	MenuItemOptionPressed(null, _view.FreePlayModeCustomOption); 		break;
					case StateData.ModelStates.Expand: 	MenuItemOptionPressed(null, _view.FreePlayModeExpandOption); 		break;
					case StateData.ModelStates.Animation: 	MenuItemOptionPressed(null, _view.FreePlayModeAnimationOption); 	break;
					case StateData.ModelStates.Hide: 	MenuItemOptionPressed(null, _view.FreePlayModeCustomOption); 		break;
					default: break;
				}
			}

			RefreshContent();
		}

		/// <summary>
		/// The tag is either a menu option or a plain string. A string tag casts to null, so string
		/// rows also count as active whenever _selectedMenuOption is null.
		/// </summary>
		void LeftRowPopulator(MgList.RowModel model)
		{
			string text;
			if (model.MainTag is PlayerUiView.MainMenuItemOption option)
			{
				text = option.OptionText;
			}
			else
			{
				text = model.MainTag as string;
			}
			var controller = UiListStandardController.GetRow(model);
			bool active = (model.MainTag as PlayerUiView.MainMenuItemOption) == _selectedMenuOption;
			controller.View.Label.text = text;
			controller.View.Label.color = active ? _view.HighlightedTextColor : _view.DefaultTextColor;
			controller.View.Registry.Get<MgImage>("RowSelected").gameObject.SetActive(active);
		}

		/// <summary>
		/// Action rows are highlighted only when the collapsed content toggle is on and the row's
		/// tag is the same object as the Tag of the collapsed dropdown's selected option. The Count
		/// check keeps that index in range.
		/// </summary>
		void RightRowPopulator(MgList.RowModel model)
		{
			string text;
			bool highlight = false;
			if (model.MainTag is IStateActionData)
			{
				text = (model.MainTag as IStateActionData).DisplayText;
				if (_view.CollapsedSlideContentVisibilityToggle.isOn && _view.CollapsedSlideContentDropdown.options.Count > _view.CollapsedSlideContentDropdown.value && model.MainTag == _view.CollapsedSlideContentDropdown.options[_view.CollapsedSlideContentDropdown.value].Tag)
				{
					highlight = true;
				}
			}
			else if (model.MainTag is CameraSettingsData.CameraType)
			{				
				var cameraType = (CameraSettingsData.CameraType)model.MainTag;
				if (cameraType == _sceneController.ActiveCameraType.Value)
				{
					highlight = true;
				}
				switch (cameraType)
				{
					case CameraSettingsData.CameraType.Orbit: 		text = "Orbit"; 				break;
					case CameraSettingsData.CameraType.FirstPerson: 	text = "First Person"; 				break;
					case CameraSettingsData.CameraType.OnScreenJoystick:	text = "On Screen First Person"; 		break;
					default: 						text = "Missing Camerera Type"; break;
				}
			}
			else
			{
				text = model.MainTag as string;
			}
			var controller = UiListStandardController.GetRow(model);
			controller.View.Label.text = text;
			controller.View.Label.color = highlight ? _view.HighlightedTextColor : _view.DefaultTextColor;
			controller.View.Registry.Get<MgImage>("RowSelect").gameObject.SetActive(highlight);
		}

		/// <summary>
		/// Rows made by the alternate factory are the header for disconnected players; every other
		/// row is a player row whose tag is a UserModel.
		/// </summary>
		void PlayerRowPopulator(MgList.RowModel model)
		{
			var controller = UiListStandardController.GetRow(model);
			if (model.ViewFactory == _playerListAltRowFactory)
			{
				controller.View.Registry.Get<MgText>("txt_label").text = "Disconnected Players";
			}
			else
			{
				var muteToggle = controller.View.Registry.Get<MgToggle>("Mute");
				var muteAllToggle = controller.View.Registry.Get<MgToggle>("MuteAll");
				var silenceToggle = controller.View.Registry.Get<MgToggle>("SilenceUser");
				var silenceLabelText = controller.View.Registry.Get<MgText>("SilenceUserLabelText");
				var kickButton = controller.View.Registry.Get<MgButton>("Kick");
				var presenterToggle = controller.View.Registry.Get<MgToggle>("ChangePresenter");

				// The first player row populated records the default local positions of four
				// controls, in the order kick, mute, silence, presenter; later rows do not add to
				// the list.
				if (_playerRowUiPositions.Count == 0)
				{
					_playerRowUiPositions.Add(kickButton.RectTransform.localPosition);
					_playerRowUiPositions.Add(muteToggle.RectTransform.localPosition);
					_playerRowUiPositions.Add(silenceToggle.RectTransform.localPosition);
					_playerRowUiPositions.Add(presenterToggle.RectTransform.localPosition);
				}

				var userModel = model.MainTag as UserModel;

				userModel.HookupView(model);

				// On the local user's own row the silence control acts on everyone else, so its
				// label changes to match.
				silenceLabelText.text = userModel.UserId == _explorerClient.UserId ? "Silence All" : "Silence";

				muteToggle.MouseClickStream.Use().Subscribe(value => { MuteToggleClick(userModel.UserId, muteToggle); }).AddTo(userModel.CurrentRowSubscriptions);
				muteAllToggle.MouseClickStream.Use().Subscribe(value => { MuteAllToggleClick(muteAllToggle); }).AddTo(userModel.CurrentRowSubscriptions);
				silenceToggle.MouseClickStream.Use().Subscribe(value => { SilenceToggleClick(userModel.UserId, silenceToggle); }).AddTo(userModel.CurrentRowSubscriptions);
				// The room creator's row never gets a kick subscription.
				if (userModel.UserId != _currentRoom.CreatorId) //if user is host for room, do not give kick button
				{
					kickButton.MouseClickStream.Use().Subscribe(() => KickPlayer(userModel.UserId)).AddTo(userModel.CurrentRowSubscriptions);
				}
				presenterToggle.MouseClickStream.Use().Subscribe(() => SetPresenter(userModel.UserId)).AddTo(userModel.CurrentRowSubscriptions);
			}
		}

		/// <summary>
		/// The toggle is flipped before the user lookup, so it stays flipped even when the early
		/// return is taken.
		/// </summary>
		void SilenceToggleClick(string userId, MgToggle toggle)
		{
			ToggleState(toggle);
			ExplorerUser user;
			if (!_explorerClient.UserDictionary.TryGetValue(userId, out user))
			{
				return; // How did we get there?
			}

			// On the local user's row every other user is muted or unmuted to match the toggle; on
			// another user's row only that user's local mute is flipped, whatever the toggle
			// shows.
			if (userId == _explorerClient.UserId)
			{
				foreach (var explorerUser in _explorerClient.UserDictionary)
				{
					if (explorerUser.Value.UserId != userId)
					{
						explorerUser.Value.LocallyMute(toggle.State == MgToggle.States.On);
					}
				}
			}
			else
			{
				user.LocallyMute(!user.IsLocallyMuted.Value);
			}

			// The update is skipped only when the local client is presenter and the row belongs to
			// the presenter.
			if (!_explorerClient.IsPresenter || userId != _explorerClient.Presenter) { _playerRowMuteSilenceUpdateSubject.OnNext(Unit.Default); }
		}

		void ToggleState(MgToggle toggle)
		{
			toggle.State = toggle.State == MgToggle.States.On ? MgToggle.States.Off : MgToggle.States.On;
		}

		/// <summary>
		/// Every other user gets the toggle's new state. MuteUserInternal acts on other users only
		/// for a presenter, so for non-presenters this changes nothing.
		/// </summary>
		void MuteAllToggleClick(MgToggle toggle)
		{
			ToggleState(toggle);
			foreach (var user in _explorerClient.UserDictionary)
			{
				if (user.Value.UserId != _explorerClient.UserId)
				{
					MuteUserInternal(user.Value.UserId, toggle.State == MgToggle.States.On);
				}
			}
		}

		/// <summary>
		/// No explicit state is passed, so MuteUserInternal inverts that user's current flag.
		/// </summary>
		void MuteToggleClick(string userId, MgToggle toggle)
		{
			ToggleState(toggle);
			MuteUserInternal(userId);
			if (!_explorerClient.IsPresenter || userId != _explorerClient.Presenter) { _playerRowMuteSilenceUpdateSubject.OnNext(Unit.Default); }
		}

		/// <summary>
		/// A null mute inverts the current flag. Self-muting is applied locally and then MuteSelf
		/// runs through _asyncProcessor. Force-muting another user is applied locally and sent to
		/// the server, and only when the local client is presenter; otherwise nothing happens.
		/// </summary>
		void MuteUserInternal(string userId, bool? mute = null)
		{
			ExplorerUser user;
			if (!_explorerClient.UserDictionary.TryGetValue(userId, out user))
			{
				return; // How did we get there?
			}
			if (userId == _explorerClient.UserId) // Muting self
			{
				user.SelfMute(mute ?? !user.IsSelfMuted.Value);
				_asyncProcessor.Process(MuteSelf(user));
			}
			else if (_explorerClient.IsPresenter) // Muting user
			{
				user.ForceMute(mute ?? !user.IsForceMuted.Value);
				_explorerClient.MuteUser(userId, user.IsForceMuted.Value);
			}
		}

		/// <summary>
		/// Muted if any of the three flags is set. Example: locally false, forced true, self false
		/// gives muted.
		/// </summary>
		void MuteUpdatedForUser(UserModel user)
		{
			bool muted = user.LocallyMuted.Value || user.ForceMuted.Value || user.SelfMuted.Value;
			if (user.UserId == _explorerClient.UserId) // Self user
			{
				_voipClient.Mute(muted);
			}
			else // User
			{
				_voipClient.MuteUser(user.UserId, muted);
			}
		}

		/// <summary>
		/// Every row shows the presenter control to a presenter, while other clients see it only on
		/// the current presenter's row. It is clickable only for a presenter and never on the
		/// current presenter's own row.
		/// </summary>
		void PresenterEnableChangedForUser(UserModel user)
		{
			bool current = user.UserId == _explorerClient.Presenter;
			user.IsPresenterStream.Value = _explorerClient.IsPresenter || current;
			user.PresenterToggleInteractable.Value = _explorerClient.IsPresenter && !current;
			user.PresenterToggleIsOn.Value = current;
		}

		/// <summary>
		/// The kick button is shown only to a presenter, and never on the presenter's or the room
		/// creator's row. Whether it can be clicked comes from value, separately from whether it is
		/// shown.
		/// </summary>
		void KickUserEnableChangedForUser(UserModel user, bool value)
		{
			user.KickButtonActive.Value = _explorerClient.IsPresenter && user.UserId != _explorerClient.Presenter && user.UserId != _currentRoom.CreatorId;
			user.KickButtonInteractable.Value = value;
		}
	}
}
