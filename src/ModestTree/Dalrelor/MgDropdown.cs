/*
 * Runs a dropdown control that keeps a list of options, a selected index and a caption, which is
 * either an input field or a text. The caption shows the selected option, or a default text when
 * nothing is selected. Every option change goes from OptionDataList.OptionsUpdated to
 * OnOptionsUpdated, which rebinds the selection, rebuilds the item rows or marks them dirty, and
 * refreshes the caption. Opening the list moves it onto the root canvas, sizes it to its visible
 * rows (capped at its first-shown height) and places a transparent full-canvas blocker behind it.
 * Closing moves it back, clears its rows and removes the blocker. Selection changes go through
 * SetValueInternal, which checks the index and reports real changes on SelectedItemChangeStream.
 * The injected Initialize sets up all input and option subscriptions.
 */
using ModestTree.Dalrelor.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Unity;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace ModestTree.Dalrelor
{
    [AddComponentMenu("MGUI/Mg Dropdown",35)]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(MgUnityInputDispatcher))]
    public class MgDropdown : MgSelectable, IMgDropdown
    {
        [SerializeField]
        private MgInputField _captionInputField = null;
        [SerializeField]
        private MgList _dropdownItemsList = null;
        [SerializeField]
        private MgText _captionText = null;
        [SerializeField]
        private MgButton _listOpenCloseButton = null;
        /// <summary>
        /// Index into _options, with -1 meaning no selection; SetValueInternal keeps it within
        /// -1..Count-1, while a serialized index stays unbound until OnOptionsUpdated pairs it with
        /// its option.
        /// </summary>
        [SerializeField]
        private int _value = -1;
        /// <summary>
        /// Shown when nothing is selected or the selected option's Text is null; with an input
        /// field caption it goes into the placeholder instead.
        /// </summary>
        [SerializeField]
        private string _defaultCaptionText = " - ";
        [SerializeField]
        private OptionDataList _options = new OptionDataList();

        /// <summary>
        /// The option at _value, or null; OnOptionsUpdated uses it to follow the selection when
        /// options are inserted or removed.
        /// </summary>
        private MgOptionData _selectedOption;
        private readonly Subject<DropdownSelectionChange> _selectedItemChangeStream = new Subject<DropdownSelectionChange>();
        private readonly Subject<bool> _visibleStream = new Subject<bool>();
        private bool _dropdownItemsListVisible;
        /// <summary>
        /// Set when options change while the list is hidden and after every hide; ShowDropdownList
        /// rebuilds the rows only while it is set.
        /// </summary>
        private bool _dropdownListDirty;
        private readonly Subject _rectTransformDimensionsChanged = new Subject();
        /// <summary>
        /// Text typed into the caption input field, used by ApplyFilter; ShowDropdownList resets
        /// the field so each opening starts from an empty filter.
        /// </summary>
        private string _filter = _defaultFilter;
        /// <summary>
        /// Null means ApplyFilter falls back to DefaultStringFilter.
        /// </summary>
        private Func<string, MgOptionData, bool> _filterFunction;

        public MgDropdown()
        {
            HoverCursor = CursorManager.CursorTypes.Hand;
        }

        public IObservableRx<DropdownSelectionChange> SelectedItemChangeStream => _selectedItemChangeStream;
        public IObservableRx<bool> VisibleStream => _visibleStream;
        public IObservableRx<Unit> RectTransformDimensionsChanged => _rectTransformDimensionsChanged;
        public IReadOnlyList<MgOptionData> Options => _options.Options;

        public IMgInputField CaptionInputField
        {
            get => _captionInputField;
            set
            {
                // A dropdown takes either an input field caption or a text caption, and takes it
                // once; it must be set before Initialize, since only then are its streams
                // subscribed.
                Assert.IsNull(_captionInputField);
                Assert.IsNull(_captionText);
                _captionInputField = (MgInputField)value;
            }
        }

        public IMgText CaptionText
        {
            get => _captionText;
            set
            {
                Assert.IsNull(_captionText);
                Assert.IsNull(_captionInputField);
                _captionText = (MgText)value;
            }
        }

        public IMgList ListControl
        {
            get => _dropdownItemsList;
            set
            {
                // Set once; SetParentKeepPosition sizes the list from its bottom edge and a row
                // count, which holds only for the top-aligned vertical layout.
                Assert.IsNull(_dropdownItemsList);
                Assert.That(value.ListLayout == MgListLayout.TopAlignedVertical,
                    "Dropdowns do not support list layout other than top aligned vertical.");
                _dropdownItemsList = (MgList)value;
            }
        }

        public IMgButton ListOpenCloseButton
        {
            get => _listOpenCloseButton;
            // No check here, but the click subscription is made in SetupSubscriptions for
            // whichever button is present at that time.
            set => _listOpenCloseButton = (MgButton)value;
        }

        public Func<string, MgOptionData, bool> FilterFunction
        {
            get => _filterFunction;
            set
            {
                // Re-running the filter at once makes the new function apply to rows already
                // built; ApplyFilter needs the list control to be set.
                _filterFunction = value;
                ApplyFilter();
            }
        }

        public int Value
        {
            get => _value;
            // Code assignments are reported with UserModified false.
            set => SetValueInternal(value, false);
        }

        public MgOptionData SelectedOption
        {
            get => _selectedOption;
            set
            {
                if (value == null)
                {
                    Value = -1;
                    return;
                }

                // Matching is by reference, so an equal but distinct option object is not found
                // and throws below.
                for (int i = 0; i < _options.Count; i++)
                {
                    if (ReferenceEquals(_options[i], value))
                    {
                        Value = i;
                        return;
                    }
                }

                throw new ArgumentException($"Option '{value}' not found!");
            }
        }

        [Inject]
        public void Initialize()
        {
            // Subscriptions come first, so the caption refresh sees any selection bound by the
            // initial OnOptionsUpdated call.
            SetupSubscriptions();
            RefreshCaptions();
        }

        private void SetupSubscriptions()
        {
            // Subscribing to OptionsUpdated does not replay options that were already serialized,
            // so the call below processes them once by hand.
            _options.OptionsUpdated.Subscribe(OnOptionsUpdated).AddTo(this);
            if (_options.Count > 0)
            {
                OnOptionsUpdated();
            }

            if (_listOpenCloseButton != null)
            {
                _listOpenCloseButton.Events.PointerClick.Subscribe(ToggleDropdownListVisible).AddTo(this);
            }

            // A click on the dropdown body toggles the list as well as a click on the open/close
            // button.
            Events.PointerClick.Subscribe(ToggleDropdownListVisible).AddTo(this);
            // Losing focus closes the list unless focus has moved into the list itself (see
            // OnDropdownFocusLost).
            Events.FocusLost.Subscribe(OnDropdownFocusLost).AddTo(this);
            Events.ScrollEvent.Subscribe(OnDropdownScroll).AddTo(this);
            if (_captionInputField != null)
            {
                _captionInputField.ValueChangeStream.Subscribe(OnCaptionInputFieldValueChanged).AddTo(this);
                _captionInputField.Events.PointerClick.Subscribe(OnInputFieldPressed).AddTo(this);
            }
        }

        public void SetOptions(IEnumerable<MgOptionData> options)
        {
            // Replaces every option and raises a single OptionsUpdated, so the selection is
            // rebound once.
            _options.SetRange(options);
        }

        public void SetOptions(IEnumerable<string> options)
        {
            // Each string becomes an option with text only.
            SetOptions(options.Select(x => new MgOptionData(x)));
        }

        public void AddOption(string text, Sprite image, object tag)
        {
            _options.Add(new MgOptionData(text, image, tag));
        }

        public void AddOption(string text, string captionText, Sprite image, object tag)
        {
            _options.Add(new MgOptionData(text, image, tag) { CaptionText = captionText });
        }

        public void AddOptions(IEnumerable<MgOptionData> options)
        {
            _options.AddRange(options);
        }

        public void AddOptions(IEnumerable<string> options)
        {
            AddOptions(options.Select(x => new MgOptionData(x)));
        }

        public void ClearOptions()
        {
            // The resulting update sets Value to -1 when an option was selected, since no options
            // remain.
            _options.Clear();
        }


        public void ShowDropdownList()
        {
            // Opening is ignored while the control is inactive or not interactable.
            if (!IsActive() || !IsInteractable())
            {
                return;
            }

            if (_captionInputField != null)
            {
                // Clearing the field resets the filter so the full option list is offered on each
                // opening.
                _captionInputField.text = _defaultFilter;
            }

            SetDropdownItemsListVisible(true);
            CreateBlocker();
            // The height measured on the first opening caps the list height for every later
            // opening; RefreshContentPosition does nothing until it is set.
            _originalListHeight ??= _dropdownItemsList.RectTransform.rect.height;

            // This positions the list before a dirty rebuild; the rebuild ends in ApplyFilter,
            // which repositions again so the height matches the new rows.
            UpdateListParent();

            if (_dropdownListDirty)
            {
                RefreshDropdownItemsListInternal();
            }

            _dropdownItemsList.SetScroll(1);
            _dropdownItemsList.AutoHideVerticalScrollbar = true;
            _visibleStream.OnNext(true);
        }

        public void HideDropdownList()
        {
            // The flag is cleared before reparenting, so RefreshContentPosition only returns the
            // list to its own parent and does not move it onto the canvas.
            SetDropdownItemsListVisible(false);
            UpdateListParent();
            // Back under the dropdown, the list goes with it when it is destroyed, so its rows
            // are given back now and rebuilt on the next open.
            _dropdownItemsList.ClearRows();
            _dropdownListDirty = true;
            DestroyBlocker();
            RefreshCaptions();
            _visibleStream.OnNext(false);
        }

        /// <summary>
        /// Called with the row's text, image and selected flag each time a row view attaches.
        /// </summary>
        private Action<IMgText, IMgImage, bool> _postViewAttachedAction;

        public void SetRowPostUpdateAction(Action<IMgText, IMgImage, bool> action)
        {
            _postViewAttachedAction = action;
        }

        private Action<MgListRowView, bool> _rowViewPostUpdateAction;
        private Action<MgDropdownCaptionView> _captionPostUpdateAction;

        public void SetRowPostUpdateAction(Action<MgListRowView, bool> action)
        {
            _rowViewPostUpdateAction = action;
        }

        public void SetCaptionPostUpdateAction(Action<MgDropdownCaptionView> action)
        {
            _captionPostUpdateAction = action;
        }

        public MgOptionData CreateOptionData(string text, Sprite sprite, object tag)
        {
            return new MgOptionData(text, sprite, tag);
        }

        protected override void OnEnable()
        {
            // Brings the caption and the selected-row marks up to date with any value set while
            // the control was disabled.
            RefreshUi();
            base.OnEnable();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            DestroyBlocker();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Closing on disable keeps the list from being left on the canvas with its blocker
            // still catching clicks.
            if (_dropdownItemsListVisible)
            {
                HideDropdownList();
            }
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            _rectTransformDimensionsChanged.OnNext();
            // An open list is repositioned so it follows the dropdown when it moves or resizes.
            if (_dropdownItemsListVisible)
            {
                UpdateListParent();
            }
        }

        private void SetValueInternal(int value, bool userModified)
        {
            // For 3 options the accepted range is -1..2; 3 or -2 throws.
            if (value < -1 || value > _options.Count - 1)
            {
                throw new ArgumentOutOfRangeException(
                    $"Dropdown has '{_options.Count}' values and value '{value}' requested");
            }

            var previousValue = _value;
            _value = value;
            _selectedOption = _value == -1 ? null : _options[_value];
            // Rebinds text updates even when the index is unchanged, since the option at that
            // index may be a different object after an options update.
            SubscribeToSelectedOptionText();
            // Only a real index change is reported; setting the current index again just refreshes
            // the UI.
            if (previousValue != value)
            {
                SendSelectedItemChanged(_value, userModified);
            }

            RefreshUi();
        }
        
        private void SubscribeToSelectedOptionText()
        {
            // Only the selected option's text changes refresh the caption; the previous
            // subscription is dropped first.
            _optionsTextUpdatedStream?.Dispose();
            _optionsTextUpdatedStream = _selectedOption?.TextUpdatedStream.Subscribe(RefreshCaptions);
        }

        private void RefreshUi()
        {
            RefreshCaptions();
            RefreshSelectedOption();
        }
        
        private void RefreshCaptions()
        {
            string displayValue = _defaultCaptionText;
            bool useDefaultText = true;
            
            // Falls back to the default text when the index is -1, is out of range (possible for a
            // serialized value), or points at an option with null Text.
            if (_value > -1 &&
                _options.Count > 0 &&
                _value < _options.Count &&
                _options[_value].Text != null)
            {
                useDefaultText = false;
                // An option's CaptionText, when set, is shown in the caption instead of its list
                // text; with Text "United Kingdom" and CaptionText "UK", the caption reads "UK".
                displayValue = _options[_value].CaptionText ?? _options[_value].Text;
            }
            
            if (_captionInputField != null)
            {
                // Without an IMgText placeholder the default text is written into the field
                // itself.
                if (useDefaultText && _captionInputField.placeholder is IMgText placeholderText)
                {
                    placeholderText.Text = displayValue;
                    _captionInputField.Text = string.Empty;
                }
                else
                {
                    _captionInputField.Text = displayValue;
                }
            }
            
            if (_captionText != null)
            {
                _captionText.SetTextWithEllipsis(displayValue);
            }

            // The caption view is looked up among the children on every refresh; the post-update
            // action runs only when both the view and the action exist.
            var captionView = GetComponentInChildren<MgDropdownCaptionView>();
            if (_captionPostUpdateAction != null && captionView != null)
            {
                _captionPostUpdateAction(captionView);
            }
        }
        
        private void RefreshSelectedOption()
        {
            if (_dropdownItemsList != null)
            {
                foreach (var rowModel in _dropdownItemsList.Rows)
                {
                    // Every row is expected to carry a DropdownItem as its main tag, as
                    // RefreshDropdownItemsListInternal builds them.
                    var item = rowModel.Tags.MainTag as DropdownItem;
                    var isSelected = item!.OptionData == _selectedOption;
                    if (item.SelectedImage != null)
                    {
                        item.SelectedImage.enabled = isSelected;
                    }
                }
            }
        }
        
        private void OnInputFieldPressed()
        {
            if (!_dropdownItemsListVisible)
            {
                ShowDropdownList();
            }
        }

        private void OnDropdownScroll(IMgScrollArgs args)
        {
            if (_dropdownItemsListVisible)
            {
                // While the list is open, scrolling over the dropdown is marked as used.
                args.Use();
            }
        }
        
        private void OnDropdownFocusLost()
        {
            // Clicking into the list moves focus there; without this check, choosing a row would
            // close the list before the click reached the row.
            if (_dropdownItemsList.HasFocus() || _dropdownItemsList.ContentPanel.HasFocus())
            {
                return;
            }

            HideDropdownList();
        }

        private Transform _listParent;
        private RectLocals _listRectLocals;
        private float? _originalListHeight;
        private IDisposable _optionsTextUpdatedStream;

        private void UpdateListParent()
        {
            // The first call records the list's own parent and local rect, which every later move
            // restores before measuring.
            if (_listParent == null)
            {
                _listParent = _dropdownItemsList.transform.parent;
                _listRectLocals = _dropdownItemsList.RectTransform.GetLocals();
            }

            RefreshContentPosition();
        }

        private void RefreshContentPosition()
        {
            // The list is only moved once it has been shown.
            if (_originalListHeight == null)
            {
                return;
            }

            var canvas = GetRootCanvas();
            if (canvas == null)
            {
                Log.Error("MgDropdown cannot find required parent of type Canvas");
                return;
            }

            // The list is always returned to its own parent and layout first, so each measurement
            // starts from the same layout; only an open list then moves onto the canvas.
            SetParentKeepPosition(_dropdownItemsList, _listParent, false);
            if (_dropdownItemsListVisible)
            {
                SetParentKeepPosition(_dropdownItemsList, canvas.RectTransform, true);
            }
        }

        /// <summary>
        /// Keeps the list on screen at the same place while changing its parent, then resizes it to
        /// its rows.
        /// </summary>
        private void SetParentKeepPosition(IMgList list, Transform parent, bool edgeCheck)
        {
            list.RectTransform.SetLocals(_listRectLocals);
            var listFlatTransform = list.CalculateFlatRectTransform();
            var contentFlatTransform = list.ContentPanel.CalculateFlatRectTransform();
            // The part of the list height that is not content (borders, padding), added back after
            // sizing to rows.
            float listAdjustHeight = listFlatTransform.Height - contentFlatTransform.Height;
            // The scale is saved and restored because reparenting with world position kept can
            // change the local scale.
            var scale = list.transform.localScale;
            list.transform.SetParent(parent, true);
            list.transform.localScale = scale;
            var left = listFlatTransform.Left;
            var bottom = listFlatTransform.Bottom;
            var height = listFlatTransform.Height;
            var width = listFlatTransform.Width;
            bool atCaptionPosition = false;
            // Resize the list based on content rows and the original list height
            float listHeightOverride = GetListHeightOverride();
            // With 3 visible rows of 30 the override is 90; with an original height of 200 and
            // list/content heights of 210/200 the result is 90 + 10 = 100.
            float adjustedHeight = Mathf.Min(listHeightOverride, _originalListHeight.Value) + listAdjustHeight;
            if (edgeCheck)
            {
                if (parent is RectTransform parentRectTransform)
                {
                    // When the canvas is taller than the list and the list's bottom lies below
                    // zero, the list is set 2 units above the caption's top-left corner so it
                    // opens upward.
                    if (parentRectTransform.rect.size.y > height && bottom < 0)
                    {
                        atCaptionPosition = true;
                        bottom = GetCaptionPositionTopLeft().y + 2;
                    }
                }
            }

            if (!atCaptionPosition)
            {
                // Raising the bottom by the height removed keeps the top edge fixed: with the
                // numbers above, bottom rises by 210 - 100 = 110 and the top stays where it was.
                var parentHeightDelta = listFlatTransform.Height - adjustedHeight;
                bottom = bottom + parentHeightDelta;
            }

            height = adjustedHeight;
            // set scroll limit
            _dropdownItemsList.Scrollable = listHeightOverride > _originalListHeight;
            list.RectTransform.SetRect(HorzAnchor.Stretch, HorzEdge.Left, left, width);
            list.RectTransform.SetRect(VertAnchor.Stretch, VertEdge.Bottom, bottom, height);
        }

        private MgCanvas GetRootCanvas()
        {
            return gameObject.GetComponentInParent<MgCanvas>();
        }

        private void SetDropdownItemsListVisible(bool visible)
        {
            _dropdownItemsListVisible = visible;
            // The flag and the list's active state are always set together so they stay in step.
            _dropdownItemsList.gameObject.SetActive(visible);
        }

        private void SendSelectedItemChanged(int index, bool userModified)
        {
            // With no selection, Index and OptionData keep their defaults and only HasSelection is
            // false.
            DropdownSelectionChange changeArgs = new DropdownSelectionChange { UserModified = userModified };
            if (_selectedOption == null)
            {
                changeArgs.HasSelection = false;
            }
            else
            {
                changeArgs.HasSelection = true;
                changeArgs.Index = index;
                changeArgs.OptionData = _selectedOption;
            }
            // ModifiedStream is true only while subscribers handle a user-made change, and is
            // reset to false right after.
            _modifiedStream.Value = userModified;
            _selectedItemChangeStream.OnNext(changeArgs);
            _modifiedStream.Value = false;
        }

        private void ToggleDropdownListVisible()
        {
            if (_dropdownItemsListVisible)
            {
                HideDropdownList();
            }
            else
            {
                ShowDropdownList();
            }
        }

        private bool DefaultStringFilter(string filter, MgOptionData data)
        {
            // An empty filter shows every option; otherwise a case-insensitive substring test on
            // Text applies, so "ap" matches "Apple" and "grape".
            if (string.IsNullOrEmpty(filter))
            {
                return true;
            }

            return data.Text.CaseInsensitiveContains(filter);
        }

        private void OnCaptionInputFieldValueChanged(string text)
        {
            // A null text is treated as an empty filter.
            _filter = text ?? _defaultFilter;
            ApplyFilter();
        }

        private void OnOptionsUpdated()
        {
            // The selection follows its option object: for [A, B, C] with B at 1, inserting X at
            // the front moves Value to 2; removing B selects index 0, or -1 when no options
            // remain.
            if (_selectedOption != null && _options.Options.IndexOf(_selectedOption) != _value)
            {
                var selectedIndex = _options.Options.IndexOf(_selectedOption);
                Value = selectedIndex >= 0 ? selectedIndex : (_options.Options.Count == 0 ? -1 : 0);
            }

            // A set index with no selected option means the index was set before the options
            // existed; bind it now and report it as a non-user change.
            if (Value >= 0 && _selectedOption == null && Value < _options.Count)
            {
                // No change event was sent when this index was set, because no option existed
                // then, so it is sent here.
                int index = Value;
                _selectedOption = _options[index];
                SubscribeToSelectedOptionText();
                SendSelectedItemChanged(index, false);
            }
            
            if (_dropdownItemsListVisible)
            {
                // An open list is rebuilt at once; a hidden one is only marked dirty and rebuilt
                // on the next ShowDropdownList.
                RefreshDropdownItemsListInternal();
            }
            else
            {
                _dropdownListDirty = true;
            }

            RefreshCaptions();
        }

        private void RefreshDropdownItemsListInternal()
        {
            _dropdownListDirty = false;
            // Rows are rebuilt from scratch, one per option in order, each tagged with a
            // DropdownItem.
            _dropdownItemsList.ClearRows();

            foreach (var data in _options.Options)
            {
                var optionRow = new DropdownItem(data);
                var row = _dropdownItemsList.AddRow(optionRow);
                // The item binds to its view only between attach and detach; all three
                // subscriptions end with the row.
                row.ViewAttachedStream.Subscribe(() =>
                {
                    optionRow.HookupView(row);
                    var isSelected = optionRow.OptionData == _selectedOption;
                    if (optionRow.SelectedImage != null)
                    {
                        optionRow.SelectedImage.enabled = isSelected;
                    }

                    _postViewAttachedAction?.Invoke(optionRow.Text, optionRow.Image, isSelected);
                    // A row built from its layout has no prefab view: the row's view is its root's.
                    _rowViewPostUpdateAction?.Invoke(row.View.Root.GetComponent<MgListRowView>(), isSelected);
                }).AddTo(row);
                row.ViewDetachedStream.Subscribe(optionRow.CleanupView).AddTo(row);
                // Clicking a row goes to OnSelectItem, which selects it as a user change and
                // closes the list.
                optionRow.SelectedStream.Subscribe(OnSelectItem).AddTo(row);
            }
            
            // Applying the filter also resizes the list to the rows that remain visible.
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            var filter = _filter ?? _defaultFilter;
            var filterFunction = _filterFunction ?? new Func<string, MgOptionData, bool>(DefaultStringFilter);
            // Only the visibility of existing rows changes; rows are not rebuilt.
            foreach (var rowModel in _dropdownItemsList.Rows)
            {
                var item = rowModel.Tags.MainTag as DropdownItem;
                rowModel.IsVisible = filterFunction(filter, item!.OptionData);
            }

            // The list height depends on the visible row count (GetListHeightOverride), so it is
            // repositioned after each filter change.
            RefreshContentPosition();
        }

        /// <summary>
        /// Per-row model that binds an option to whatever view is attached, sets its text and
        /// sprite, and turns clicks on the row into SelectedStream events.
        /// </summary>
        private class DropdownItem
        {
            private readonly MgOptionData _optionData;
            private readonly Subject<MgOptionData> _selectedStream = new Subject<MgOptionData>();
            private readonly CompositeDisposable _disposables = new CompositeDisposable();

            private IMgText _text;
            private IMgImage _image;
            private IMgImage _selectedImage;
            private IMgButton _rootButton;
            private Sprite _originalImageSprite;

            public IMgText Text => _text;
            public IMgImage Image => _image;
            public IMgImage SelectedImage => _selectedImage;
            public MgOptionData OptionData => _optionData;
            public IObservableRx<MgOptionData> SelectedStream => _selectedStream;

            public DropdownItem(MgOptionData optionData)
            {
                _optionData = optionData;
            }

            public virtual void HookupView(IMgListRowModel rowModel)
            {
                var registry = rowModel.View.Registry;
                _rootButton = registry.GetRoot<IMgButton>();
                // "text" is required; "image" and "selectedImage" are optional and stay null when
                // absent.
                _text = registry.Get<IMgText>("text");
                registry.TryGet("image", out _image);
                registry.TryGet("selectedImage", out _selectedImage);

                UpdateText();
                if (_image != null)
                {
                    _originalImageSprite = _image.Sprite;
                    // The option's sprite replaces the view's sprite only when it has one; the
                    // view's own sprite is kept for CleanupView.
                    _image.Sprite = _optionData.Sprite ?? _image.Sprite;
                }

                SetupSubscriptions();
            }

            /// <summary>
            /// Leaves the view with empty text and its original sprite, and drops every reference
            /// so the item can bind to another view.
            /// </summary>
            public virtual void CleanupView()
            {
                if (_text != null)
                {
                    _text.Text = string.Empty;
                    _text = null;
                }

                if (_image != null)
                {
                    _image.Sprite = _originalImageSprite;
                    _image = null;
                }

                _selectedImage = null;
                _originalImageSprite = null;
                _rootButton = null;
                // Clear disposes the current subscriptions but keeps the group usable for the next
                // HookupView.
                _disposables.Clear();
            }

            private void SetupSubscriptions()
            {
                _optionData.TextUpdatedStream.Subscribe(UpdateText).AddTo(_disposables);
                _rootButton.Events.PointerClick.Subscribe(OnRootItemClicked).AddTo(_disposables);
            }

            private void UpdateText()
            {
                _text.Text = _optionData.Text;
            }

            private void OnRootItemClicked()
            {
                _selectedStream.OnNext(_optionData);
            }
        }

        /// <summary>
        /// Option storage that raises OptionsUpdated once after every change made through its
        /// methods or the Options setter; changes made directly to the list returned by Options
        /// raise nothing.
        /// </summary>
        [Serializable]
        public class OptionDataList
        {
            [SerializeField]
            private List<MgOptionData> _options;
            private readonly Subject<Unit> _optionsUpdated = new Subject<Unit>();

            public int Count => _options.Count;

            public List<MgOptionData> Options
            {
                get => _options;
                set
                {
                    // Replaces the list object itself rather than copying its items.
                    _options = value;
                    _optionsUpdated.OnNext(Unit.Default);
                }
            }

            public IObservableRx<Unit> OptionsUpdated => _optionsUpdated;

            public OptionDataList()
            {
                _options = new List<MgOptionData>();
            }

            public void SetRange(IEnumerable<MgOptionData> options)
            {
                _options.Clear();
                _options.AddRange(options);
                _optionsUpdated.OnNext(Unit.Default);
            }

            public void AddRange(IEnumerable<MgOptionData> options)
            {
                _options.AddRange(options);
                _optionsUpdated.OnNext(Unit.Default);
            }

            public void Add(MgOptionData option)
            {
                _options.Add(option);
                _optionsUpdated.OnNext(Unit.Default);
            }

            public void Clear()
            {
                _options.Clear();
                _optionsUpdated.OnNext(Unit.Default);
            }

            public MgOptionData this[int index] => _options[index];
        }
        
        /// <summary>
        /// An option made from its text, as the engine-style callers build them.
        /// </summary>
        public class OptionData : MgOptionData
        {
            public OptionData(string text) : base(text)
            {
            }
        }

        /// <summary>
        /// Backs ModifiedStream; SendSelectedItemChanged sets it around each change event.
        /// </summary>
        private readonly ReactiveProperty<bool> _modifiedStream = new ReactiveProperty<bool>(false);

        /// <summary>
        /// Assigning replaces every option, as SetOptions does.
        /// </summary>
        public IReadOnlyList<MgOptionData> options
        {
            get => Options;
            // Routed through SetOptions, so the items are copied into the existing list and one
            // update is raised.
            set => SetOptions(value);
        }

        public int value
        {
            // Same as Value, so code assignments are reported as not user-made.
            get => Value;
            set => Value = value;
        }

        public MgText captionText => _captionText;

        /// <summary>
        /// True while a selection made by the user is reported on SelectedItemChangeStream, so a
        /// subscriber can tell it from a value set in code.
        /// </summary>
        public IReadOnlyReactiveProperty<bool> ModifiedStream => _modifiedStream;

        public void Show()
        {
            ShowDropdownList();
        }

        public void Hide()
        {
            HideDropdownList();
        }

        /// <summary>
        /// Moves the selection one option down, as the down arrow key does; it stays on the last.
        /// </summary>
        public void SelectNext()
        {
            // From no selection (-1) this selects the first option; with no options it does
            // nothing.
            if (_value < _options.Count - 1)
            {
                SetValueInternal(_value + 1, true);
            }
        }

        /// <summary>
        /// Moves the selection one option up, as the up arrow key does; it stays on the first.
        /// </summary>
        public void SelectPrevious()
        {
            // Does nothing at the first option or with no selection.
            if (_value > 0)
            {
                SetValueInternal(_value - 1, true);
            }
        }

        private static readonly string _defaultFilter = string.Empty;
        /// <summary>
        /// Holds the blocker's press subscription; DestroyBlocker flushes it together with the
        /// blocker.
        /// </summary>
        private readonly DisposeGroup _blockerDisposables = new DisposeGroup();
        private GameObject _blocker;
        
        private float GetListHeightOverride()
        {
            // With 4 visible rows of height 25 the result is 100.
            var numVisibleRows = _dropdownItemsList.VisibleRows.Count();
            var rowViewHeight = _dropdownItemsList.RowViewFactory.GetRowViewHeight();
            var listHeight = numVisibleRows * rowViewHeight;
            return listHeight;
        }

        private Vector2 GetCaptionPositionTopLeft()
        {
            // The input field caption is used when present, otherwise the text caption.
            return _captionInputField != null ? 
                _captionInputField.CalculateFlatRectTransform().TopLeft : 
                _captionText.CalculateFlatRectTransform().TopLeft;
        }
        
        private void OnSelectItem(MgOptionData data)
        {
            // The option must still be in the list.
            Assert.That(_options.Options.Contains(data));
            var value = _options.Options.IndexOf(data);
            SetValueInternal(value, true);
            HideDropdownList();
        }
        
        private void CreateBlocker()
        {
            // Only one blocker may exist; HideDropdownList removes it before the next opening.
            Assert.IsNull(_blocker);
            _blocker = new GameObject("Blocker");
            var canvas = GetRootCanvas();
            var blockerLayoutKey = _blocker.AddComponent<RectTransform>();
            // The blocker is created before UpdateListParent moves the list onto the same canvas;
            // since SetParent puts a child last among its siblings, the list is drawn above the
            // blocker.
            blockerLayoutKey.SetParent(canvas.transform, false);
            blockerLayoutKey.anchorMin = Vector3.zero;
            blockerLayoutKey.anchorMax = Vector3.one;
            blockerLayoutKey.sizeDelta = Vector3.zero;
            var blockerImage = _blocker.AddComponent<MgImage>();
            // A clear image gives the full-canvas blocker a surface that receives pointer input
            // without being seen.
            blockerImage.color = Color.clear;
            var blockerButton = _blocker.AddComponent<MgButton>();
            blockerButton.HoverCursor = CursorManager.CursorTypes.Default;
            // Any press outside the list lands on the blocker and closes the list.
            blockerButton.Events.ControlPress.Subscribe(HideDropdownList).AddTo(_blockerDisposables);
            _blocker.AddComponent<MgClickBlockerRaycastFilter>().Initialize(RectTransform);
        }
        
        private void DestroyBlocker()
        {
            // Runs even when no blocker exists, so it can be called from every hide and from
            // OnDestroy.
            _blockerDisposables.Flush();
            if (_blocker != null)
            {
                Destroy(_blocker);
                _blocker = null;
            }
        }
    }
}
