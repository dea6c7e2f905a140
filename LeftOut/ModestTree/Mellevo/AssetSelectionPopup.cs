/*
 * A popup that lets the user pick one asset from either a flat list or a tree list and reports the
 * choice on a result stream. Injection builds the view, sizes the window, wires the Select and
 * Cancel buttons, and hooks up a text filter that re-runs at most once per tick. Callers fill rows
 * through AddAssetToList or AddAssetToTreeList. A click on a row toggles a single shared
 * selection, and a double click reports that row's asset at once. SetFilterTabs turns a list of
 * file types into zero, one or two locked icon tabs plus a header text.
 */
using System.Linq;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;
using ModestTree.DorriZa;
using UnityEngine;
using UniRx;

namespace ModestTree.Mellevo
{
    public class AssetSelectionPopup : PopupBase
    {
        /// <summary>
        /// Subscribers get an asset object from a double click or from Select, and null from
        /// Cancel, so null means the user backed out.
        /// </summary>
        public IObservableRx<object> ResultStream
        {
            get { return _resultStream; }
        }

        readonly Subject<object> _resultStream = new Subject<object>();

        /// <summary>
        /// Only its TickStream is used, to pace re-filtering while the user types.
        /// </summary>
        readonly TickableManager _tickableManager;
        /// <summary>
        /// The one highlighted row model, or null when nothing is selected; whether Select is
        /// enabled follows from this.
        /// </summary>
        AssetRowModel _selectedAsset;
        View _view;

        public AssetSelectionPopup(TickableManager tickableManager)
        {
            _tickableManager = tickableManager;
        }

