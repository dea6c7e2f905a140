/*
 * A MonoBehaviour that gives each row of the MgList on its GameObject a pooled RowController,
 * stored on the row model under a string tag. Awake subscribes to the list's row-added and
 * row-removed streams and also handles rows that already exist. Each RowController follows its
 * row's view attach and detach events. On attach it fills a ViewInfo from the view's registry and
 * switches the button colors between the original block and the optional selected block as
 * IsSelected changes. OnDestroy asserts the list is already empty, so every controller has been
 * despawned by then.
 */
using System;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    // Supported tags:
    //   (1) clrs_selectedcolors: ColorBlock for selected state
    public class UiListStandardController : MonoBehaviour
    {
        /// <summary>
        /// The key under which each row model stores its RowController; GetRow, OnRowAdded and
        /// OnRowRemoved must all use it.
        /// </summary>
        const string RowControllerTag = "UiListStandardController";

        MgList _list;

        readonly DisposeGroup _subs = new DisposeGroup();

        public void Awake()
        {
            _list = GetComponent<MgList>();
            _list.RowAddedStream.Subscribe(OnRowAdded).AddTo(_subs);
            _list.RowRemovedStream.Subscribe(OnRowRemoved).AddTo(_subs);

            // Rows added before Awake never came through RowAddedStream, so they get their
            // controllers here.
            foreach (var row in _list.Rows)
            {
                OnRowAdded(row);
            }
        }

        public void OnDestroy()
        {
            // Rows still present would keep controllers that were never returned to the shared
            // pool.
            Assert.That(_list.Rows.Count == 0);
            _subs.Flush();
        }

        public static RowController GetRow(IMgListRowModel rowModel)
        {
            return rowModel.GetTag<RowController>(UiListStandardController.RowControllerTag);
        }

        void OnRowAdded(IMgListRowModel rowModel)
        {
            var rowController = RowController.Pool.Spawn(rowModel);
            rowModel.AddTag(UiListStandardController.RowControllerTag, rowController);
        }

        void OnRowRemoved(IMgListRowModel rowModel)
        {
            // Removing the tag as well as despawning lets a re-added row receive a fresh
            // controller without a duplicate tag.
            var rowController = rowModel.GetAndRemoveTag<RowController>(UiListStandardController.RowControllerTag);
            RowController.Pool.Despawn(rowController);
        }

        public class RowController
        {
            /// <summary>
            /// A static pool shared by every list controller. Spawn calls OnSpawned(model) and
            /// Despawn calls OnDespawned() on the instance.
            /// </summary>
            public static readonly StaticMemoryPool
                <IMgListRowModel, RowController> Pool = new StaticMemoryPool
                <IMgListRowModel, RowController>(OnSpawned, OnDespawned);

            readonly DisposeGroup _subs = new DisposeGroup();
            readonly ViewInfo _view = new ViewInfo();
            /// <summary>
            /// The button's colors as they were at attach time, restored on detach so a recycled
            /// view doesn't keep the selected look.
            /// </summary>
            MgColorBlock _initialColors;

            IMgListRowModel _row;

            bool _isSelected;
            /// <summary>
            /// Guards against populating the ViewInfo twice: both the attach event and the View
            /// getter can trigger TryAttachView.
            /// </summary>
            bool _hasAttachedView;

            static void OnDespawned(RowController that)
            {
                that.OnDespawned();
            }

            static void OnSpawned(
                IMgListRowModel model, RowController that)
            {
                that.OnSpawned(model);
            }

            public class ViewInfo
            {
                [UiTagRoot]
                public MgButton Button
                {
                    get; private set;
                }

                [UiTag("clrs_selectedcolors", IsOptional = true)]
                public MgColorBlock SelectedColors
                {
                    get; private set;
                }

                [UiTag("txt_label")]
                public MgText Label
                {
                    get; private set;
                }

                [UiTagRegistry]
                public UiObjectRegistry Registry
                {
                    get; private set;
                }
            }

            public bool IsSelected
            {
                get
                {
                    return _isSelected;
                }
                set
                {
                    // The equality check keeps repeated assignments of the same value from
                    // scrolling again or re-applying colors.
                    if (_isSelected != value)
                    {
                        _isSelected = value;

                        if (value)
                        {
                            // Only a transition to selected scrolls the row to the center;
                            // deselecting leaves the scroll position alone.
                            _row.ScrollToCenter();
                        }

                        UpdateViewState();
                    }
                }
            }

            public ViewInfo View
            {
                get
                {
                    // Attaches lazily, so reading View before the attach event has arrived still
                    // gives a populated ViewInfo, as long as the row has a view.
                    TryAttachView();
                    return _view;
                }
            }

            public void OnSpawned(IMgListRowModel row)
            {
                // A pooled controller must come back clean: not selected and with no leftover
                // subscriptions from a previous row.
                Assert.That(!_isSelected);
                Assert.That(_subs.IsEmpty);
                _row = row;

                row.ViewAttachedStream.Subscribe(OnViewAttached).AddTo(_subs);
                row.ViewDetachedStream.Subscribe(OnViewDetached).AddTo(_subs);
            }

            public void OnDespawned()
            {
                // The view must have been detached first; otherwise its button would keep colors
                // and a populated ViewInfo from this row.
                Assert.That(!_hasAttachedView);
                _isSelected = false;
                _subs.Flush();
                _row = null;
            }

            void OnViewDetached()
            {
                Assert.That(_hasAttachedView);
                _hasAttachedView = false;
                // Colors are restored before ClearView empties the ViewInfo, because the Button
                // reference is needed to do it.
                _view.Button.colors = _initialColors;
                _view.Registry.ClearView(_view);
            }

            void OnViewAttached()
            {
                TryAttachView();
            }

            void TryAttachView()
            {
                if (_hasAttachedView)
                {
                    return;
                }

                // The row isn't currently shown, so there is nothing to attach. A later attach
                // event or View access retries.
                if (_row.View == null)
                {
                    return;
                }

                _hasAttachedView = true;
                _row.View.ObjectRegistry().PopulateView(_view);

                // Captured after PopulateView and before UpdateViewState, so the unselected colors
                // are recorded before any selected colors are applied.
                _initialColors = _view.Button.colors;

                UpdateViewState();
            }

            void UpdateViewState()
            {
                if (_hasAttachedView)
                {
                    // For example, a row selected before its view appears gets SelectedColors on
                    // attach, and _initialColors again once deselected.
                    _view.Button.colors = _isSelected ? _view.SelectedColors : _initialColors;
                }
            }
        }
    }
}
