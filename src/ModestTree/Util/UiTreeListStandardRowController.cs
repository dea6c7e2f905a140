/*
 * Drives one tree-list row's UI and is recycled through a static pool rather than built per row.
 * Spawning binds a controller to a row model, stores it on the row under a fixed tag and
 * subscribes to the owner's view attach and detach events for that row and to its expansion and
 * child changes. When a view attaches, tagged UI objects fill ViewInfo, and UpdateViewState sets
 * the button colours, label and expand icon. Disposing returns the controller to the pool; the
 * view must already be detached by then.
 */
using System;
using System.Linq;
using ModestTree.Dalrelor;
using UniRx;
using Zenject;

namespace ModestTree.Util
{
    public class UiTreeListStandardRowController : IDisposable
    {
        /// <summary>
        /// Filled from the row view's registry by PopulateView and emptied by ClearView, so a null
        /// Registry means no view is attached.
        /// </summary>
        public class ViewInfo
        {
            [UiTagRoot]
            public MgButton Button { get; private set; }

            [UiTag("clrs_SelectedColors", IsOptional = true)]
            public MgColorBlock SelectedColors { get; private set; }

            [UiTag("spr_Expanded")]
            public UnityEngine.Sprite ExpandedSprite { get; private set; }

            [UiTag("txt_Label")]
            public MgText Label { get; private set; }

            [UiTag("spr_Collapsed")]
            public UnityEngine.Sprite CollapsedSprite { get; private set; }

            [UiTag("spr_Leaf")]
            public UnityEngine.Sprite LeafSprite { get; private set; }

            [UiTag("img_Icon")]
            public MgImage IconImage { get; private set; }

            [UiTagRegistry]
            public UiObjectRegistry Registry { get; private set; }
        }

        /// <summary>
        /// Spawning with a row calls OnSpawned(row), and despawning calls OnDespawned.
        /// </summary>
        public static readonly StaticMemoryPool<IMgTreeListRowModel, UiTreeListStandardRowController> Pool =
            new StaticMemoryPool<IMgTreeListRowModel, UiTreeListStandardRowController>(
                OnSpawned, OnDespawned);

        public static readonly IFactory<IMgTreeListRowModel, UiTreeListStandardRowController> PoolAsFactory =
            new PoolWrapperFactory<IMgTreeListRowModel, UiTreeListStandardRowController>(Pool);

        /// <summary>
        /// Key under which OnSpawned stores this controller on the row model, so Get can find it.
        /// </summary>
        private const int RowTag = 974859681;

        private readonly DisposeGroup _subs = new DisposeGroup();
        /// <summary>
        /// Holds subscriptions that last only while a view is attached; OnViewDetached flushes
        /// them.
        /// </summary>
        private readonly DisposeGroup _viewSubs = new DisposeGroup();

        private readonly ViewInfo _view = new ViewInfo();

        /// <summary>
        /// Button colours captured on attach, used when not selected and put back on detach.
        /// </summary>
        private MgColorBlock _initialColors;

        private bool _isSelected;
        private IMgTreeListRowModel _row;

        public DisposeGroup ViewSubs => _viewSubs;

        public void Dispose()
        {
            Pool.Despawn(this);
        }

        /// <summary>
        /// Returns the controller that OnSpawned tagged onto this row.
        /// </summary>
        public static UiTreeListStandardRowController Get(IMgTreeListRowModel rowModel)
        {
            return rowModel.GetTag<UiTreeListStandardRowController>(RowTag);
        }

        public bool IsSelected
        {
            set {
                // Only a real change acts: selecting scrolls the row into view first, then the
                // visuals refresh.
                if (_isSelected != value) {
                    _isSelected = value;

                    if (value) {
                        _row.ScrollIntoView();
                    }

                    UpdateViewState();
                }
            }
            get { return _isSelected; }
        }

        public ViewInfo View {
            get {
                Assert.IsNotNull(_view.Registry);
                return _view;
            }
        }

        static void OnDespawned(UiTreeListStandardRowController that)
        {
            that.OnDespawned();
        }

        static void OnSpawned(IMgTreeListRowModel row, UiTreeListStandardRowController that)
        {
            that.OnSpawned(row);
        }

        void OnSpawned(IMgTreeListRowModel row)
        {
            // A pooled instance must come back unselected and with no subscriptions.
            Assert.That(!_isSelected);
            Assert.That(_subs.IsEmpty);

            _row = row;

            row.AddTag(RowTag, this);

            // The owner's streams carry events for every row, so each is filtered to this row.
            row.Owner.ViewAttachedStream.Where(x => x == row)
                .Subscribe(_ => OnViewAttached()).AddTo(_subs);

            row.Owner.ViewDetachedStream.Where(x => x == row)
                .Subscribe(_ => OnViewDetached()).AddTo(_subs);

            // StartWith triggers one refresh at once; UpdateViewState does nothing until a view
            // exists.
            ObservableEx.ParameterlessMerge(row.IsExpandedChangedStream, row.ChildrenChangedStream).StartWith(Unit.Default)
                .Subscribe(_ => UpdateViewState()).AddTo(_subs);
        }

        void OnDespawned()
        {
            // The view must be detached before despawn, so its subscriptions are flushed and its
            // colours restored.
            Assert.IsNull(_view.Registry);

            _isSelected = false;

            // Removes the tag and checks that it still pointed at this controller.
            Assert.IsEqual(_row.GetAndRemoveTag<UiTreeListStandardRowController>(RowTag), this);

            _subs.Flush();
            _row = null;
        }

        void OnViewDetached()
        {
            _viewSubs.Flush();

            // Colours are restored before ClearView empties the view's properties.
            _view.Button.colors = _initialColors;

            _view.Registry.ClearView(_view);
        }

        void OnViewAttached()
        {
            Assert.That(_viewSubs.IsEmpty);

            _row.View.ObjectRegistry().PopulateView(_view);

            _view.IconImage.MouseClickStream
                .Subscribe(OnIconClicked).AddTo(_viewSubs);

            // Captured before UpdateViewState may replace them with the selected colours.
            _initialColors = _view.Button.colors;

            UpdateViewState();
        }

        void UpdateViewState()
        {
            if (_row.View == null) {
                return;
            }

            _view.Button.colors = IsSelected ? _view.SelectedColors : _initialColors;

            // The label changes only when the main tag is a string; otherwise the current text
            // stays.
            if (_row.Tags.MainTag is string) {
                _view.Label.text = (string)_row.Tags.MainTag;
            }

            // Only visible children count, so a row whose children are all hidden shows the leaf
            // sprite.
            if (_row.Children.Where(x => x.IsVisible).Any()) {
                if (_row.IsExpanded) {
                    _view.IconImage.sprite = _view.ExpandedSprite;
                }
                else {
                    _view.IconImage.sprite = _view.CollapsedSprite;
                }
            }
            else {
                _view.IconImage.sprite = _view.LeafSprite;
            }
        }

        void OnIconClicked(MgMouseClickArgs args)
        {
            args.Use();

            _row.IsExpanded = !_row.IsExpanded;

            // With Alt held, the row's new expanded state is also passed to its children.
            if (args.IsAltDown) {
                _row.SetChildrenExpandedState(_row.IsExpanded);
            }
        }
    }
}
