/*
 * Scrollable board control that places tagged items at free layout rectangles measured from a
 * chosen origin, such as a corner, an edge midpoint or the center, and spawns views only for items
 * that fall at least partly inside the scroll panel's current view. Changes to items, sizes,
 * origin or the view rect call SetDirty, which queues layout rebuilds for this transform and the
 * scroll panel. The IMgCanvasElement Rebuild then sorts when flagged and computes each item's clip
 * state and RectLocals. Update applies these every frame: it detaches fully clipped views and
 * attaches or repositions the rest. Initialize, injected by Zenject, builds the board's item view
 * factory and checks that one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using UnityObject = UnityEngine.Object;

namespace ModestTree.Dalrelor
{
	[AddComponentMenu("MGUI/Mg Board", 32)]
	[DisallowMultipleComponent]
	public partial class MgBoard : MgControl, IMgBoard, IMgControl, IMgElement, IMgElementBase, IMgControlBase, IMgCanvasElement
	{
		/// <summary>
		/// Parent of spawned item views; Initialize throws when it is unassigned, and AttachView
		/// asserts that each view ends up under it.
		/// </summary>
		[SerializeField] private RectTransform _contentPanel;
		/// <summary>
		/// Optional; without it RefreshContentBounds leaves the visible bounds at zero, SetDirty
		/// queues only this transform, and no view rect subscription is made.
		/// </summary>
		[SerializeField] private MgScrollPanel_v2 _scrollPanel;
		[SerializeField] private MgBoardOrigin _boardOrigin;
		[SerializeField] private MgBoardItemView _itemViewTemplate;
		private IMgBoardItemViewFactory _itemViewFactory;
		/// <summary>
		/// Full board size in board units; the origin point and the scroll panel's ContentSize are
		/// derived from these two values.
		/// </summary>
		[SerializeField] private float _contentTotalWidth;
		[SerializeField] private float _contentTotalHeight;
		/// <summary>
		/// Set by each item addition, insertion or removal and by the SortFunction setter; consumed
		/// by SortIfNecessary.
		/// </summary>
		private bool _sortDirty;
		private Comparison<IMgBoardItem> _sortFunction;
		private UiPrefabFactory.Factory _uiFactoryFactory;
		private readonly List<ItemModel> _items = new List<ItemModel>();
		private readonly Subject<IMgBoardItem> _viewAttachedStream = new Subject<IMgBoardItem>();
		private readonly Subject<IMgBoardItem> _viewDetachedStream = new Subject<IMgBoardItem>();
		private readonly Subject<IMgBoardItem> _itemAddedStream = new Subject<IMgBoardItem>();
		private readonly Subject<IMgBoardItem> _itemRemovedStream = new Subject<IMgBoardItem>();
		/// <summary>
		/// Visible region of the board in item layout coordinates, recomputed by
		/// RefreshContentBounds and tested against in CalculateItemIsClipped.
		/// </summary>
		private float _contentLeft;
		private float _contentBottom;
		private float _contentWidth;
		private float _contentHeight;

		public virtual int LayoutPriority => 0;

		/// <summary>
		/// Setting it, even to null, only flags a resort; the list is reordered at the next Rebuild
		/// or explicit SortIfNecessary call.
		/// </summary>
		public Comparison<IMgBoardItem> SortFunction
		{
			get { return _sortFunction; }
			set
			{
				_sortFunction = value;
				MarkSortDirty();
			}
		}

		public RectTransform ContentPanel => _contentPanel;

		/// <summary>
		/// Changing it alters the anchor that CalculateItemRectLocals gives every item.
		/// </summary>
		public MgBoardOrigin BoardOrigin
		{
			get { return _boardOrigin; }
			set
			{
				if(_boardOrigin != value)
				{
					_boardOrigin = value;
					SetDirty();
				}
			}
		}

		/// <summary>
		/// Before Initialize no factory is built because the UI factory is not injected yet; after
		/// it, each set builds a new factory from the template.
		/// </summary>
		public MgBoardItemView ItemViewTemplate
		{
			get { return _itemViewTemplate; }
			set
			{
				_itemViewTemplate = value;
				UpdateItemViewFactory();
			}
		}

		public IMgBoardItemViewFactory ItemViewFactory
		{
			get { return _itemViewFactory; }
			set { _itemViewFactory = value; }
		}

		/// <summary>
		/// A change pushes the new size to the scroll panel and recomputes the visible bounds at
		/// once, before the rebuild is queued.
		/// </summary>
		public float ContentTotalWidth
		{
			get { return _contentTotalWidth; }
			set
			{
				if(_contentTotalWidth != value)
				{
					_contentTotalWidth = value;
					RefreshContentBounds();
					SetDirty();
				}
			}
		}

		public float ContentTotalHeight
		{
			get { return _contentTotalHeight; }
			set
			{
				if(_contentTotalHeight != value)
				{
					_contentTotalHeight = value;
					RefreshContentBounds();
					SetDirty();
				}
			}
		}

		public float ContentWidth => _contentWidth;
		public float ContentHeight => _contentHeight;

		public float ZoomScale => _scrollPanel.ZoomScale;
		public IReadOnlyList<IMgBoardItem> Items => _items;

		/// <summary>
		/// Items that currently hold a spawned view; VisibleItems instead filters on IsVisible,
		/// which says nothing about clipping.
		/// </summary>
		public IEnumerable<IMgBoardItem> ActiveItems => _items.Where(x => x.View != null);
		public IEnumerable<IMgBoardItem> VisibleItems => _items.Where(x => x.IsVisible);
		public IObservableRx<IMgBoardItem> ItemRemovedStream => _itemRemovedStream;
		public IObservableRx<IMgBoardItem> ItemAddedStream => _itemAddedStream;

		public IObservableRx<IMgBoardItem> ViewAttachedStream => _viewAttachedStream;
		public IObservableRx<IMgBoardItem> ViewDetachedStream => _viewDetachedStream;
		string IMgElementBase.name
		{
			get { return name; }
			set { name = value; }
		}

		GameObject IMgElementBase.gameObject => gameObject;
		Transform IMgElementBase.transform => transform;

		bool IMgElementBase.enabled
		{
			get { return enabled; }
			set { enabled = value; }
		}

		Transform IMgCanvasElement.transform => transform;

		/// <summary>
		/// Zenject calls this on injection. The factory is built here because the template can be
		/// serialized before a UI factory exists. The method then validates the content panel and
		/// factory and follows the scroll panel's view rect, with the subscription tied to this
		/// component's lifetime through AddTo.
		/// </summary>
		[Zenject.Inject]
		public void Initialize(UiPrefabFactory.Factory uiFactoryFactory)
		{
			_uiFactoryFactory = uiFactoryFactory;
			UpdateItemViewFactory();

			if(_contentPanel == null)
			{
				throw Assert.CreateException("ContentPanel missing from " + GetType().Name + " '" + name + "'");
			}

			if(ItemViewFactory == null)
			{
				throw Assert.CreateException(MgItemViewFactoryUtil.MakeMissingItemViewFactoryErrorMessage(this, _itemViewTemplate));
			}

			RefreshContentBounds();

			if(_scrollPanel != null)
			{
				_scrollPanel.ViewRectChanged.Subscribe(_ => OnViewRectChanged()).AddTo(this);
			}
		}

		private void OnViewRectChanged()
		{
			RefreshContentBounds();
			SetDirty();
		}

		/// <summary>
		/// The flag is cleared even without a sort function; a function set later flags again
		/// through its setter. List.Sort is unstable, so items the comparison ranks equal may swap
		/// places.
		/// </summary>
		public void SortIfNecessary()
		{
			if(_sortDirty)
			{
				_sortDirty = false;

				if(_sortFunction != null)
				{
					_items.Sort(_sortFunction);
					UpdateItemIndices();
					SortViews();
				}
			}
		}

		void IMgBoard.AddItems<T>(IEnumerable<T> tags)
		{
			foreach (var tag in tags)
			{
				AddItem(tag);
			}
		}

		public IMgBoardItem AddItem()
		{
			return AddItem<object>(null);
		}

		/// <summary>
		/// The item is appended, so its index is simply the old count. It starts fully clipped and
		/// gets no view until a Rebuild clips it in and the next Update attaches one.
		/// </summary>
		public IMgBoardItem AddItem<T>(T tag)
		{
			var newItem = new ItemModel(tag, owner: this, index: _items.Count);
			_items.Add(newItem);
			_itemAddedStream.OnNext(newItem);
			MarkSortDirty();
			SetDirty();
			return newItem;
		}

		/// <summary>
		/// The index passed here is a placeholder; UpdateItemIndices renumbers every item after the
		/// insert. A position outside 0..Count makes List.Insert throw before any event is raised.
		/// </summary>
		public IMgBoardItem InsertItem<T>(int position, T tag)
		{
			var newItem = new ItemModel(tag, owner: this, index: 0);
			_items.Insert(position, newItem);
			UpdateItemIndices();
			_itemAddedStream.OnNext(newItem);
			MarkSortDirty();
			SetDirty();
			return newItem;
		}

		/// <summary>
		/// Linear search that returns the first item whose MainTag equals the tag. A null tag
		/// always yields null, so items added through AddItem() with no tag cannot be found this
		/// way.
		/// </summary>
		public IMgBoardItem FindItemByTag(object tag)
		{
			if(tag == null) return null;

			foreach (var item in _items)
			{
				if(Equals(item.Tags.MainTag, tag))
				{
					return item;
				}
			}

			return null;
		}

		public void RemoveItems<T>(IEnumerable<T> tags)
		{
			foreach (var tag in tags)
			{
				RemoveItem(tag);
			}
		}

		/// <summary>
		/// Iterates a copy because each Dispose removes its item from _items; the assert checks
		/// that nothing was left.
		/// </summary>
		public void ClearItems()
		{
			foreach (var item in _items.ToList())
			{
				item.Dispose();
			}

			Assert.That(_items.Count == 0);
		}

		/// <summary>
		/// Applies the results of the last Rebuild every frame; clip states and RectLocals are not
		/// recalculated here.
		/// </summary>
		protected void Update()
		{
			UpdateViews();
		}

		protected override void OnRectTransformDimensionsChange()
		{
			base.OnRectTransformDimensionsChange();
			SetDirty();
			RefreshContentBounds();
		}

		/// <summary>
		/// Items are cleared first, so their views are despawned while the board's factory still
		/// exists.
		/// </summary>
		protected override void OnDestroy()
		{
			ClearItems();

			if(_itemViewFactory != null)
			{
				_itemViewFactory.Dispose();
				_itemViewFactory = null;
			}

			base.OnDestroy();
		}

		/// <summary>
		/// Calls the registry directly rather than SetDirty, whose IsActive() guard would skip the
		/// registration.
		/// </summary>
		protected override void OnDisable()
		{
			MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(transform);
			base.OnDisable();
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			SetDirty();
		}

		private void MarkSortDirty()
		{
			_sortDirty = true;
			SetDirty();
		}

		/// <summary>
		/// Computes but does not spawn: sorts if flagged, then sets each item's clip state and
		/// RectLocals for Update to apply.
		/// </summary>
		void IMgCanvasElement.Rebuild(MgCanvasUpdate executing)
		{
			SortIfNecessary();

			foreach (var item in _items)
			{
				UpdateItem(item);
			}
		}

		void IMgCanvasElement.LayoutComplete()
		{
		}

		private void UpdateItemIndices()
		{
			for (var index = 0; index < _items.Count; index++)
			{
				_items[index].Index = index;
			}
		}

		/// <summary>
		/// Sibling order is the reverse of item order. For active indices 0, 2 and 5, item 5 gets
		/// sibling 0, item 2 gets 1 and item 0 gets 2, so lower indices are drawn later and appear
		/// on top.
		/// </summary>
		private void SortViews()
		{
			var items = ActiveItems.OrderBy(item => -item.Index).ToList();

			for (var index = 0; index < items.Count; index++)
			{
				var item = items[index];
				item.View.Root.transform.SetSiblingIndex(index);
			}
		}

		/// <summary>
		/// Acts only when IsActive() is true. It queues the scroll panel and its scrollbars so
		/// their layout and graphics pick up the new content size, then queues this board, whose
		/// Rebuild does the item work.
		/// </summary>
		private void SetDirty()
		{
			if(IsActive())
			{
				if(_scrollPanel != null)
				{
					if(_scrollPanel.transform != null)
					{
						MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(_scrollPanel.transform);
					}

					if(_scrollPanel.VerticalScrollbar != null)
					{
						MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(_scrollPanel.VerticalScrollbar.transform);
						CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(_scrollPanel.VerticalScrollbar);
					}

					if(_scrollPanel.HorizontalScrollbar != null)
					{
						MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(_scrollPanel.HorizontalScrollbar.transform);
						CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(_scrollPanel.HorizontalScrollbar);
					}
				}

				MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(transform);
			}
		}

		/// <summary>
		/// Needs both the template and the injected UI factory. If either is missing, the existing
		/// factory, possibly one assigned through ItemViewFactory, is left as is.
		/// </summary>
		private void UpdateItemViewFactory()
		{
			if(_itemViewTemplate == null)
			{
				return;
			}

			if(_uiFactoryFactory == null)
			{
				return;
			}

			var uiFactory = _uiFactoryFactory.Create(_itemViewTemplate.gameObject);
			_itemViewFactory = new MgBoardItemViewFactory(this, uiFactory);
		}

		/// <summary>
		/// Detaching runs as a separate first pass, so views of items that scrolled out go back to
		/// their factory before views are spawned for items that scrolled in.
		/// </summary>
		private void UpdateViews()
		{
			foreach (var item in _items)
			{
				if(item.IsClipped == MgBoardItemClippedStates.Fully && item.View != null)
				{
					item.DetachView();
				}
			}

			foreach (var item in _items)
			{
				if(item.IsClipped != MgBoardItemClippedStates.Fully)
				{
					if(item.View == null)
					{
						item.AttachView();
					}

					// RectLocals are reapplied each frame, so layout changes reach existing views
					// without reattaching them.
					item.View.Root.RectTransform.SetLocals(item.RectLocals);
				}
			}
		}

		/// <summary>
		/// Invisible items skip the clip test and keep their previous RectLocals; ForceRefresh
		/// calls this outside a Rebuild.
		/// </summary>
		private void UpdateItem(ItemModel item)
		{
			if(!item.IsVisible)
			{
				item.IsClipped = MgBoardItemClippedStates.Fully;
				return;
			}

			item.IsClipped = CalculateItemIsClipped(item);
			UpdateItemRectLocals(item);
		}

		/// <summary>
		/// Both spaces use y up, with items hanging down from LayoutTop. Take a view of 0..100 by
		/// 0..50: an item at left 90, width 20, top 40 and height 10 spans 90..110 by 30..40. It is
		/// neither fully inside nor past an edge, so it comes out Partially. The outside tests are
		/// strict, so an item that only touches the view edge also counts as Partially.
		/// </summary>
		private MgBoardItemClippedStates CalculateItemIsClipped(ItemModel item)
		{
			if(!item.IsVisible)
			{
				return MgBoardItemClippedStates.Fully;
			}

			// A negative size marks an item with no usable rect, so it never gets a view.
			if(item.LayoutWidth < 0f || item.LayoutHeight < 0f)
			{
				return MgBoardItemClippedStates.Fully;
			}

			var viewBoundsLeft = _contentLeft;
			var viewBoundsRight = _contentLeft + _contentWidth;
			var viewBoundsBottom = _contentBottom;
			var viewBoundsTop = _contentBottom + _contentHeight;

			var itemLeft = item.LayoutLeft;
			var itemRight = item.LayoutLeft + item.LayoutWidth;
			var itemTop = item.LayoutTop;
			var itemBottom = item.LayoutTop - item.LayoutHeight;

			if(Contains(itemLeft, viewBoundsLeft, viewBoundsRight) &&
			   Contains(itemRight, viewBoundsLeft, viewBoundsRight) &&
			   Contains(itemBottom, viewBoundsBottom, viewBoundsTop) &&
			   Contains(itemTop, viewBoundsBottom, viewBoundsTop))
			{
				return MgBoardItemClippedStates.None;
			}

			if(itemLeft > viewBoundsRight ||
			   itemRight < viewBoundsLeft ||
			   itemBottom > viewBoundsTop ||
			   itemTop < viewBoundsBottom)
			{
				return MgBoardItemClippedStates.Fully;
			}

			return MgBoardItemClippedStates.Partially;
		}

		private static bool Contains(float value, float min, float max)
		{
			return min <= value && value <= max;
		}

		/// <summary>
		/// Returns the origin point in board-size coordinates, with (0,0) at the bottom left; for
		/// example, TopCenter on a 1000 by 800 board gives (500, 800).
		/// </summary>
		private Vector2 GetBoardOrigin(Vector2 boardSize)
		{
			var left = boardSize.x;
			var top = boardSize.y;
			var center = new Vector2(left, top) / 2;

			var horiLeft = 0f;
			var horiRight = left;

			var vertTop = top;
			var vertBottom = 0f;

			switch(_boardOrigin)
			{
				case MgBoardOrigin.TopLeft:
				{
					return new Vector2(horiLeft, vertTop);
				}
				case MgBoardOrigin.TopCenter:
				{
					return new Vector2(center.x, vertTop);
				}
				case MgBoardOrigin.TopRight:
				{
					return new Vector2(horiRight, vertTop);
				}
				case MgBoardOrigin.MiddleLeft:
				{
					return new Vector2(horiLeft, center.y);
				}
				case MgBoardOrigin.MiddleCenter:
				{
					return new Vector2(center.x, center.y);
				}
				case MgBoardOrigin.MiddleRight:
				{
					return new Vector2(horiRight, center.y);
				}
				case MgBoardOrigin.BottomLeft:
				{
					return new Vector2(horiLeft, vertBottom);
				}
				case MgBoardOrigin.BottomCenter:
				{
					return new Vector2(center.x, vertBottom);
				}
				case MgBoardOrigin.BottomRight:
				{
					return new Vector2(horiRight, vertBottom);
				}
				default:
				{
					throw new InvalidOperationException($"Unsupported '{nameof(_boardOrigin)}': '{_boardOrigin}'");
				}
			}
		}

		/// <summary>
		/// Converts the scroll panel's view rect into item layout coordinates: divide by zoom, then
		/// shift by the origin. With a 1000 by 800 board, MiddleCenter origin (500, 400), zoom 2
		/// and a view rect at (0, 0) sized 200 by 100, the visible bounds become left -500, bottom
		/// -400, width 100 and height 50.
		/// </summary>
		private void RefreshContentBounds()
		{
			if(_scrollPanel != null)
			{
				var contentSize = new Vector2(_contentTotalWidth, _contentTotalHeight);
				_scrollPanel.ContentSize = contentSize;

				var zoomScale = _scrollPanel.ZoomScale;
				var viewRect = _scrollPanel.ViewRect;
				var boardOrigin = GetBoardOrigin(contentSize);
				var size = viewRect.size / zoomScale;
				var origin = (viewRect.min / zoomScale) - boardOrigin;

				_contentWidth = size.x;
				_contentHeight = size.y;
				_contentLeft = origin.x;
				_contentBottom = origin.y;
			}
		}

		/// <summary>
		/// Anchors every item at the panel point matching BoardOrigin, so AnchoredPosition is the
		/// item's layout left and top measured from that point.
		/// </summary>
		public RectLocals CalculateItemRectLocals(IMgBoardItem item)
		{
			var itemLocals = new RectLocals();

			var anchor = GetItemAnchor();

			itemLocals.AnchorMin.x = anchor.x;
			itemLocals.AnchorMax.x = anchor.x;
			itemLocals.AnchorMin.y = anchor.y;
			itemLocals.AnchorMax.y = anchor.y;

			// The default rects pivot point is in rectangles center.
			// We move it to the corner to simplify anchoring.

			itemLocals.Pivot.x = 0f;
			itemLocals.Pivot.y = 1f;

			itemLocals.SizeDelta.x = item.LayoutWidth;
			itemLocals.SizeDelta.y = item.LayoutHeight;
			itemLocals.AnchoredPosition.x = item.LayoutLeft;
			itemLocals.AnchoredPosition.y = item.LayoutTop;

			return itemLocals;
		}

		/// <summary>
		/// Example: a 1000 by 800 board with MiddleCenter origin gives the rect (-500, -400, 1000,
		/// 800).
		/// </summary>
		public Rect GetContentTotalBounds()
		{
			var totalSize = new Vector2(_contentTotalWidth, _contentTotalHeight);
			var totalSizeOrigin = GetBoardOrigin(totalSize);

			// In item layout coordinates, as RefreshContentBounds measures the view, the board's
			// bottom-left corner lies at minus the origin.
			var x = -totalSizeOrigin.x;
			var y = -totalSizeOrigin.y;
			var width = totalSize.x;
			var height = totalSize.y;

			return new Rect(x, y, width, height);
		}

		/// <summary>
		/// Returns the item in board-size coordinates, with the origin added back. With BottomLeft
		/// origin, an item at left 10, top 50 and height 20 gives left 10 and bottom 30.
		/// </summary>
		public Rect CalculateItemRect(IMgBoardItem item)
		{
			var itemLocals = CalculateItemRectLocals(item);

			var totalSize = new Vector2(_contentTotalWidth, _contentTotalHeight);
			var totalSizeOrigin = GetBoardOrigin(totalSize);

			var left = totalSizeOrigin.x + itemLocals.AnchoredPosition.x;
			// The anchored Y is the item's top edge above the origin and the item grows down from
			// it, so the bottom edge is that top less the height.
			var bottom = totalSizeOrigin.y + itemLocals.AnchoredPosition.y - itemLocals.SizeDelta.y;
			var width = itemLocals.SizeDelta.x;
			var height = itemLocals.SizeDelta.y;

			return new Rect(left, bottom, width, height);
		}

		/// <summary>
		/// Normalized anchor matching GetBoardOrigin's point for the same enum value, so anchoring
		/// and the visible bounds agree on where layout (0,0) lies.
		/// </summary>
		private Vector2 GetItemAnchor()
		{
			switch(_boardOrigin)
			{
				case MgBoardOrigin.TopLeft:
				{
					return new Vector2(0f, 1f);
				}
				case MgBoardOrigin.MiddleLeft:
				{
					return new Vector2(0f, 0.5f);
				}
				case MgBoardOrigin.BottomLeft:
				{
					return new Vector2(0f, 0f);
				}
				case MgBoardOrigin.TopCenter:
				{
					return new Vector2(0.5f, 1f);
				}
				case MgBoardOrigin.MiddleCenter:
				{
					return new Vector2(0.5f, 0.5f);
				}
				case MgBoardOrigin.BottomCenter:
				{
					return new Vector2(0.5f, 0f);
				}
				case MgBoardOrigin.TopRight:
				{
					return new Vector2(1f, 1f);
				}
				case MgBoardOrigin.MiddleRight:
				{
					return new Vector2(1f, 0.5f);
				}
				case MgBoardOrigin.BottomRight:
				{
					return new Vector2(1f, 0f);
				}
				default:
				{
					throw new InvalidOperationException($"Unsupported '{nameof(_boardOrigin)}' : '{_boardOrigin}'");
				}
			}
		}

		private void UpdateItemRectLocals(ItemModel item)
		{
			var rectLocals = CalculateItemRectLocals(item);
			item.RectLocals = rectLocals;
		}

		/// <summary>
		/// Per-item state owned by the board: layout rect, visibility, index and clip state, plus
		/// the view spawned for it while it is not fully clipped. Setters that change layout or
		/// visibility only mark the owner dirty; the board's Rebuild and Update do the rest.
		/// </summary>
		private class ItemModel : IMgBoardItem, IDisposableCollector
		{
			private readonly Subject<IMgBoardItem> _viewAttachedStream = new Subject<IMgBoardItem>();
			private readonly Subject<IMgBoardItem> _viewDetachedStream = new Subject<IMgBoardItem>();
			private readonly CompositeDisposable _disposables = new CompositeDisposable();
			private readonly MgBoard _owner;
			private readonly ReactiveProperty<int> _index;
			private readonly MgControlEvents _controlEvents;
			private float _layoutLeft;
			private float _layoutTop;
			private float _layoutWidth;
			private float _layoutHeight;
			private bool _isVisible;
			private bool _isInteractable;
			private MgBoardItemClippedStates _isClipped;
			private MgBoardItemView _view;
			private IMgBoardItemViewFactory _viewPopulator;
			private CompositeDisposable _viewDisposables;

			/// <summary>
			/// MainTag is the value FindItemByTag compares against.
			/// </summary>
			public MgTags Tags { get; } = new MgTags();

			public ItemModel(object tag, MgBoard owner, int index)
			{
				_controlEvents = new MgControlEvents(this);
				Tags.MainTag = tag;
				_owner = owner;
				_index = new ReactiveProperty<int>(index);
				SetDefaults();
			}

			public float LayoutLeft
			{
				get { return _layoutLeft; }
				set
				{
					if(_layoutLeft != value)
					{
						_layoutLeft = value;
						_owner.SetDirty();
					}
				}
			}

			public float LayoutTop
			{
				get { return _layoutTop; }
				set
				{
					if(_layoutTop != value)
					{
						_layoutTop = value;
						_owner.SetDirty();
					}
				}
			}

			public float LayoutWidth
			{
				get { return _layoutWidth; }
				set
				{
					if(_layoutWidth != value)
					{
						_layoutWidth = value;
						_owner.SetDirty();
					}
				}
			}

			public float LayoutHeight
			{
				get { return _layoutHeight; }
				set
				{
					if(_layoutHeight != value)
					{
						_layoutHeight = value;
						_owner.SetDirty();
					}
				}
			}

			public MgBoard Owner => _owner;
			public MgBoardItemView View => _view;
			public RectLocals RectLocals { get; set; }
			public IMgControlEvents Events => _controlEvents;
			/// <summary>
			/// Created on first use and cleared on each DetachView, so subscriptions added here
			/// last only as long as the current view.
			/// </summary>
			public CompositeDisposable ViewDisposables => _viewDisposables ?? (_viewDisposables = new CompositeDisposable());

			/// <summary>
			/// Kept in step with list position by the board's UpdateItemIndices; SortViews orders
			/// siblings by it.
			/// </summary>
			public int Index
			{
				get { return _index.Value; }
				set { _index.Value = value; }
			}

			public IObservableRx<IMgBoardItem> ViewAttachedStream => _viewAttachedStream;
			public IObservableRx<IMgBoardItem> ViewDetachedStream => _viewDetachedStream;

			public bool IsVisible
			{
				get { return _isVisible; }
				set
				{
					if(_isVisible != value)
					{
						_isVisible = value;
						_owner.SetDirty();
					}
				}
			}

			/// <summary>
			/// Marks nothing dirty; the board writes it in UpdateItem.
			/// </summary>
			public MgBoardItemClippedStates IsClipped
			{
				get { return _isClipped; }
				set { _isClipped = value; }
			}

			public bool IsInteractable
			{
				get { return _isInteractable; }
				set
				{
					if(_isInteractable != value)
					{
						_isInteractable = value;
						_owner.SetDirty();
					}
				}
			}

			/// <summary>
			/// A per-item factory overrides the board's; without either, reading this throws.
			/// Setting it marks the board dirty but does not replace an already attached view.
			/// </summary>
			public IMgBoardItemViewFactory ViewFactory
			{
				get
				{
					if(_viewPopulator != null)
					{
						return _viewPopulator;
					}

					if(_owner.ItemViewFactory == null)
					{
						throw Assert.CreateException("Missing item view populator in " + GetType().Name + " '"
							+ UnityExtensionMethods.GetFullTransformPath(_owner.transform) + "'");
					}

					return _owner.ItemViewFactory;
				}
				set
				{
					_viewPopulator = value;
					_owner.SetDirty();
				}
			}

			IMgBoard IMgBoardItem.Owner => Owner;

			/// <summary>
			/// Order matters here: the view gets its RectLocals before SortViews places it among
			/// its siblings, and the board-wide stream fires before the item's own.
			/// </summary>
			public void AttachView()
			{
				Assert.IsNull(_view);
				_view = ViewFactory.SpawnItemView();
				_view.Root.SetInteractable(true);
				_view.SetForwardEventsTo(_controlEvents);
				Assert.IsEqual(_view.RectTransform.parent, _owner.ContentPanel.transform);
				_view.RectTransform.SetLocals(RectLocals);
				_owner.SortViews();
				_owner._viewAttachedStream.OnNext(this);
				_viewAttachedStream.OnNext(this);
			}

			/// <summary>
			/// Reverses AttachView. View subscriptions are disposed first, and the item stream
			/// fires before the board stream while View is still set. _view is nulled before the
			/// view is despawned.
			/// </summary>
			public void DetachView()
			{
				Assert.IsNotNull(_view);
				_viewDisposables?.Clear();
				_viewDetachedStream.OnNext(this);
				_owner._viewDetachedStream.OnNext(this);
				_view.SetForwardEventsTo(null);
				var viewToDespawn = _view;
				_view = null;
				ViewFactory.DespawnItemView(viewToDespawn);
			}

			/// <summary>
			/// Removes the item from the board for good: detaches its view, disposes its
			/// subscriptions, raises ItemRemovedStream and renumbers the remaining items.
			/// </summary>
			public void Dispose()
			{
				if(View != null)
				{
					DetachView();
				}

				_viewDisposables?.Dispose();
				_disposables.Dispose();
				_owner._items.RemoveWithConfirm(this);
				_owner._itemRemovedStream.OnNext(this);
				_owner.UpdateItemIndices();
				_owner.MarkSortDirty();
				_owner.SetDirty();
			}

			public void AddDisposable(IDisposable disposable)
			{
				_disposables.Add(disposable);
			}

			public void ForceRefresh()
			{
				_owner.UpdateItem(this);
			}

			/// <summary>
			/// New items start fully clipped, so no view is spawned before the first clip
			/// calculation.
			/// </summary>
			private void SetDefaults()
			{
				_isClipped = MgBoardItemClippedStates.Fully;
				_isVisible = true;
				_isInteractable = true;
			}
		}
	}
}
