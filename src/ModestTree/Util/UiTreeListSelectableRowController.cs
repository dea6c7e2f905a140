/*
 * A pooled per-row controller. It tags itself onto a tree row, forwards left and right clicks to
 * the SelectionManager for its selectable object, and mirrors the manager's selection state into
 * the row's UiTreeListStandardRowController.IsSelected. OnSpawned adds the row tag and OnDespawned
 * removes it, and Dispose returns the instance to its pool, which runs OnDespawned. TryGet is for
 * rows that may lack this controller; Get expects one to be there.
 */
using System;
using ModestTree;
using ModestTree.Dalrelor;
using UniRx;
using Zenject;

namespace ModestTree.Util
{
    // Attached to each row and responsible for the mouse clicks on those rows, and also
    // for keeping the row colors up to date when it is selected
    public class UiTreeListSelectableRowController : IPoolable<IMgTreeListRowModel, object>, IDisposable
    {
        readonly DisposeGroup _subs = new DisposeGroup();
        readonly Pool _pool;
        const int RowTag = 743732192;
        readonly TickableManager _tickManager;
        readonly SelectionManager _selectionManager;
        object _selectable;
        UiTreeListStandardRowController _standardController;
        IMgTreeListRowModel _row;

        public UiTreeListSelectableRowController(
            SelectionManager selectionManager,
            TickableManager tickManager,
            Pool pool)
        {
            _pool = pool;
            _tickManager = tickManager;
            _selectionManager = selectionManager;
            SetDefaults();
        }

        public object Selectable
        {
            get
            {
                return _selectable;
            }
        }

        void SetDefaults()
        {
            _selectable = null;
            _standardController = null;
            _row = null;
        }

        public void Dispose()
        {
            _pool.Despawn(this);
        }

        public static UiTreeListSelectableRowController TryGet(IMgTreeListRowModel rowModel)
        {
            return rowModel.Tags.TryGetTag<UiTreeListSelectableRowController>(RowTag);
        }

        public static UiTreeListSelectableRowController Get(IMgTreeListRowModel rowModel)
        {
            return rowModel.GetTag<UiTreeListSelectableRowController>(RowTag);
        }

        public void OnSpawned(IMgTreeListRowModel row, object selectable)
        {
            Assert.That(_subs.IsEmpty);
            Assert.IsNotNull(selectable);
            // Tagging the row is what lets UiTreeListSelectableController reach this controller
            // through TryGet during keyboard navigation.
            row.AddTag(RowTag, this);
            _selectable = selectable;
            // Read once at spawn, so the standard controller must already be on the row. If both
            // come from UiTreeListRowControllerManager, the standard controller's factory has to
            // be registered first.
            _standardController = UiTreeListStandardRowController.Get(row);
            _row = row;

            row.Events.PointerClick.Subscribe(OnClicked).AddTo(_subs);

            // Each change in the selectable object's selection state is pushed into the standard
            // controller's IsSelected.
            _selectionManager.GetChangeStreamForSelectable(selectable, true)
                .Subscribe(x =>
                {
                    _standardController.IsSelected = x;
                }).AddTo(_subs);
        }

        void OnClicked(IMgPointerClickArgs args)
        {
            // Marked used for every button, so clicks with other buttons are also consumed but
            // change no selection.
            args.Use();

            if (args.Button == MouseButtons.Left || args.Button == MouseButtons.Right)
            {
                _selectionManager.PerformSelectionLogic(_selectable, args.Button);
            }
        }

        public void OnDespawned()
        {
            _subs.Flush();
            // The tag removed must be this instance; anything else means the row was tagged twice
            // or tagged by another controller.
            Assert.IsEqual(_row.GetAndRemoveTag<UiTreeListSelectableRowController>(RowTag), this);
            // Clearing the references keeps a pooled instance from holding on to its last row and
            // selectable object.
            SetDefaults();
        }

        public class Pool : PoolableMemoryPool<IMgTreeListRowModel, object, UiTreeListSelectableRowController>
        {
        }
    }
}