        /// <summary>
        /// Zenject calls this after the constructor. Nearly every other member dereferences _view,
        /// so this must run first.
        /// </summary>
        [Inject]
        public virtual void InitializeApearance(
            [Inject(Id = "PopupAppearance")]IUiFactory uiFactory)
        {
            _view = uiFactory.Create().CreateView<View>();

            // The window is the body plus the base title bar, so the title does not cover the
            // body: a 400x300 body with a 30-high title gives a 400x330 window.
            var size = _view.Root.RectTransform.rect.size;
            size.y += GetPopupBaseView().TitleBackground.RectTransform.rect.size.y;
            WindowSize = size;

            _view.SelectButton.MouseClickStream.Use().Subscribe(SelectButtonPressed).AddTo(this);
            _view.CancelButton.MouseClickStream.Use().Subscribe(CloseButtonPressed).AddTo(this);
            // Sample forwards a change only on the next tick, and only if the text changed since
            // the last tick, so fast typing re-filters at most once per tick.
            _view.TextFilter.ValueChangeStream.Sample(_tickableManager.TickStream).Subscribe(FilterRowsByFilterText).AddTo(this);
            ((_view.TextFilter.placeholder as MgText)).text = "Search...";
            // Nothing can be selected yet, so Select starts disabled and ignores raycasts until a
            // row is clicked.
            _view.SelectButton.interactable = _selectedAsset != null;
            _view.SelectButton.UseRaycastEvent = _selectedAsset != null;

            // Start on the plain header panel; SetFilterTabs may switch panels later.
            RemoveFilterTabs();
            // The toggles are forced on and made non-clickable, so they only show the type icons
            // chosen by SetFilterTabs.
            _view.OneIconToggle.isOn = true;
            _view.TwoIconToggle1.isOn = true;
            _view.TwoIconToggle2.isOn = true;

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

        public override MgMonoControl PopupBody
        {
            get { return _view.Root; }
        }

        /// <summary>
        /// All three panel titles are written, so the header is right whichever panel is active.
        /// </summary>
        public void SetFilterHeaderText(string filterHeaderText)
        {
            _view.NoIconTitle.text = filterHeaderText;
            _view.OneIconTitle.text = filterHeaderText;
            _view.TwoIconTitle.text = filterHeaderText;
        }

        public void RemoveFilterTabs()
        {
            _view.NoIconsPanel.gameObject.SetActive(true);
            _view.OneIconPanel.gameObject.SetActive(false);
            _view.TwoIconPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Each file type is mapped to a tab type and duplicates are dropped. For example, [PNG,
        /// JPG, MP3] becomes [Image, Image, Audio] and then [Image, Audio]. That pair picks the
        /// two-icon panel with the header "Image and Audio".
        /// </summary>
        public void SetFilterTabs(List<MtFileTypes> fileTypes)
        {
            var distinctFilterTypes =
                (from type in fileTypes
                    select GetFilterTypeForFileType(type))
                    .Distinct().ToList();

            if (distinctFilterTypes.Count == 1)
                SetFilterTab(distinctFilterTypes[0]);
            else if (distinctFilterTypes.Count == 2)
            {
                _view.NoIconsPanel.gameObject.SetActive(false);
                _view.OneIconPanel.gameObject.SetActive(false);
                _view.TwoIconPanel.gameObject.SetActive(true);

                _view.TwoIconToggle1Icon.sprite = GetSpriteFromFilterType(distinctFilterTypes[0]);
                _view.TwoIconToggle2Icon.sprite = GetSpriteFromFilterType(distinctFilterTypes[1]);
                SetFilterHeaderText("{0} and {1}".Fmt(
                    FilterTypeToFriendlyString(distinctFilterTypes[0]), 
                    FilterTypeToFriendlyString(distinctFilterTypes[1])));
            }
            else
            {
                RemoveFilterTabs();

                // Three or more distinct types fall back to the no-icon panel, and only the first
                // type's name goes in the header. An empty list gives an empty header.
                if (fileTypes.Count > 0)
                    SetFilterHeaderText(FilterTypeToFriendlyString(distinctFilterTypes.First()));
                else
                    SetFilterHeaderText("");
            }
        }

        /// <summary>
        /// Shows the one-icon panel with that type's sprite and friendly name.
        /// </summary>
        public void SetFilterTab(TabFilterTypes filterType)
        {
            _view.NoIconsPanel.gameObject.SetActive(false);
            _view.OneIconPanel.gameObject.SetActive(true);
            _view.TwoIconPanel.gameObject.SetActive(false);

            _view.OneIconToggleIcon.sprite = GetSpriteFromFilterType(filterType);
            SetFilterHeaderText(FilterTypeToFriendlyString(filterType));
        }

        void PopulateAssetListRow(MgList.RowModel model)
        {
            // Renames the row's GameObject after its tag's ToString.
            var row = (object) model.MainTag;
            model.View.name = row.ToString();
        }

        /// <summary>
        /// A null parent adds the row at the root. The returned row can be passed back as parentRow
        /// to nest children. New rows start collapsed.
        /// </summary>
        public MgTreeList.RowModel AddAssetToTreeList(MgTreeList.RowModel parentRow, object asset, string name)
        {
            MgTreeList.RowModel row;

            var assetModel = new AssetTreeRowModel(asset);
            assetModel.Name.Value = name;

            if (parentRow == null)
                row = _view.AssetTreeList.RootRow.AddRow(assetModel);
            else
                row = parentRow.AddRow(assetModel);
            
            row.IsExpanded = false;
            // The model is bound again each time a view attaches to the row. The subscription is
            // tied to the row's lifetime.
            row.ViewAttachedStream.Subscribe(() => assetModel.HookupView(row)).AddTo(row);

            // A click toggles the selection; a double click emits the asset directly, without
            // going through Select.
            row.MouseClickStream.Use().Subscribe(() => SelectAsset(assetModel)).AddTo(row);
            row.MouseDoubleClickStream.Use().Subscribe(() => DoubleClickAsset(assetModel)).AddTo(row);

            return row;
        }

        public void AddAssetToList(object asset, string name)
        {
            var assetModel = new AssetListRowModel(asset);
            assetModel.Name.Value = name;
            var row = _view.AssetList.AddRow(assetModel);
            row.ViewAttachedStream.Subscribe(() => assetModel.HookupView(row)).AddTo(row);
            row.MouseClickStream.Use().Subscribe(() => SelectAsset(assetModel)).AddTo(row);
            row.MouseDoubleClickStream.Use().Subscribe(() => DoubleClickAsset(assetModel)).AddTo(row);
        }

        /// <summary>
        /// Clicking the selected row again deselects it, and clicking another row moves the
        /// highlight. For example, with A selected, a click on A clears A and disables Select. With
        /// A selected, a click on B clears A, highlights B and keeps Select enabled.
        /// </summary>
        void SelectAsset(AssetRowModel assetModel)
        {
            if (_selectedAsset != null)
                _selectedAsset.IsSelected.Value = false;

            if (_selectedAsset == assetModel)
                _selectedAsset = null;
            else
                _selectedAsset = assetModel;

            if (_selectedAsset != null)
                _selectedAsset.IsSelected.Value = true;

            _view.SelectButton.interactable = _selectedAsset != null;
            _view.SelectButton.UseRaycastEvent = _selectedAsset != null;
        }

        void DoubleClickAsset(AssetRowModel assetModel)
        {
            // Any row can be double-clicked to emit its asset, whether or not it is the selected
            // row.
            if (assetModel == null)
                return;

            _resultStream.OnNext(assetModel.Asset);
        }

        void SelectButtonPressed()
        {
            // Does nothing when no row is selected.
            if (_selectedAsset != null)
                _resultStream.OnNext(_selectedAsset.Asset);
        }

        void CloseButtonPressed()
        {
            // Null on the result stream signals cancellation.
            _resultStream.OnNext(null);
        }

        /// <summary>
        /// Only one of the two lists is active at a time; this shows the tree.
        /// </summary>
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
        /// An empty filter shows every row. Otherwise a row is visible when its name contains the
        /// filter, ignoring case. A last pass re-shows the ancestors of every matching tree row. It
        /// must run after all rows have their own match set, or a parent's later own test could
        /// hide it again. For example, with filter "cat", folder "Animals" is hidden by the first
        /// tree pass, and "Cat.png" inside it makes the last pass show it again.
        /// </summary>
        void FilterRowsByFilterText()
        {
            var filterText = _view.TextFilter.text;

            if (string.IsNullOrEmpty(filterText))
            {
                foreach (var row in _view.AssetList.Rows)
                    row.IsVisible = true;

                foreach (var row in _view.AssetTreeList.Rows)
                    row.IsVisible = true;
            }
            else
            {
                foreach (var row in _view.AssetList.Rows)
                {
                    // The casts assume every row came from AddAssetToList or AddAssetToTreeList;
                    // any other tag type throws InvalidCastException.
                    var model = (AssetListRowModel) (row.MainTag);
                    row.IsVisible = model.Name.Value.CaseInsensitiveContains(filterText);
                }

                foreach (var row in _view.AssetTreeList.Rows)
                {
                    var model = (AssetTreeRowModel)(row.MainTag);
                    row.IsVisible = model.Name.Value.CaseInsensitiveContains(filterText);
                }

                //do this to show parent rows that should be visible, most of the time these will already be visible
                foreach (var row in _view.AssetTreeList.Rows)
                    if (row.IsVisible)
                        row.SetParentsVisibilityState(row.IsVisible);
            }
        }

        /// <summary>
        /// Types without their own case, such as Other, get EmptySprite.
        /// </summary>
        Sprite GetSpriteFromFilterType(TabFilterTypes type)
        {
            switch (type)
            {
                case TabFilterTypes.Image:
                    return _view.ImagesSprite;
                case TabFilterTypes.Audio:
                    return _view.AudioSprite;
                case TabFilterTypes.Video:
                    return _view.VideosSprite;
                case TabFilterTypes.State:
                    return _view.StateSprite;
                case TabFilterTypes.SceneObject:
                    return _view.SceneObjectSprite;
                case TabFilterTypes.Lesson:
                    return _view.LessonSprite;
                case TabFilterTypes.Model:
                    return _view.AssetSprite;
                default:
                    return _view.EmptySprite;
            }
        }

        /// <summary>
        /// Apart from the two special cases, the enum name is used as-is, so Image becomes "Image".
        /// </summary>
        string FilterTypeToFriendlyString(TabFilterTypes type)
        {
            switch (type)
            {
                case TabFilterTypes.Lesson:
                    return "Xplorer Lesson";
                case TabFilterTypes.SceneObject:
                    return "Scene Object";
                default:
                    return type.ToString();
            }
        }

        /// <summary>
        /// Unlisted file types map to Other, which then shows EmptySprite and the header "Other".
        /// This mapping never produces State or SceneObject.
        /// </summary>
        TabFilterTypes GetFilterTypeForFileType(MtFileTypes fileType)
        {
            switch (fileType)
            {
                case MtFileTypes.JPG:
                case MtFileTypes.PNG:
				case MtFileTypes.Thumb:
                    return TabFilterTypes.Image;
                case MtFileTypes.OGG:
                case MtFileTypes.MP3:
                    return TabFilterTypes.Audio;
                case MtFileTypes.MP4:
                    return TabFilterTypes.Video;
                case MtFileTypes.MTL:
                case MtFileTypes.OBJ:
                case MtFileTypes.FBX:
                case MtFileTypes.BIP:
                case MtFileTypes.GLTF:
                    return TabFilterTypes.Model;
                case MtFileTypes.XPZ:
					case MtFileTypes.mi3d:
                    return TabFilterTypes.Lesson;
                default:
                    return TabFilterTypes.Other;
            }
        }

        public enum TabFilterTypes
        {
            Image,
            Audio,
            Video,
            Model,
            Lesson,
            State,
            SceneObject,
            Other,
        }

        /// <summary>
        /// State shared by both row kinds: the asset object that is emitted, the highlight flag and
        /// the label text.
        /// </summary>
        public class AssetRowModel : DisposableCollectorBase
        {
            public object Asset;

            /// <summary>
            /// Holds only the subscriptions tied to the currently attached view. They are cleared
            /// when that view detaches, so a view later given to another row is no longer driven by
            /// this model.
            /// </summary>
            protected readonly CompositeDisposable _currentRowSubscriptions = new CompositeDisposable();

            public readonly ReactiveProperty<bool> IsSelected = new ReactiveProperty<bool>();
            public readonly ReactiveProperty<string> Name = new ReactiveProperty<string>();
        }

        public class AssetListRowModel : AssetRowModel
        {
            public AssetListRowModel(object asset)
            {
                Asset = asset;
            }

            /// <summary>
            /// Nothing is bound if the row has no standard controller. ReactiveProperty pushes its
            /// current value on subscribe, so the label and colors are right as soon as the view is
            /// hooked up.
            /// </summary>
            public void HookupView(MgList.RowModel rowModel)
            {
                var rowController = UiListStandardController.GetRow(rowModel);

                if (rowController == null)
                    return;

                rowModel.ViewDetachedStream.Subscribe(() =>
                {
                    // Clearing disposes every view binding, including this detach subscription
                    // itself.
                    _currentRowSubscriptions.Clear();
                }).AddTo(_currentRowSubscriptions);

                var text = rowController.View.Registry.Get<MgText>("txt_label");
                var button = rowController.View.Registry.Get<MgButton>("AssetListRow");

                var selectedColors = rowController.View.Registry.Get<MgColorBlock>("clrs_selectedcolors");
                var unselectedColors = rowController.View.Registry.Get<MgColorBlock>("clrs_unselectedcolors");
                IsSelected.Subscribe(isSelected => { button.colors = isSelected ? selectedColors : unselectedColors; })
                    .AddTo(_currentRowSubscriptions);

                Name.Subscribe(name => { text.text = name; }).AddTo(_currentRowSubscriptions);
            }
        }

        public class AssetTreeRowModel : AssetRowModel
        {
            public AssetTreeRowModel(object asset)
            {
                Asset = asset;
            }

            /// <summary>
            /// Same binding as the list version, but the button is looked up under "AssetTreeRow".
            /// </summary>
            public void HookupView(MgTreeList.RowModel rowModel)
            {
                var rowController = UiTreeListStandardRowController.Get(rowModel);

                if (rowController == null)
                    return;

                rowModel.ViewDetachedStream.Subscribe(() =>
                {
                    _currentRowSubscriptions.Clear();
                }).AddTo(_currentRowSubscriptions);

                var text = rowController.View.Registry.Get<MgText>("txt_label");
                var button = rowController.View.Registry.Get<MgButton>("AssetTreeRow");

                var selectedColors = rowController.View.Registry.Get<MgColorBlock>("clrs_selectedcolors");
                var unselectedColors = rowController.View.Registry.Get<MgColorBlock>("clrs_unselectedcolors");
                IsSelected.Subscribe(isSelected =>
                {
                    button.colors = isSelected ? selectedColors : unselectedColors;
                }).AddTo(_currentRowSubscriptions);

                Name.Subscribe(name => { text.text = name; }).AddTo(_currentRowSubscriptions);
            }
        }

        /// <summary>
        /// CreateView fills these properties by tag lookup.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public MgMonoControl Root { get; private set; }

            [UiTag("inp_Input", "pnl_Filter")]
            public MgInputField TextFilter { get; private set; }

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

            [UiTag("NoIconsPanel")]
            public MgMonoControl NoIconsPanel { get; private set; }
            [UiTag("NoIconsTitle")]
            public MgText NoIconTitle { get; private set; }

            [UiTag("OneIconPanel")]
            public MgMonoControl OneIconPanel { get; private set; }
            [UiTag("OneIconTitle")]
            public MgText OneIconTitle { get; private set; }
            [UiTag("OneIconToggle")]
            public MgToggle OneIconToggle { get; private set; }
            [UiTag("Icon", "OneIconToggle")]
            public MgImage OneIconToggleIcon { get; private set; }

            [UiTag("TwoIconPanel")]
            public MgMonoControl TwoIconPanel { get; private set; }
            [UiTag("TwoIconTitle")]
            public MgText TwoIconTitle { get; private set; }
            [UiTag("TwoIconToggle1")]
            public MgToggle TwoIconToggle1 { get; private set; }
            [UiTag("Icon", "TwoIconToggle1")]
            public MgImage TwoIconToggle1Icon { get; private set; }
            [UiTag("TwoIconToggle2")]
            public MgToggle TwoIconToggle2 { get; private set; }
            [UiTag("Icon", "TwoIconToggle2")]
            public MgImage TwoIconToggle2Icon { get; private set; }

            [UiTag("CancelButton")]
            public MgButton CancelButton { get; private set; }
            [UiTag("SelectButton")]
            public MgButton SelectButton { get; private set; }

            [UiTag("AssetTree")]
            public MgTreeList AssetTreeList { get; private set; }

            [UiTag("AssetList")]
            public MgList AssetList { get; private set; }

        }

        /// <summary>
        /// AssetSelectionPopupHandler uses this factory to make a new popup for each call.
        /// </summary>
        public class Factory : PlaceholderFactory<AssetSelectionPopup> { }
    }
}
