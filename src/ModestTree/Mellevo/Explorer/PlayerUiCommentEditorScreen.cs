/*
 * Builds and drives a comment editor panel: it creates its view under a parent transform, wires
 * each control's press or change stream to a handler, and keeps one CommentEditorData in step with
 * what the user types, selects and attaches. State rows come from PopulateView, which must run
 * after Construct because it adds rows to the view's list. Each row reports selection changes
 * back, so the selected-state dictionary, the all-states toggle and the dropdown label stay
 * consistent. Save, cancel and screenshot add, edit and delete requests are published through
 * subjects. A listener can answer them by calling SetImage, PopulateCommentEditor or
 * ClearCommentEditor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class PlayerUiCommentEditorScreen : DisposableCollectorBase
	{
		private readonly StateRowModel.Factory _stateRowModelFactory;
		private readonly IUiFactory _uiFactory;
		private readonly Transform _parent;

		/// <summary>
		/// These subjects are the screen's only outputs; each one is raised from a control handler
		/// further down.
		/// </summary>
		private readonly Subject<CommentEditorData> _savePressed = new Subject<CommentEditorData>();
		private readonly Subject<Unit> _cancelPressed = new Subject<Unit>();
		private readonly Subject<Unit> _addScreenshotPressed = new Subject<Unit>();
		private readonly Subject<Unit> _deleteScreenshotPressed = new Subject<Unit>();
		private readonly Subject<Texture2D> _editScreenshotPressed = new Subject<Texture2D>();

		public IObservableRx<CommentEditorData> SavePressed
		{
			get { return _savePressed; }
		}

		public IObservableRx<Unit> CancelPressed
		{
			get { return _cancelPressed; }
		}

		public IObservableRx<Unit> AddScreenshotPressed
		{
			get { return _addScreenshotPressed; }
		}

		public IObservableRx<Unit> DeleteScreenshotPressed
		{
			get { return _deleteScreenshotPressed; }
		}

		public IObservableRx<Texture2D> EditScreenshotPressed
		{
			get { return _editScreenshotPressed; }
		}

		private readonly List<StateRowModel> _stateRowModels = new List<StateRowModel>();

		private View _view;
		/// <summary>
		/// PopulateCommentEditor replaces this with the caller's instance, so later edits change
		/// that object in place, and SavePressed emits the same reference.
		/// </summary>
		private CommentEditorData _commentData = new CommentEditorData();

		/// <summary>
		/// Set only while OnAllStatesPanelPressed runs, so that the toggle change it causes is
		/// handled like a user change in OnAllStatesToggleValueChanged.
		/// </summary>
		private bool _isAllStatesPressed;

		/// <summary>
		/// Captured on the first image only, so every later fit is computed against the original
		/// rect rather than a rect already shrunk by a previous fit.
		/// </summary>
		private Vector2? _screenshotAreaSize;

		public PlayerUiCommentEditorScreen(
			StateRowModel.Factory stateRowModelFactory, IUiFactory uiFactory, Transform parent)
		{
			_stateRowModelFactory = stateRowModelFactory;
			_uiFactory = uiFactory;
			_parent = parent;
		}

		[Inject]
		public void Construct()
		{
			// Views exist only from here on, so calling the public methods before injection runs
			// Construct would find _view null.
			_view = _uiFactory.Create(_parent).CreateView<View>();
			_view.Root.RectTransform.FillToParent();

			// Initialize the state list dropdown
			_view.StateListDropdownContent.gameObject.SetActive(false);
			// Both click blockers start hidden. The dropdown blocker gets a raycast filter tied to
			// the dropdown content's rect, and pressing the blocker closes the dropdown.
			_view.ClickBlocker.gameObject.SetActive(false);
			_view.DropdownClickBlocker.gameObject.SetActive(false);
			_view.DropdownClickBlocker.gameObject
				.GetOrAddComp<MgClickBlockerRaycastFilter>()
				.Initialize(_view.StateListDropdownContent.RectTransform);
			_view.StateList.AutoHideVerticalScrollbar = true;
			// Rows get views only while the list has them attached, so each row model hooks up and
			// drops its view as these streams fire.
			_view.StateList.ViewAttachedStream
				.Subscribe(PopulateStateListRow)
				.AddTo(this);
			_view.StateList.ViewDetachedStream
				.Subscribe(OnStateListViewDetached)
				.AddTo(this);

			_view.StateListDropdown.Events.ControlPress
				.Subscribe(OnStateListDropdownPressed)
				.AddTo(this);

			_view.DropdownClickBlocker.Events.ControlPress
				.Subscribe(OnDropdownClickBlockerPressed)
				.AddTo(this);

			// Hook up all state toggle
			_view.AllStatesToggle.ValueChangeStream
				.Subscribe(OnAllStatesToggleValueChanged)
				.AddTo(this);

			// Hook up comment editor control event handlers
			_view.KeywordInputField.ValueChangeStream
				.Where(_ => _view.KeywordInputField.IsModified)
				.Subscribe(OnKeywordModified)
				.AddTo(this);

			// Only changes the field reports as modified are written back into _commentData; text
			// assignments that do not set that flag are filtered out.
			_view.DescriptionInputField.ValueChangeStream
				.Where(_ => _view.DescriptionInputField.IsModified)
				.Subscribe(OnDescriptionModified)
				.AddTo(this);

			_view.AllStatesTitlePanel.Events.ControlPress
				.Subscribe(OnAllStatesPanelPressed)
				.AddTo(this);

			_view.EditImageButton.Events.ControlPress
				.Subscribe(OnEditImagePressed)
				.AddTo(this);

			_view.DeleteImageButton.Events.ControlPress
				.Subscribe(OnDeleteImagePressed)
				.AddTo(this);

			_view.ScreenshotImageControl.Events.ControlPress
				.Subscribe(OnImagePressed)
				.AddTo(this);

			_view.SaveButton.Events.ControlPress
				.Subscribe(OnSavePressed)
				.AddTo(this);

			_view.CancelButton.Events.ControlPress
				.Subscribe(OnCancelPressed)
				.AddTo(this);
		}

		/// <summary>
		/// Row models are disposed first so their own subscriptions end; base.Dispose then ends
		/// everything added with AddTo(this).
		/// </summary>
		public override void Dispose()
		{
			foreach (var stateRow in _stateRowModels)
			{
				stateRow.Dispose();
			}
			_stateRowModels.Clear();

			base.Dispose();
		}

		/// <summary>
		/// Each call appends rows to those already present. The row title comes from the state's
		/// Name resolver, and each row's selection events are routed to OnStateRowModelModified.
		/// </summary>
		public void PopulateView(PublishData publishData)
		{
			foreach (var state in publishData.States)
			{
				string title;
				StateData.Resolvers.Name.GetStateValue(state, out title);

				var stateModel = _stateRowModelFactory.Create(state.Id, title);
				_stateRowModels.Add(stateModel);

				stateModel.IsSelectedModified
					.Subscribe(args =>
					{
						OnStateRowModelModified(stateModel, args);
					})
					.AddTo(this);
			}
			_view.StateList.AddRows(_stateRowModels);
			UpdateStatesTitleLabel();
		}

		private void PopulateStateListRow(IMgListRowModel model)
		{
			// The row's main tag is expected to be the StateRowModel passed to AddRows.
			var rowModel = model.Tags.MainTag as StateRowModel;
			rowModel.HookupView(model);
		}

		private void OnStateListViewDetached(IMgListRowModel model)
		{
			var rowModel = model.Tags.MainTag as StateRowModel;
			rowModel.DetatchView();
		}

		/// <summary>
		/// Setting IsSelected through the property does not raise IsSelectedModified, so the row
		/// loop does not write back into the dictionary. The toggle is set from the new data's
		/// count first, e.g. 3 of 3 states gives a toggle that is on and the label "All States
		/// Selected".
		/// </summary>
		public void PopulateCommentEditor(CommentEditorData data)
		{
			_commentData = data;

			_view.KeywordInputField.Text = data.Keyword;
			_view.DescriptionInputField.Text = data.Description;
			_view.ScreenshotImage.OverrideSprite = data.Image != null ? data.Image.CreateSpriteFromTexture() : null;
			var allStatesAreSelected = AreAllStatesSelected();
			_view.AllStatesToggle.IsOn = allStatesAreSelected;

			foreach (var stateRowModel in _stateRowModels)
			{
				stateRowModel.IsSelected = data.StateIdNamePairs.ContainsKey(stateRowModel.StateId);
			}
			RefreshUi();
		}

		public void ClearCommentEditor()
		{
			// Clears the current object in place, so an instance handed in earlier through
			// PopulateCommentEditor is emptied too.
			_commentData.Clear();

			_view.KeywordInputField.Text = null;
			_view.DescriptionInputField.Text = null;
			_view.ScreenshotImage.OverrideSprite = null;

			foreach (var stateRowModel in _stateRowModels)
			{
				stateRowModel.IsSelected = false;
			}
			// With zero rows, 0 selected equals 0 rows, so the toggle is turned on.
			_view.AllStatesToggle.IsOn = AreAllStatesSelected();
			RefreshUi();
		}

		public void SetImage(Texture2D texture)
		{
			_commentData.Image = texture;
			// RefreshUi then shows the edit and delete buttons and refits the image rect to the
			// new texture's aspect.
			_view.ScreenshotImage.OverrideSprite = texture.CreateSpriteFromTexture();
			RefreshUi();
		}

		public void Show()
		{
			_view.Root.gameObject.SetActive(true);
			RefreshUi();
		}

		public void Hide()
		{
			_view.Root.gameObject.SetActive(false);
		}

		public void SetClickBlockerEnabled(bool isEnabled)
		{
			_view.ClickBlocker.gameObject.SetActive(isEnabled);
		}

		/// <summary>
		/// Shows the edit and delete buttons only when an image is present, and makes the image
		/// clear when there is none.
		/// </summary>
		private void RefreshUi()
		{
			var hasImage = _commentData.Image != null;
			_view.EditImageButton.gameObject.SetActive(hasImage);
			_view.DeleteImageButton.gameObject.SetActive(hasImage);
			_view.ScreenshotImage.Color = hasImage ? Color.white : Color.clear;

			if (hasImage)
			{
				// Fits the image rect to the texture's aspect within the original rect, e.g. a
				// 1920x1080 texture in a 400x400 rect gives about 400x225, centred.
				if (!_screenshotAreaSize.HasValue)
				{
					_screenshotAreaSize = _view.ScreenshotImage.RectTransform.rect.size;
				}
				var envelopeSize = new Vector2(_commentData.Image.width, _commentData.Image.height);
				var imageSize = _screenshotAreaSize.Value.GetBestFitEnvelopeSize(envelopeSize);
				// Centres the rect on both axes with offset 0, setting its width here and its
				// height below to the fitted size.
				_view.ScreenshotImage.RectTransform.SetRect(
					HorzAnchor.Center, HorzEdge.Center, 0f, imageSize.x);
				_view.ScreenshotImage.RectTransform.SetRect(
					VertAnchor.Middle, VertEdge.Middle, 0f, imageSize.y);
			}
			UpdateStatesTitleLabel();
		}

		private void OnStateListDropdownPressed(IMgControlPressArgs args)
		{
			// The blocker is shown with the content, so a press outside the dropdown lands on it
			// and closes both.
			_view.DropdownClickBlocker.gameObject.SetActive(true);
			_view.StateListDropdownContent.gameObject.SetActive(true);
		}

		private void OnDropdownClickBlockerPressed(IMgControlPressArgs args)
		{
			_view.DropdownClickBlocker.gameObject.SetActive(false);
			_view.StateListDropdownContent.gameObject.SetActive(false);
		}

		// Empty space area of the title bar of the state list row
		// Since the pressing the row toggles the state, use the toggle to determine if "all states" should be toggled
		private void OnAllStatesPanelPressed(IMgControlPressArgs args)
		{
			// The flag is raised only around the assignment, so this depends on the toggle's
			// change reaching the handler before the next line clears it.
			_isAllStatesPressed = true;
			_view.AllStatesToggle.IsOn = !_view.AllStatesToggle.IsOn;
			_isAllStatesPressed = false;
		}

		private void OnAllStatesToggleValueChanged(ToggleValueChange args)
		{
			// Programmatic sets, such as those in PopulateCommentEditor and
			// OnStateRowModelModified, are ignored here. Turning the toggle off because one row
			// was deselected therefore does not deselect the other rows.
			if (args.UserModified || _isAllStatesPressed)
			{
				var isSelected = args.IsOn;
				// After this the dictionary is either full or empty. Row flags are set through the
				// property, which raises no row event, so no id is added twice.
				_commentData.StateIdNamePairs.Clear();

				foreach (var stateRowModel in _stateRowModels)
				{
					stateRowModel.IsSelected = isSelected;
					if (isSelected)
					{
						_commentData.StateIdNamePairs.Add(stateRowModel.StateId, stateRowModel.StateName);
					}
				}
				UpdateStatesTitleLabel();
			}
		}

		/// <summary>
		/// The row has already updated its own flag before emitting, so row.IsSelected and
		/// isSelected agree. Dictionary.Add requires that the id is not already a key.
		/// </summary>
		private void OnStateRowModelModified(StateRowModel row, bool isSelected)
		{
			if (row.IsSelected)
			{
				_commentData.StateIdNamePairs.Add(row.StateId, row.StateName);
			}
			else
			{
				_commentData.StateIdNamePairs.Remove(row.StateId);
			}

			// When all states are selected, unselecting any one state will cause the
			// all state toggle to be unselected
			if (!isSelected && _view.AllStatesToggle.IsOn)
			{
				// This is a programmatic set, so OnAllStatesToggleValueChanged ignores it and the
				// other rows keep their selection.
				_view.AllStatesToggle.IsOn = false;
			}
			// If when the state row model is selected and all states get toggled by the user, the
			// all state toggle will also get toggled
			else if (isSelected && AreAllStatesSelected())
			{
				_view.AllStatesToggle.IsOn = true;
			}
			UpdateStatesTitleLabel();
		}

		/// <summary>
		/// With 5 rows: 5 selected gives "All States Selected", 2 gives "2 States Selected", 1
		/// gives that state's name, and 0 gives "No States Selected". With zero rows the all-states
		/// text wins.
		/// </summary>
		private void UpdateStatesTitleLabel()
		{
			// Set a title based on the selected states
			if (AreAllStatesSelected())
			{
				_view.StateDropdownText.Text = "All States Selected";
			}
			else
			{
				var count = _commentData.StateIdNamePairs.Count;
				if (count > 1)
				{
					_view.StateDropdownText.Text = $"{count} States Selected";
				}
				else if (count == 1)
				{
					var title = _commentData.StateIdNamePairs.Single().Value;
					_view.StateDropdownText.Text = title;
				}
				else
				{
					_view.StateDropdownText.Text = "No States Selected";
				}
			}
		}

		// This helper consolidates logic to determine of all states are currently selected
		private bool AreAllStatesSelected()
		{
			// Compares counts only, relying on the dictionary holding just ids of rows in this
			// list.
			return _commentData.StateIdNamePairs.Count == _stateRowModels.Count;
		}

		private void OnKeywordModified(string keyword)
		{
			_commentData.Keyword = keyword;
		}

		private void OnDescriptionModified(string description)
		{
			_commentData.Description = description;
		}

		private void OnEditImagePressed(IMgControlPressArgs args)
		{
			// The edit button is only visible while an image exists, so this normally emits a
			// non-null texture.
			_editScreenshotPressed.OnNext(_commentData.Image);
		}

		private void OnDeleteImagePressed(IMgControlPressArgs args)
		{
			_commentData.Image = null;
			_view.ScreenshotImage.OverrideSprite = null;
			// Local state is cleared before listeners are told, so a listener that reads this
			// screen's data sees no image.
			_deleteScreenshotPressed.OnNext();
			RefreshUi();
		}

		private void OnImagePressed(IMgControlPressArgs args)
		{
			// Pressing the image area asks for a screenshot only while none is attached.
			if (_commentData.Image != null)
			{
				return;
			}
			_addScreenshotPressed.OnNext();
		}

		private void OnSavePressed(IMgControlPressArgs args)
		{
			// Emits the live object, not a copy, so later edits on this screen also change what a
			// listener kept.
			_savePressed.OnNext(_commentData);
		}

		private void OnCancelPressed(IMgControlPressArgs args)
		{
			_cancelPressed.OnNext();
		}

		/// <summary>
		/// Keeps the selection flag independently of any view, because the list attaches and
		/// detaches row views as it needs them.
		/// </summary>
		public class StateRowModel : DisposableCollectorBase
		{
			private readonly Subject<bool> _isSelectedModified = new Subject<bool>();

			private readonly string _stateName;
			private readonly Guid _stateId;

			private View _view;
			private bool _isSelected;

			public Guid StateId
			{
				get { return _stateId; }
			}

			public string StateName
			{
				get { return _stateName; }
			}

			public bool IsSelected
			{
				get { return _isSelected; }
				// Updates the attached toggle without raising IsSelectedModified; only user
				// actions on the row emit.
				set
				{
					_isSelected = value;
					if (_view != null)
					{
						_view.Toggle.IsOn = _isSelected;
					}
				}
			}

			public IObservableRx<bool> IsSelectedModified
			{
				get { return _isSelectedModified; }
			}

			public StateRowModel(string stateName, Guid stateId)
			{
				_stateName = stateName;
				_stateId = stateId;
			}

			/// <summary>
			/// Subscriptions go to the row's ViewDisposables, so they end with this view rather
			/// than with the model. The UserModified filter keeps the IsOn assignments here and in
			/// the setter from echoing back.
			/// </summary>
			public void HookupView(IMgListRowModel rowModel)
			{
				_view = rowModel.View.Registry.CreateView<View>();
				_view.TextLabel.Text = _stateName;

				_view.Toggle.IsOn = _isSelected;
				_view.Toggle.ValueChangeStream
					.Where(args => args.UserModified)
					.Subscribe(OnToggleModified)
					.AddTo(rowModel.ViewDisposables);

				_view.RootPanel.Events.ControlPress
					.Subscribe(OnRowPressed)
					.AddTo(rowModel.ViewDisposables);
			}

			public void DetatchView()
			{
				// While detached, IsSelected only stores the flag, and the next HookupView copies
				// it onto the new toggle.
				_view = null;
			}

			private void OnToggleModified(ToggleValueChange args)
			{
				_isSelected = args.IsOn;
				_isSelectedModified.OnNext(_isSelected);
			}

			private void OnRowPressed(IMgControlPressArgs args)
			{
				// The toggle is set programmatically, so the UserModified filter keeps
				// OnToggleModified from firing as well; a row press emits exactly one event.
				_isSelected = !_isSelected;
				_view.Toggle.IsOn = _isSelected;
				_isSelectedModified.OnNext(_isSelected);
			}

			public class View
			{
				[UiTagRegistry]
				public IUiRegistry Registry { get; private set; }

				[UiTagRoot]
				public IMgControl RootPanel { get; set; }

				[UiTag("TextLabel")]
				public IMgText TextLabel;

				[UiTag("Toggle")]
				public IMgToggle Toggle;

				[UiTag("DefaultColors")]
				public UnityEngine.UI.ColorBlock DefaultColorBlock { get; set; }
			}

			/// <summary>
			/// Zenject matches placeholder arguments by type, so the Guid and string reach the
			/// constructor's stateId and stateName.
			/// </summary>
			public class Factory : PlaceholderFactory<Guid, string, StateRowModel>
			{
			}
		}

		public class View
		{
			[UiTagRegistry]
			public IUiRegistry Registry { get; private set; }

			[UiTagRoot]
			public IMgControl Root { get; private set; }

			[UiTag("ClickBlocker")]
			public IMgControl ClickBlocker { get; private set; }

			[UiTag("DropdownClickBlocker")]
			public IMgControl DropdownClickBlocker { get; private set; }

			[UiTag("StateListDropdown")]
			public IMgControl StateListDropdown { get; private set; }

			[UiTag("StateDropdownText")]
			public IMgText StateDropdownText { get; private set; }

			[UiTag("KeywordInputField_Input")]
			public IMgInputField KeywordInputField { get; private set; }

			[UiTag("DescriptionInputField_Input")]
			public IMgInputField DescriptionInputField { get; private set; }

			[UiTag("StateListDropdownContent")]
			public IMgControl StateListDropdownContent { get; private set; }

			[UiTag("AllStatesTitlePanel")]
			public IMgControl AllStatesTitlePanel { get; private set; }

			[UiTag("AllStatesToggle")]
			public IMgToggle AllStatesToggle { get; private set; }

			[UiTag("StateList")]
			public IMgList StateList { get; private set; }

			[UiTag("EditScreenshotButton")]
			public IMgButton EditImageButton { get; private set; }

			[UiTag("ClearScreenshotButton")]
			public IMgButton DeleteImageButton { get; private set; }

			/// <summary>
			/// ScreenshotImage is bound twice, once as a control for press events and once as an
			/// image for sprite, colour and rect.
			/// </summary>
			[UiTag("ScreenshotImage")]
			public IMgControl ScreenshotImageControl { get; private set; }

			[UiTag("ScreenshotImage")]
			public IMgImage ScreenshotImage { get; private set; }

			[UiTag("SaveButton")]
			public IMgButton SaveButton { get; private set; }

			[UiTag("CancelButton")]
			public IMgButton CancelButton { get; private set; }
		}

		/// <summary>
		/// The data that SavePressed emits: the selected states keyed by id, the keyword, the
		/// description and an optional screenshot texture.
		/// </summary>
		public class CommentEditorData
		{
			// Key: State Id
			// Value: State Name
			public Dictionary<Guid, string> StateIdNamePairs = new Dictionary<Guid, string>();
			public string Keyword;
			public string Description;
			public Texture2D Image;

			public void Clear()
			{
				StateIdNamePairs.Clear();
				Keyword = null;
				Description = null;
				Image = null;
			}
		}

		public class Factory : PlaceholderFactory<Transform, PlayerUiCommentEditorScreen>
		{
		}
	}
}
