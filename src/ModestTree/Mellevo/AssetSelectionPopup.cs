/*
 * Runs a popup where the user picks one asset, or several when multi-select is on, from either a
 * flat list or a tree. Callers fill the rows through AddAssetToTreeList or AddAssetToList and show
 * one of the two views. Clicks go through SelectAsset, which keeps the shared _selectedAssets list
 * and the row highlights in step. In the tree, the parent-selected and descendant-selected flags
 * are then recomputed for toggles and colours. Select, Cancel and double-click push results to the
 * subscribers of the two result subjects, and the text filter hides rows whose names don't match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo
{
    public class AssetSelectionPopup : PopupBase
    {
        /// <summary>
        /// Groups file types into the kinds of assets the filter header can show; each kind has its
        /// own icon sprite and header text.
        /// </summary>
        public enum TabFilterTypes
        {
            Image,
            Audio,
            Video,
            Model,
            Lesson,
            State,
            SceneObject,
            Other
        };

        /// <summary>
        /// Controls and sprites found in the created UI by their tags; the two-argument tags pick a
        /// child named by the first argument under the control named by the second.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public IMgControl Root { get; private set; }

            [UiTag("inp_Input", "pnl_Filter")]
            public IMgInputField TextFilter { get; private set; }

            [UiTag("ImagesSprite")]
            public Sprite ImagesSprite { get; private set; }
            [UiTag("VideosSprite")]
            public Sprite VideosSprite { get; private set; }
            [UiTag("AudioSprite")]
            public Sprite AudioSprite { get; private set; }
            [UiTag("AssetSprite")]
            public Sprite AssetSprite { get; private set; }
            [UiTag("EmptySprite")]
            public Sprite EmptySprite { get; private set; }
            [UiTag("LessonSprite")]
            public Sprite LessonSprite { get; private set; }
            [UiTag("SceneObjectSprite")]
            public Sprite SceneObjectSprite { get; private set; }
            [UiTag("StateSprite")]
            public Sprite StateSprite { get; private set; }

            // Filter panels
            [UiTag("NoIconsPanel")]
            public IMgControl NoIconsPanel { get; private set; }
            [UiTag("NoIconsTitle")]
            public IMgText NoIconTitle { get; private set; }

            [UiTag("OneIconPanel")]
            public IMgControl OneIconPanel { get; private set; }
            [UiTag("OneIconTitle")]
            public IMgText OneIconTitle { get; private set; }
            [UiTag("OneIconToggle")]
            public IMgToggle OneIconToggle { get; private set; }
            [UiTag("Icon", "OneIconToggle")]
            public IMgImage OneIconToggleIcon { get; private set; }

            [UiTag("TwoIconPanel")]
            public IMgControl TwoIconPanel { get; private set; }
            [UiTag("TwoIconTitle")]
            public IMgText TwoIconTitle { get; private set; }
            [UiTag("TwoIconToggle1")]
            public IMgToggle TwoIconToggle1 { get; private set; }
            [UiTag("Icon", "TwoIconToggle1")]
            public IMgImage TwoIconToggle1Icon { get; private set; }
            [UiTag("TwoIconToggle2")]
            public IMgToggle TwoIconToggle2 { get; private set; }
            [UiTag("Icon", "TwoIconToggle2")]
            public IMgImage TwoIconToggle2Icon { get; private set; }

            [UiTag("CancelButton")]
            public IMgButton CancelButton { get; private set; }
            [UiTag("SelectButton")]
            public IMgButton SelectButton { get; private set; }

            [UiTag("AssetTree")]
            public IMgTreeList AssetTreeList { get; private set; }
            [UiTag("AssetList")]
            public IMgList AssetList { get; private set; }
        }

        /// <summary>
        /// Single-select result channel: it receives the chosen asset, or null on Cancel.
        /// </summary>
        private readonly Subject<object> _resultStream = new Subject<object>();
        /// <summary>
        /// Multi-select result channel: it receives the list of chosen assets, or null on Cancel.
        /// </summary>
        private readonly Subject<IEnumerable<object>> _resultMultiStream = new Subject<IEnumerable<object>>();

        /// <summary>
        /// Rows the user has currently selected, in the order they were picked; Select emits the
        /// first of them on the single-select stream.
        /// </summary>
        private readonly List<AssetRowModel> _selectedAssets = new List<AssetRowModel>();

        /// <summary>
        /// Fixed for the popup's lifetime; it decides which result stream may be read and whether
        /// tree rows show a selection toggle.
        /// </summary>
        private readonly bool _multiSelect;
        private readonly TickableManager _tickableManager;

        private View _view;

        public AssetSelectionPopup(
            bool multiSelect,
            TickableManager tickableManager)
        {
            _multiSelect = multiSelect;
            _tickableManager = tickableManager;
        }

        public IObservableRx<object> ResultStream
        {
            get
            {
                Assert.That(!_multiSelect,
                    "Cannot use ResultStream when multi select is enabled, use ResultMultiStream instead");
                return _resultStream;
            }
        }

        public IObservableRx<IEnumerable<object>> ResultMultiStream
        {
            get
            {
                Assert.That(_multiSelect,
                    "Cannot use ResultMultiStream when multi select is not enabled, use ResultStream instead");
                return _resultMultiStream;
            }
        }

        [Inject]
        public virtual void InitializeAppearance([Inject(Id = "PopupAppearance")] IUiFactory uiFactory)
        {
            // The view has to exist before anything below runs, because every later step reads its
            // controls.
            _view = uiFactory.Create(null).CreateView<View>();

            // The window has to hold both the body and the title bar, so the title background
            // height is added: a 400x300 body with a 40-high title gives a 400x340 window.
            var size = _view.Root.RectTransform.rect.size;
            size.y += GetPopupBaseView().TitleBackground.RectTransform.rect.size.y;
            WindowSize = size;

            _view.SelectButton.Events.ControlPress.Subscribe(_ => SelectButtonPressed()).AddTo(this);
            _view.CancelButton.Events.ControlPress.Subscribe(_ => CloseButtonPressed()).AddTo(this);

            // Tree row views are bound to their models only when they attach, so colours and
            // labels apply to rows as they are recycled.
            _view.AssetTreeList.ViewAttachedStream.Subscribe(OnViewAttached).AddTo(this);

            // Sampling by the tick stream runs the filter at most once per frame, however many
            // keystrokes arrive in it.
            _view.TextFilter.ValueChangeStream
              .Sample(_tickableManager.TickStream)
              .Subscribe(_ => FilterRowsByFilterText())
              .AddTo(this);

            // Adding or removing rows changes parent and descendant relations, so toggle states
            // are rebuilt, again at most once per tick.
            _view.AssetTreeList.RowAddedStream
              .ParameterlessMerge(_view.AssetTreeList.RowRemovedStream)
              .Sample(_tickableManager.TickStream)
              .Subscribe(_ => UpdateSelectChildrenToggleStates())
              .AddTo(this);

            (_view.TextFilter.Placeholder as IMgText).Text = "Search...";
            // Select stays disabled and ignores raycasts until something is selected; SelectAsset
            // keeps this in step afterwards.
            _view.SelectButton.interactable = _selectedAssets.Count > 0;
            _view.SelectButton.SetUseRaycastEvent(_selectedAssets.Count > 0);

            RemoveFilterTabs();

            // The header toggles only show which kinds of asset are listed: they are always on and
            // can't be clicked.
            _view.OneIconToggle.IsOn = true;
            _view.TwoIconToggle1.IsOn = true;
            _view.TwoIconToggle2.IsOn = true;

            _view.OneIconToggle.ToggleOnClick = false;
            _view.TwoIconToggle1.ToggleOnClick = false;
            _view.TwoIconToggle2.ToggleOnClick = false;

            _view.OneIconToggle.interactable = false;
            _view.TwoIconToggle1.interactable = false;
            _view.TwoIconToggle2.interactable = false;

            _view.OneIconToggle.interactable = false;
            _view.TwoIconToggle1.interactable = false;
            _view.TwoIconToggle2.interactable = false;
        }

        /// <summary>
        /// The tree's rows give their views back before base.Dispose destroys the view that holds
        /// them, as the file browser's do, so the next popup builds its tree afresh.
        /// </summary>
        public override void Dispose()
        {
            _view.AssetTreeList.ClearRows();
            base.Dispose();
        }

        /// <summary>
        /// Every tree row's main tag is expected to be an AssetTreeRowModel, since only
        /// AddAssetToTreeList adds tree rows here.
        /// </summary>
        private void OnViewAttached(IMgTreeListRowModel rowModel)
        {
            (rowModel.Tags.MainTag as AssetTreeRowModel).HookupView(rowModel, this);
        }

        public override IMgControl PopupBody
        {
            get { return _view.Root; }
        }

        /// <summary>
        /// Puts the same text on all three header panels, so whichever panel is active shows it.
        /// </summary>
        public void SetFilterHeaderText(string filterHeaderText)
        {
            _view.NoIconTitle.Text = filterHeaderText;
            _view.OneIconTitle.Text = filterHeaderText;
            _view.TwoIconTitle.Text = filterHeaderText;
        }

        /// <summary>
        /// Shows the header panel with no icons and hides the other two; the header text is left as
        /// it was.
        /// </summary>
        public void RemoveFilterTabs()
        {
            _view.NoIconsPanel.gameObject.SetActive(true);
            _view.OneIconPanel.gameObject.SetActive(false);
            _view.TwoIconPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Duplicate kinds collapse first: Jpg and Png both map to Image, leaving one kind and the
        /// one-icon panel. Jpg and Mp3 give Image and Audio and the two-icon panel with the header
        /// "Image and Audio".
        /// </summary>
        public void SetFilterTabs(List<MtFileTypes> fileTypes)
        {
            var filterTypes = fileTypes.Select(type => GetFilterTypeForFileType(type)).Distinct().ToList();

            if (filterTypes.Count == 1)
            {
                SetFilterTab(filterTypes[0]);
                return;
            }

            if (filterTypes.Count == 2)
            {
                _view.NoIconsPanel.gameObject.SetActive(false);
                _view.OneIconPanel.gameObject.SetActive(false);
                _view.TwoIconPanel.gameObject.SetActive(true);
                _view.TwoIconToggle1Icon.Sprite = GetSpriteFromFilterType(filterTypes[0]);
                _view.TwoIconToggle2Icon.Sprite = GetSpriteFromFilterType(filterTypes[1]);
                SetFilterHeaderText("{0} and {1}".Fmt(FilterTypeToFriendlyString(filterTypes[0]), FilterTypeToFriendlyString(filterTypes[1])));
                return;
            }

            // Three or more kinds, or none, fall back to the panel with no icons. A non-empty list
            // names only its first kind, and an empty list leaves the header blank.
            RemoveFilterTabs();

            if (fileTypes.Count > 0)
            {
                SetFilterHeaderText(FilterTypeToFriendlyString(filterTypes.First()));
            }
            else
            {
                SetFilterHeaderText("");
            }
        }

        public void SetFilterTab(TabFilterTypes filterType)
        {
            _view.NoIconsPanel.gameObject.SetActive(false);
            _view.OneIconPanel.gameObject.SetActive(true);
            _view.TwoIconPanel.gameObject.SetActive(false);
            _view.OneIconToggleIcon.Sprite = GetSpriteFromFilterType(filterType);
            SetFilterHeaderText(FilterTypeToFriendlyString(filterType));
        }

        /// <summary>
        /// Rows start collapsed. A row added as selected is also put into _selectedAssets, so
        /// Select can return it without a click. Rows marked not selectable get no click handlers,
        /// though their toggle in multi-select mode is still wired up in HookupView.
        /// </summary>
        public IMgTreeListRowModel AddAssetToTreeList(IMgTreeListRowModel parentRow, object asset, string name, bool selected = false, bool selectable = true, bool isInteractableWhenParentSelected = true)
        {
            var assetModel = new AssetTreeRowModel(asset, _multiSelect, isInteractableWhenParentSelected);
            assetModel.Name.Value = name;

            IMgTreeListRowModel row;

            // A null parent puts the row at the top level of the tree.
            if (parentRow == null)
            {
                row = _view.AssetTreeList.RootRow.AddRow(assetModel);
            }
            else
            {
                row = parentRow.AddRow(assetModel);
            }

            row.IsSelected = selected;
            row.IsExpanded = false;

            if (selected)
            {
                _selectedAssets.Add(assetModel);
            }

            if (selectable)
            {
                // The subscriptions are tied to the row, so they end when the row is disposed.
                row.Events.PointerClick.Subscribe(_ => SelectAsset(assetModel)).AddTo(row);
                row.Events.PointerDoubleClick.Subscribe(_ => DoubleClickAsset(assetModel)).AddTo(row);
            }

            return row;
        }

        /// <summary>
        /// List rows are bound to their views when each view attaches; unlike tree rows, every list
        /// row can be selected.
        /// </summary>
        public void AddAssetToList(object asset, string name)
        {
            var assetModel = new AssetListRowModel(asset);
            assetModel.Name.Value = name;

            var row = _view.AssetList.AddRow(assetModel);

            row.ViewAttachedStream.Subscribe(_ => assetModel.HookupView(row)).AddTo(row);
            row.Events.PointerClick.Subscribe(_ => SelectAsset(assetModel)).AddTo(row);
            row.Events.PointerDoubleClick.Subscribe(_ => DoubleClickAsset(assetModel)).AddTo(row);
        }

        /// <summary>
        /// In single-select mode there is at most one selected row on entry. Rows locked by a
        /// selected parent ignore clicks.
        /// </summary>
        private void SelectAsset(AssetRowModel assetModel)
        {
            Assert.That(_multiSelect || !_multiSelect && !(_selectedAssets.Count > 1));

            var treeRowModel = assetModel as AssetTreeRowModel;
            if (treeRowModel != null && !(treeRowModel.IsInteractable))
            {
                return;
            }

            try
            {
                // Single-select clears every highlight first. Clicking the row that was already
                // selected therefore just deselects it, and clicking another row moves the
                // selection to that row.
                if (!_multiSelect)
                {
                    foreach (var asset in _selectedAssets)
                    {
                        asset.IsSelected = false;
                    }

                    var shouldStopSelectAsset = _selectedAssets.Contains(assetModel);
                    _selectedAssets.Clear();

                    if (shouldStopSelectAsset)
                    {
                        UpdateSelectChildrenToggleStates();
                        return;
                    }
                }

                // In multi-select a click toggles membership: clicking A, then B, then A leaves
                // only B selected.
                if (_selectedAssets.Contains(assetModel))
                {
                    _selectedAssets.Remove(assetModel);
                    assetModel.IsSelected = false;
                }
                else
                {
                    _selectedAssets.Add(assetModel);
                    assetModel.IsSelected = true;
                }

                UpdateSelectChildrenToggleStates();
            }
            finally
            {
                _view.SelectButton.interactable = _selectedAssets.Count > 0;
                _view.SelectButton.SetUseRaycastEvent(_selectedAssets.Count > 0);
            }
        }

        /// <summary>
        /// A double-click returns the asset at once in single-select mode, without changing the
        /// selection; in multi-select mode it does nothing.
        /// </summary>
        private void DoubleClickAsset(AssetRowModel assetModel)
        {
            var treeRowModel = assetModel as AssetTreeRowModel;
            if (treeRowModel != null && !(treeRowModel.IsInteractable))
            {
                return;
            }

            if (assetModel != null && !_multiSelect)
            {
                _resultStream.OnNext(assetModel.Asset);
            }
        }

        /// <summary>
        /// Both subjects receive a value, so whichever stream the caller took gets the result; the
        /// single stream gets the first asset picked.
        /// </summary>
        private void SelectButtonPressed()
        {
            if (_selectedAssets.Count > 0)
            {
                _resultStream.OnNext(_selectedAssets[0].Asset);
                _resultMultiStream.OnNext(_selectedAssets.Select(x => x.Asset).ToList());
            }
        }

        /// <summary>
        /// Null on both streams is the cancel signal.
        /// </summary>
        private void CloseButtonPressed()
        {
            _resultStream.OnNext(null);
            _resultMultiStream.OnNext(null);
        }

        public void ShowTreeList()
        {
            _view.AssetList.gameObject.SetActive(false);
            _view.AssetTreeList.gameObject.SetActive(true);
        }

        public void ShowList()
        {
            _view.AssetList.gameObject.SetActive(true);
            _view.AssetTreeList.gameObject.SetActive(false);
        }

        /// <summary>
        /// Skipped while the tree is hidden or empty. For each top-level row, the whole subtree's
        /// parent-selected flags are cleared first and then set again from the current selection;
        /// without the reset, deselecting a parent would leave its children locked.
        /// </summary>
        void UpdateSelectChildrenToggleStates()
        {
            if (!_view.AssetTreeList.IsActive() || !(_view.AssetTreeList.RootRow.Children.Count > 0))
            {
                return;
            }

            foreach (var treeRowModel in _view.AssetTreeList.RootRow.Children)
            {
                SetChildrensParentSelectedRecursively(treeRowModel, false);
                UpdateToggleStatesRecursively(treeRowModel);
            }
        }

        /// <summary>
        /// Returns whether this row or any row below it is selected. Example: A holds B, which
        /// holds C, and only C is selected. C returns true, B marks a selected descendant and
        /// returns true, and A does the same. If A is selected instead, B and C get
        /// IsParentSelected.
        /// </summary>
        bool UpdateToggleStatesRecursively(IMgTreeListRowModel treeRowModel)
        {
            var rowModel = treeRowModel.Tags.MainTag as AssetTreeRowModel;

            if (treeRowModel.IsSelected)
            {
                foreach (var child in treeRowModel.Children)
                {
                    var childModel = child.Tags.MainTag as AssetTreeRowModel;
                    // A child already flagged was reached through a selected ancestor, so its
                    // subtree is already marked.
                    if (childModel != null && !childModel.IsParentSelected.Value)
                    {
                        SetChildrensParentSelectedRecursively(child, true);
                    }
                }
            }

            var childSelected = false;
            foreach (var child in treeRowModel.Children)
            {
                // Every child is visited, with no early stop, so each subtree gets its descendant
                // flag set.
                childSelected |= UpdateToggleStatesRecursively(child);
            }

            rowModel.IsDescendentSelected.Value = childSelected;

            return treeRowModel.IsSelected || childSelected;
        }

        /// <summary>
        /// Sets the same flag on this row and on all rows below it, depth first.
        /// </summary>
        void SetChildrensParentSelectedRecursively(IMgTreeListRowModel treeRowModel, bool isParentSelected)
        {
            (treeRowModel.Tags.MainTag as AssetTreeRowModel).IsParentSelected.Value = isParentSelected;

            foreach (var child in treeRowModel.Children)
            {
                SetChildrensParentSelectedRecursively(child, isParentSelected);
            }
        }

        void FilterRowsByFilterText()
        {
            var filterText = _view.TextFilter.Text;

            // An empty filter makes every row in both views visible again.
            if (string.IsNullOrEmpty(filterText))
            {
                foreach (var row in _view.AssetList.Rows)
                {
                    row.IsVisible = true;
                }

                foreach (var row in _view.AssetTreeList.Rows)
                {
                    row.IsVisible = true;
                }
            }
            else
            {
                foreach (var row in _view.AssetList.Rows)
                {
                    var model = (AssetListRowModel)row.Tags.MainTag;
                    // Names match by substring, ignoring case: "cat" matches "Wildcat".
                    row.IsVisible = model.Name.Value.CaseInsensitiveContains(filterText);
                }

                foreach (var row in _view.AssetTreeList.Rows)
                {
                    var model = (AssetTreeRowModel)row.Tags.MainTag;
                    row.IsVisible = model.Name.Value.CaseInsensitiveContains(filterText);
                }

                // The third pass has to follow the second. A matching row's ancestors are shown
                // and expanded even when their own names don't match: filtering "cat" under a
                // parent named "Animals" keeps "Animals" visible and opened.
                foreach (var row in _view.AssetTreeList.Rows)
                {
                    if (row.IsVisible)
                    {
                        row.SetParentsVisibilityState(true);
                        row.SetParentsExpandedState(true);
                    }
                }
            }
        }

        /// <summary>
        /// Model uses the generic asset sprite. Other, and any value without a case, gets the empty
        /// sprite.
        /// </summary>
        Sprite GetSpriteFromFilterType(TabFilterTypes type)
        {
            switch (type)
            {
                case TabFilterTypes.Image:
                {
                    return _view.ImagesSprite;
                }
                case TabFilterTypes.Audio: return _view.AudioSprite;
                case TabFilterTypes.Video: return _view.VideosSprite;
                case TabFilterTypes.State: return _view.StateSprite;
                case TabFilterTypes.SceneObject: return _view.SceneObjectSprite;
                case TabFilterTypes.Lesson: return _view.LessonSprite;
                case TabFilterTypes.Model: return _view.AssetSprite;
                default: return _view.EmptySprite;
            }
        }

        /// <summary>
        /// Most kinds use their enum name as the header text; two get spaced or longer names.
        /// </summary>
        string FilterTypeToFriendlyString(TabFilterTypes type)
        {
            switch (type)
            {
                case TabFilterTypes.Lesson: return "Xplorer Lesson";
                case TabFilterTypes.SceneObject: return "Scene Object";
                default: return type.ToString();
            }
        }

        /// <summary>
        /// File types that aren't listed count as Other, so several of them share one header slot.
        /// </summary>
        TabFilterTypes GetFilterTypeForFileType(MtFileTypes fileType)
        {
            switch (fileType)
            {
                case MtFileTypes.Jpg:
                case MtFileTypes.Png:
                case MtFileTypes.Tga:
                    return TabFilterTypes.Image;
                case MtFileTypes.Mp3:
                case MtFileTypes.Wav:
                    return TabFilterTypes.Audio;
                case MtFileTypes.Fbx:
                case MtFileTypes.Gltf:
                case MtFileTypes.Glb:
                case MtFileTypes.Obj:
                case MtFileTypes.Stl:
                    return TabFilterTypes.Model;
                case MtFileTypes.Mp4:
                    return TabFilterTypes.Video;
                case MtFileTypes.Slesson:
                case MtFileTypes.Xlesson:
                    return TabFilterTypes.Lesson;
                default:
                    return TabFilterTypes.Other;
            }
        }

        /// <summary>
        /// Lets the container create a popup with multiSelect given at the call site and
        /// TickableManager injected.
        /// </summary>
        public class Factory : PlaceholderFactory<bool, AssetSelectionPopup>
        {
            public override AssetSelectionPopup Create(bool multiSelect)
            {
                return base.Create(multiSelect);
            }
        }

        /// <summary>
        /// Shared model for list and tree rows; _ui is null until the row's view is attached, and
        /// the update methods check for that.
        /// </summary>
        public class AssetRowModel : DisposableCollectorBase
        {
            protected IUiRegistry _ui;

            public object Asset;
            public readonly ReactiveProperty<string> Name = new ReactiveProperty<string>();

            /// <summary>
            /// Both row models store this on the UI row they are bound to, not in a field.
            /// </summary>
            public virtual bool IsSelected { get; set; }
        }

        public class AssetListRowModel : AssetRowModel
        {
            IMgListRowModel _row;

            ColorBlock _selectedColors;
            ColorBlock _unselectedColors;

            public AssetListRowModel(object asset)
            {
                Asset = asset;
            }

            /// <summary>
            /// Binds this model to its attached row view. It reads the colour sets once, then keeps
            /// the highlight and label in step with the row's selection and the Name value; the
            /// subscriptions end with the view.
            /// </summary>
            public void HookupView(IMgListRowModel rowModel)
            {
                _row = rowModel;

                _ui = rowModel.View.Registry;

                _selectedColors = _ui.Get<ColorBlock>("clrs_selectedcolors");
                _unselectedColors = _ui.Get<ColorBlock>("clrs_unselectedcolors");

                _row.IsSelectedChangedStream.Subscribe(UpdateSelectionState).AddTo(rowModel.ViewDisposables);
                Name.Subscribe(UpdateLabel).AddTo(rowModel.ViewDisposables);
                // The highlight is applied straight away, since a row may attach while already
                // selected.
                UpdateSelectionState(_row.IsSelected);
            }

            public override bool IsSelected
            {
                get { return _row.IsSelected; }
                set { _row.IsSelected = value; }
            }

            protected void UpdateSelectionState(bool isSelected)
            {
                if (_ui == null)
                    return;

                _ui.Get<IMgButton>("AssetListRow").colors = isSelected ? _selectedColors : _unselectedColors;
            }

            protected void UpdateLabel(string name)
            {
                if (_ui == null)
                    return;

                _ui.Get<IMgText>("txt_label").Text = name;
            }
        }

        public class AssetTreeRowModel : AssetRowModel
        {
            /// <summary>
            /// True in multi-select mode: the row shows a checkbox-style toggle and the label
            /// beside it, instead of the plain text label.
            /// </summary>
            readonly bool _showToggle;
            /// <summary>
            /// When false, a row under a selected ancestor is shown as checked and can't be used,
            /// so picking a parent takes in its children.
            /// </summary>
            readonly bool _isInteractableWhenParentSelected;
            public readonly ReactiveProperty<bool> IsParentSelected = new ReactiveProperty<bool>();
            public readonly ReactiveProperty<bool> IsDescendentSelected = new ReactiveProperty<bool>();

            IMgTreeListRowModel _row;

            ColorBlock _selectedColors;
            ColorBlock _unselectedColors;

            public AssetTreeRowModel(object asset, bool showToggle, bool isInteractableWhenParentSelected)
            {
                Asset = asset;
                _showToggle = showToggle;
                _isInteractableWhenParentSelected = isInteractableWhenParentSelected;
            }

            /// <summary>
            /// A row is locked only when an ancestor is selected and the row doesn't allow
            /// interaction in that case.
            /// </summary>
            public bool IsInteractable
            {
                get { return _isInteractableWhenParentSelected || !IsParentSelected.Value; }
            }

            public void HookupView(IMgTreeListRowModel rowModel, AssetSelectionPopup popup)
            {
                _row = rowModel;

                _ui = rowModel.View.Registry;

                _selectedColors = _ui.Get<ColorBlock>("clrs_selectedcolors");
                _unselectedColors = _ui.Get<ColorBlock>("clrs_unselectedcolors");

                // Any change to the two flags, to selection or to expansion redraws the row.
                this.IsParentSelected.ParameterlessMerge(this.IsDescendentSelected, rowModel.IsSelectedChangedStream, rowModel.IsExpandedChangedStream)
                    .Subscribe(_ => UpdateSelectionState()).AddTo(rowModel.ViewDisposables);
                this.Name.Subscribe(UpdateLabel).AddTo(rowModel.ViewDisposables);

                var toggle = _ui.Get<IMgToggle>("toggle_Selected");
                var imageLabel = _ui.Get<IMgText>("txt_label");
                var textLabel = _ui.Get<IMgText>("txt_label2");
                // The toggle doesn't flip itself; its state is always drawn by
                // UpdateSelectionState from the model.
                toggle.ToggleOnClick = false;

                if (_showToggle)
                {
                    // In multi-select mode, clicking the toggle selects through the popup, the
                    // same as clicking the row.
                    toggle.Events.PointerClick.Subscribe((_) => popup.SelectAsset(this))
                            .AddTo(rowModel.ViewDisposables);
                }

                toggle.gameObject.SetActive(_showToggle);
                imageLabel.gameObject.SetActive(_showToggle);
                textLabel.gameObject.SetActive(!_showToggle);

                UpdateSelectionState();
            }

            /// <summary>
            /// Priority order: a lock from a selected parent, then the row's own selection, then a
            /// selected descendant, which gives a partial check, then unchecked. The controls are
            /// disabled whenever the row is locked.
            /// </summary>
            void UpdateSelectionState()
            {
                if (_ui == null)
                    return;

                var toggle = _ui.Get<IMgToggle>("toggle_Selected");
                var button = _ui.Get<IMgButton>("AssetTreeRow");

                if (IsParentSelected.Value && !_isInteractableWhenParentSelected)
                {
                    toggle.State = MgToggleStates.Checked;
                    button.colors = _selectedColors;
                }
                else if (_row.IsSelected)
                {
                    toggle.State = MgToggleStates.Checked;
                    button.colors = _selectedColors;
                }
                else if (IsDescendentSelected.Value)
                {
                    toggle.State = MgToggleStates.PartiallyChecked;
                    button.colors = _unselectedColors;
                }
                else
                {
                    toggle.State = MgToggleStates.Unchecked;
                    button.colors = _unselectedColors;
                }

                toggle.interactable = IsInteractable;
                button.interactable = IsInteractable;
            }

            /// <summary>
            /// Both labels receive the name, since which one is visible depends on _showToggle.
            /// </summary>
            void UpdateLabel(string name)
            {
                if (_ui == null)
                    return;

                var label = _ui.Get<IMgText>("txt_label");
                var label2 = _ui.Get<IMgText>("txt_label2");
                label.Text = name;
                label2.Text = name;
            }

            public override bool IsSelected
            {
                get { return _row.IsSelected; }
                set { _row.IsSelected = value; }
            }
        }
    }
}
