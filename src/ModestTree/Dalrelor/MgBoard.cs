/*
 * Keeps an ordered list of item models, each holding a layout rectangle in board space, and gives
 * views only to items that overlap the region visible through a scroll panel. Any change to items,
 * origin, content size or the view rect goes through SetDirty, which registers the board and its
 * scroll panel parts for a canvas rebuild. The rebuild (IMgCanvasElement.Rebuild) sorts if needed,
 * recomputes each item's clip state and rect locals, then fires the layout streams. Update runs
 * every frame and uses those results: it detaches views of fully clipped items, then attaches and
 * positions views for the rest. Initialize must run through injection first, since it builds the
 * view factory and the first content bounds. ItemModel writes back into the board's list and
 * streams when disposed, and MgBoardItemViewFactory adapts a row-based view factory to board
 * items.
 */
using ModestTree.Dalrelor.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zenject;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace ModestTree.Dalrelor
{
	/// <summary>
	/// Logical group of items positioned on a scrollable board
	/// </summary>
	[DisallowMultipleComponent, AddComponentMenu("MGUI/Mg Board", 32)]
	public partial class MgBoard
		: MgControl
		, IMgBoard
		, IMgCanvasElement
	{
		// Fields
		private readonly List<ItemModel> _items = new List<ItemModel>();
		/// <summary>
		/// Both layout streams fire once at the end of every Rebuild, after each item's clip state
		/// and rect locals are updated.
		/// </summary>
		private readonly Subject _verticalLayoutUpdatedStream = new Subject();
		private readonly Subject _horizontalLayoutUpdatedStream = new Subject();
		/// <summary>
		/// Board-wide attach and detach streams, fired by ItemModel.AttachView and DetachView for
		/// any item; each item also has its own pair of streams.
		/// </summary>
		private readonly Subject<IMgBoardItem> _viewAttachedStream = new Subject<IMgBoardItem>();
		private readonly Subject<IMgBoardItem> _viewDetachedStream = new Subject<IMgBoardItem>();
		/// <summary>
		/// Fired by AddItem and InsertItem after the item is in the list, and by ItemModel.Dispose
		/// after it has been removed.
		/// </summary>
		private readonly Subject<IMgBoardItem> _itemAddedStream = new Subject<IMgBoardItem>();
		private readonly Subject<IMgBoardItem> _itemRemovedStream = new Subject<IMgBoardItem>();
		
		/// <summary>
		/// Required: Initialize throws if it is not assigned, and AttachView asserts that every
		/// spawned view is parented directly under it.
		/// </summary>
		[SerializeField] private RectTransform _contentPanel = null;
		/// <summary>
		/// Optional; while it is null RefreshContentBounds does nothing, so the visible content
		/// bounds keep their previous values, which start at zero.
		/// </summary>
		[SerializeField] private MgScrollPanel_v2 _scrollPanel = null;
		
		[SerializeField] private MgBoardOrigin _boardOrigin = MgBoardOrigin.TopLeft;
		[SerializeField] private GameObject _boardItemViewTemplate = null;

		/// <summary>
		/// Board size in unzoomed board units; it is pushed to the scroll panel as ContentSize and
		/// is the basis of the origin maths.
		/// </summary>
		[SerializeField] private float _contentTotalWidth = 0;
		[SerializeField] private float _contentTotalHeight = 0;

		private IUiBuilder _uiBuilder;
		
		private IMgBoardItemViewFactory _boardItemViewFactory = null;

		/// <summary>
		/// Set by MarkSortDirty and consumed exactly once by SortIfNecessary.
		/// </summary>
		private bool _sortDirty;
		private Comparison<IMgBoardItem> _sortFunction = null;

		/// <summary>
		/// Visible region in board space, measured from the board origin and without zoom;
		/// RefreshContentBounds computes it and CalculateItemIsClipped tests items against it.
		/// </summary>
		private float _contentLeft;
		private float _contentBottom;
		private float _contentWidth;
		private float _contentHeight;

		#region Properties

		public virtual int LayoutPriority => 0;

		public Comparison<IMgBoardItem> SortFunction
		{
			get { return _sortFunction;}
			// Assigning marks the sort dirty even when the same function is assigned again; the
			// sort itself waits for the next Rebuild.
			set
			{
				_sortFunction = value;
				MarkSortDirty();
			}
		}

		public IObservableRx<Unit> VerticalLayoutUpdatedStream => _verticalLayoutUpdatedStream;
		public IObservableRx<Unit> HorizontalLayoutUpdatedStream => _horizontalLayoutUpdatedStream;

		/// <summary>
		/// Rect transform used by board items; this field is assigned in the inspector
		/// </summary>
		public RectTransform ContentPanel => _contentPanel;

		/// <summary>
		/// Determines the origin of the of the board; this field is assigned in the inspector
		/// </summary>
		public MgBoardOrigin BoardOrigin
		{
			get { return _boardOrigin; }
			set
			{
				// Only a real change recomputes bounds, because moving the origin shifts where the
				// view rect falls in board coordinates.
				if (_boardOrigin != value)
				{
					_boardOrigin = value;
					RefreshContentBounds();
					SetDirty();
				}
			}
		}

		public GameObject BoardItemViewTemplate
		{
			get { return _boardItemViewTemplate; }
			// Rebuilds the factory from the template, replacing any factory assigned through
			// BoardItemViewFactory; before injection, or with a null template, the current factory
			// is kept.
			set
			{
				_boardItemViewTemplate = value;
				UpdateItemViewFactory();
			}
		}

		public IMgBoardItemViewFactory BoardItemViewFactory
		{
			get { return _boardItemViewFactory; }
			set
			{
				// A factory set here is overwritten if BoardItemViewTemplate is assigned later, or
				// if Initialize runs while a template is set.
				_boardItemViewFactory = value;
			}
		}

		/// <summary>
		/// Total content width
		/// Note that this is not the board width
		/// Most cases you can leave this at the default unless the user is expected to scroll left and right
		/// and you know the precise width of all items
		/// </summary>
		public float ContentTotalWidth
		{
			get { return _contentTotalWidth; }
			set
			{
				if (_contentTotalWidth != value)
				{
					_contentTotalWidth = value;
					RefreshContentBounds();
					SetDirty();
				}
			}
		}

		/// <summary>
		/// Total content height
		/// Note that this is not the board height
		/// Normally you want this to match board height so that the user cannot scroll up or down
		/// If your items are z-ordered or if you just want lots of space you can increase this number
		/// though
		/// </summary>
		public float ContentTotalHeight
		{
			get { return _contentTotalHeight; }
			set
			{
				if (_contentTotalHeight != value)
				{
					_contentTotalHeight = value;
					RefreshContentBounds();
					SetDirty();
				}
			}
		}

		/// <summary>
		/// The width of the visible board content after factoring in the zoom scale
		/// See property 'ContentTotalWidth' for more information
		/// This doesn't include padding around the item area
		/// </summary>
		public float ContentWidth => _contentWidth;

		/// <summary>
		/// The height of the visible board content after factoring in the zoom scale
		/// See property 'ContentTotalHeight' for more information
		/// This doesn't include padding around the item area
		/// </summary>
		public float ContentHeight => _contentHeight;

		public float ZoomScale => _scrollPanel.ZoomScale;

		public IReadOnlyList<IMgBoardItem> Items => _items;
		/// <summary>
		/// ActiveItems are the items that currently hold a view; VisibleItems go by the IsVisible
		/// flag alone, whatever their clip state.
		/// </summary>
		public IEnumerable<IMgBoardItem> ActiveItems => _items.Where(x => x.View != null);
		public IEnumerable<IMgBoardItem> VisibleItems => _items.Where(x => x.IsVisible);
		public IObservableRx<IMgBoardItem> ItemRemovedStream => _itemRemovedStream;
		public IObservableRx<IMgBoardItem> ItemAddedStream => _itemAddedStream;
		public IObservableRx<IMgBoardItem> ViewAttachedStream => _viewAttachedStream;
		public IObservableRx<IMgBoardItem> ViewDetachedStream => _viewDetachedStream;

		#endregion

		#region Construction, destruction

		/// <summary>
		/// Zenject method injection. It stores the builder first because UpdateItemViewFactory does
		/// nothing without it, then checks the content panel and computes the starting bounds.
		/// </summary>
		[Inject]
		public void Initialize(IUiBuilder uiBuilder)
		{
			_uiBuilder = uiBuilder;
			UpdateItemViewFactory();

			if (_contentPanel == null)
			{
				throw Assert.CreateException($"ContentPanel missing from {this.GetType().Name} '{name}'");
			}
			RefreshContentBounds();

			if (_scrollPanel != null)
			{
				// The subscription ends with this component through AddTo(this); each view rect
				// change recomputes bounds and schedules a rebuild.
				_scrollPanel.ViewRectChanged
					.Subscribe(OnViewRectChanged)
					.AddTo(this);
			}
		}

		private void OnViewRectChanged()
		{
			RefreshContentBounds();
			SetDirty();
		}

		/// <summary>
		/// Does nothing unless the sort is dirty, and clears the flag even without a sort function.
		/// A sort renumbers Index and then reorders sibling views; List.Sort is not stable, so
		/// items that compare equal may swap places.
		/// </summary>
		public void SortIfNecessary()
		{
			if (!_sortDirty) return;
			_sortDirty = false;

			if (_sortFunction != null)
			{
				_items.Sort(_sortFunction);
				UpdateItemIndices();
				SortViews();
			}
		}

		#endregion

		#region Public api

		/// <summary>
		/// Adds one item per tag, in order, and fires one added event for each.
		/// </summary>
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
		/// The new item's index is the count before the add, so no renumbering is needed: with
		/// three items it gets 3. It starts fully clipped with no view until the next Rebuild and
		/// Update, and a set sort function may move it then.
		/// </summary>
		public IMgBoardItem AddItem<T>(T tag)
		{
			var item = new ItemModel(tag, this, _items.Count);
			_items.Add(item);
			
			_itemAddedStream.OnNext(item);
			MarkSortDirty();
			SetDirty();
			return item;
		}

		/// <summary>
		/// Position must be in 0..Count or List.Insert throws. The index passed to the constructor
		/// is a placeholder that UpdateItemIndices replaces: inserting X at 1 into [A,B] gives
		/// [A,X,B] with indices 0,1,2.
		/// </summary>
		public IMgBoardItem InsertItem<T>(int position, T tag)
		{
			var item = new ItemModel(tag, this, 0);
			_items.Insert(position, item);
			UpdateItemIndices();
			
			_itemAddedStream.OnNext(item);
			MarkSortDirty();
			SetDirty();
			return item;
		}

		/// <summary>
		/// Matches with Equals, as RemoveItem does, so a boxed value type tag is found.
		/// </summary>
		public IMgBoardItem FindItemByTag(object tag)
		{
			if (tag == null) return null;
			
			foreach (var item in _items)
			{
				if (Equals(item.Tags.MainTag, tag))
				{
					return item;
				}
			}

			return null;
		}

		/// <summary>
		/// Each tag is passed to RemoveItem in order.
		/// </summary>
		public void RemoveItems<T>(IEnumerable<T> tags)
		{
			foreach (var tag in tags)
			{
				RemoveItem(tag);
			}
		}
		
		public void ClearItems()
		{
			// Iterates over a copy because each Dispose removes its item from _items; the assert
			// checks that every item removed itself.
			foreach (var item in _items.ToList())
			{
				item.Dispose();
			}
			Assert.That(_items.Count == 0);
		}

		#endregion

		#region Item View updates

		/// <summary>
		/// Views are reconciled each frame from the clip states computed at the last Rebuild, so
		/// view changes follow a rebuild rather than happening inside it.
		/// </summary>
		protected void Update()
		{
			UpdateViews();
		}

		#endregion

		#region MonoBehaviour Events

		protected override void OnRectTransformDimensionsChange()
		{
			base.OnRectTransformDimensionsChange();
			SetDirty();

			RefreshContentBounds();
		}

		protected override void OnDestroy()
		{
			// Disposes every item, which detaches its view and fires the removed stream, before
			// the base teardown runs.
			ClearItems();
			base.OnDestroy();
		}

		protected override void OnDisable()
		{
			// Registers directly instead of calling SetDirty, which only registers while
			// IsActive() is true.
			MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(transform);
			base.OnDisable();
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			SetDirty();
		}
		
		#endregion

		#region Misc internal

		/// <summary>
		/// The flag is read by SortIfNecessary, which runs at the start of the rebuild that
		/// SetDirty schedules.
		/// </summary>
		private void MarkSortDirty()
		{
			_sortDirty = true;
			SetDirty();
		}

		#endregion

		#region Build methods

		/// <summary>
		/// Sorting comes first so indices are final before clip states and rect locals are
		/// computed, and the streams fire last so listeners see the updated values.
		/// </summary>
		void IMgCanvasElement.Rebuild(MgCanvasUpdate executing)
		{
			SortIfNecessary();
			UpdateItems();
			_horizontalLayoutUpdatedStream.OnNext();
			_verticalLayoutUpdatedStream.OnNext();
		}

		void IMgCanvasElement.LayoutComplete() { }

		#endregion Build methods

		#region Misc internal methods

		/// <summary>
		/// Keeps each item's Index equal to its list position; this is needed after any insert,
		/// sort or removal.
		/// </summary>
		private void UpdateItemIndices()
		{
			for (var i = 0; i < _items.Count; i++)
			{
				_items[i].Index = i;
			}
		}

		/// <summary>
		/// Ordering by -Index makes the highest index sibling 0. With active indices 0, 2 and 5,
		/// item 5 becomes sibling 0, item 2 sibling 1 and item 0 sibling 2, so lower indices are
		/// drawn later and appear on top in Unity UI.
		/// </summary>
		private void SortViews()
		{
			var items = ActiveItems
				.OrderBy(item =>
				{
					return -item.Index;
				})
				.ToList();
			for (var i = 0; i < items.Count; i++)
			{
				items[i].View.Root.transform.SetSiblingIndex(i);
			}
		}
		
		/// <summary>
		/// Does nothing while inactive. Otherwise it queues the scroll panel and both scrollbars
		/// for layout and graphic rebuild, then the board itself, whose Rebuild runs the item pass.
		/// </summary>
		private void SetDirty()
		{
			if (IsActive())
			{
				if (_scrollPanel != null)
				{
					if (_scrollPanel.transform != null)
					{
						MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(_scrollPanel.transform);
					}

					if (_scrollPanel.VerticalScrollbar != null)
					{
						MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(_scrollPanel.VerticalScrollbar.transform);
						CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(_scrollPanel.VerticalScrollbar);
					}
					
					if (_scrollPanel.HorizontalScrollbar != null)
					{
						MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(_scrollPanel.HorizontalScrollbar.transform);
						CanvasUpdateRegistry.RegisterCanvasElementForGraphicRebuild(_scrollPanel.HorizontalScrollbar);
					}
				}
				
				MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(transform);
			}
		}

		private void UpdateItemViewFactory()
		{
			// Does nothing before injection; without a template the existing factory is kept.
			if (_uiBuilder == null) return;
			if (_boardItemViewTemplate != null)
			{
				var uiFactory = new UiFactoryPrefab(_uiBuilder, _boardItemViewTemplate);
				_boardItemViewFactory = new MgBoardItemViewFactory(this, uiFactory);
			}
		}
		
		/// <summary>
		/// All fully clipped views are detached before any are attached, so views are handed back
		/// to the factory before new ones are requested in the same frame.
		/// </summary>
		private void UpdateViews()
		{
			// Detach views outside the bounds in the content panel
			foreach (var item in _items)
			{
				if (item.IsClipped == MgBoardItemClippedStates.Fully && item.View != null)
				{
					item.DetachView();
				}
			}

			// Attach and update views inside the bounds in the content panel (including those partially
			// clipped)
			foreach (var item in _items)
			{
				// Don't create views for items that aren't visible
				if (item.IsClipped == MgBoardItemClippedStates.Fully)
				{
					continue;
				}

				// New views get a view here; after that, rect locals are reapplied every frame, so
				// layout changes reach views that are already attached.
				if (item.View == null)
				{
					item.AttachView();
				}
				
				item.View.Root.RectTransform.SetLocals(item.RectLocals);
			}
		}
		
		/// <summary>
		/// Hidden items are forced to Fully and their rect locals are left unchanged; visible items
		/// get a fresh clip state and rect locals.
		/// </summary>
		private void UpdateItems()
		{
			foreach (var item in _items)
			{
				if (!item.IsVisible)
				{
					item.IsClipped = MgBoardItemClippedStates.Fully;
					continue;
				}
				
				item.IsClipped = CalculateItemIsClipped(item);
				UpdateItemRectLocals(item);
			}
		}

		/// <summary>
		/// Intervals are closed. With content x in [0,100] and y in [-50,0], an item at left 90,
		/// top -10, size 20x10 spans x 90..110 and y -20..-10; its right edge is outside but it is
		/// not wholly outside, so the result is Partially.
		/// </summary>
		private MgBoardItemClippedStates CalculateItemIsClipped(ItemModel item)
		{
			if (!item.IsVisible)
			{
				return MgBoardItemClippedStates.Fully;
			}
			
			// Negative sizes are treated like hidden items and never get a view.
			if (item.LayoutWidth < 0f || item.LayoutHeight < 0f)
			{
				return MgBoardItemClippedStates.Fully;
			}
			
			var contentMin = _contentLeft;
			var contentMax = _contentLeft + _contentWidth;

			var contentBottom = _contentBottom;
			var contentTop = _contentBottom + _contentHeight;

			var itemMinX = item.LayoutLeft;
			var itemMaxX = item.LayoutLeft + item.LayoutWidth;
			var itemTop = item.LayoutTop;
			// The item extends downward from its top edge, which matches the pivot (0,1) set in
			// CalculateItemRectLocals.
			var itemBottom = item.LayoutTop - item.LayoutHeight;

			if (Contains(itemMinX, contentMin, contentMax)
				&& Contains(itemMaxX, contentMin, contentMax)
				&& Contains(itemBottom, contentBottom, contentTop)
				&& Contains(itemTop, contentBottom, contentTop))
			{
				return MgBoardItemClippedStates.None;
			}
			
			// The comparisons are strict, so an item whose edge exactly touches the content edge
			// from outside counts as Partially, not Fully.
			if (itemMinX > contentMax
				|| itemMaxX < contentMin
				|| itemBottom > contentTop
				|| itemTop < contentBottom)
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
		/// Returns the board origin measured from the bottom left corner of the board
		/// </summary>
		private Vector2 GetBoardOrigin(Vector2 boardSize)
		{
			var boardWidth = boardSize.x;
			var boardHeight = boardSize.y;
			
			var boardSize2 = new Vector2(boardWidth, boardHeight);
			var boardSizeHalf = boardSize2 / 2f;

			var left = 0;
			var right = boardWidth;
			var bottom = 0;
			var top = boardHeight;
			
			switch (_boardOrigin)
			{
				case MgBoardOrigin.TopLeft:
					return new Vector2(left, top);
				case MgBoardOrigin.TopCenter:
					return new Vector2(boardSizeHalf.x, top);
				case MgBoardOrigin.TopRight:
					return new Vector2(right, top);
				case MgBoardOrigin.MiddleLeft:
					return new Vector2(left, boardSizeHalf.y);
				case MgBoardOrigin.MiddleCenter:
					return new Vector2(boardSizeHalf.x, boardSizeHalf.y);
				case MgBoardOrigin.MiddleRight:
					return new Vector2(right, boardSizeHalf.y);
				case MgBoardOrigin.BottomLeft:
					return new Vector2(left, bottom);
				case MgBoardOrigin.BottomCenter:
					return new Vector2(boardSizeHalf.x, bottom);
				case MgBoardOrigin.BottomRight:
					return new Vector2(right, bottom);
				default:
					throw new InvalidOperationException(
						$"Unsupported '{nameof(_boardOrigin)}' : '{_boardOrigin}'");
			}
		}

		/// <summary>
		/// Example: a 400x300 TopLeft board has origin (0,300). A view rect with min (0,200), size
		/// (200,100) and zoom 2 gives content size (100,50) and bottom-left (0,100)-(0,300) =
		/// (0,-200), so the visible region is x 0..100 and y -200..-150.
		/// </summary>
		private void RefreshContentBounds()
		{
			if (_scrollPanel != null)
			{
				var boardSize = new Vector2(_contentTotalWidth, _contentTotalHeight);
				// The content size is pushed to the scroll panel on every refresh, before the view
				// rect is read.
				_scrollPanel.ContentSize = boardSize;
				
				var zoomScale = _scrollPanel.ZoomScale;
				var viewRect = _scrollPanel.ViewRect;
				
				var boardOrigin = GetBoardOrigin(boardSize);
				
				var contentSize = viewRect.size / zoomScale;
				var contentBottomLeft = viewRect.min / zoomScale - boardOrigin;

				_contentWidth = contentSize.x;
				_contentHeight = contentSize.y;
				_contentLeft = contentBottomLeft.x;
				_contentBottom = contentBottomLeft.y;
			}
		}
		
		/// <summary>
		/// Anchoring at the origin point of the parent with a top-left pivot makes the anchored
		/// position equal LayoutLeft and LayoutTop measured from the board origin.
		/// </summary>
		public RectLocals CalculateItemRectLocals(IMgBoardItem item)
		{
			var rectLocals = new RectLocals();
			
			var itemAnchor = GetItemAnchor();
			rectLocals.AnchorMin.x = itemAnchor.x;
			rectLocals.AnchorMax.x = itemAnchor.x;
			rectLocals.AnchorMin.y = itemAnchor.y;
			rectLocals.AnchorMax.y = itemAnchor.y;
			
			rectLocals.Pivot.x = 0;
			rectLocals.Pivot.y = 1;
			
			rectLocals.SizeDelta.x = item.LayoutWidth;
			rectLocals.SizeDelta.y = item.LayoutHeight;
			
			rectLocals.AnchoredPosition.x = item.LayoutLeft;
			rectLocals.AnchoredPosition.y = item.LayoutTop;
			
			return rectLocals;
		}

		/// <summary>
		/// Returns the total content area of the board, without zoom
		/// </summary>
		public Rect GetContentTotalBounds()
		{
			var boardSize = new Vector2(_contentTotalWidth, _contentTotalHeight);
			var boardOrigin = GetBoardOrigin(boardSize);

			var left = -boardOrigin.x;
			var bottom = -boardOrigin.y;
			
			return new Rect(left, bottom, boardSize.x, boardSize.y);
		}
		
		/// <summary>
		/// Returned rect is in board space
		/// </summary>
		public Rect CalculateItemRect(IMgBoardItem item)
		{
			var rectLocals = CalculateItemRectLocals(item);

			var boardSize = new Vector2(_contentTotalWidth, _contentTotalHeight);
			var boardOrigin = GetBoardOrigin(boardSize);
			
			var x = boardOrigin.x + rectLocals.AnchoredPosition.x;
			var y = boardOrigin.y + rectLocals.AnchoredPosition.y - rectLocals.SizeDelta.y;

			// This doesn't take zoom into account but zoom should only matter for viewing purposes
			var width = rectLocals.SizeDelta.x;
			var height = rectLocals.SizeDelta.y;
			
			return new Rect(x, y, width, height);
		}

		/// <summary>
		/// The same fractions of the parent as GetBoardOrigin, so a view's anchor point coincides
		/// with the board origin.
		/// </summary>
		private Vector2 GetItemAnchor()
		{
			switch (_boardOrigin)
			{
				case MgBoardOrigin.TopLeft:
					return new Vector2(0f, 1f);
				case MgBoardOrigin.MiddleLeft:
					return new Vector2(0f, 0.5f);
				case MgBoardOrigin.BottomLeft:
					return new Vector2(0f, 0f);
				case MgBoardOrigin.TopCenter:
					return new Vector2(0.5f, 1f);
				case MgBoardOrigin.MiddleCenter:
					return new Vector2(0.5f, 0.5f);
				case MgBoardOrigin.BottomCenter:
					return new Vector2(0.5f, 0f);
				case MgBoardOrigin.TopRight:
					return new Vector2(1f, 1f);
				case MgBoardOrigin.MiddleRight:
					return new Vector2(1f, 0.5f);
				case MgBoardOrigin.BottomRight:
					return new Vector2(1f, 0f);
				default:
					throw new InvalidOperationException(
						$"Unsupported '{nameof(_boardOrigin)}' : '{_boardOrigin}'");
			}
		}

		/// <summary>
		/// Caches the result on the item; AttachView and UpdateViews apply it to the view.
		/// </summary>
		private void UpdateItemRectLocals(ItemModel item)
		{
			var rectLocals = CalculateItemRectLocals(item);
			
			item.RectLocals = rectLocals;
		}
		
		#endregion

		#region Nested types (and items)
		
		/// <summary>
		/// Wraps the root control of a spawned UI registry; the constructor makes the root
		/// interactable.
		/// </summary>
		public class ItemView
			: IMgBoardItemView
		{
			private IMgControl _root;
			private IMgInputDispatcher _inputDispatcher;
			private IUiRegistry _registry;

			public IMgBoardItem Model { get; set; }
			public IMgControlEvents ForwardEventsTo
			{
				get
				{
					GetInputDispatcher();
					return _inputDispatcher.ForwardEventsTo;
				}
				set
				{
					GetInputDispatcher();
					_inputDispatcher.ForwardEventsTo = value;
				}
			}

			public IMgControl Root
			{
				get
				{
					Assert.IsNotNull(_root);
					return _root;
				}
				set { _root = value; }
			}
			
			public IUiRegistry Registry
			{
				get
				{
					Assert.IsNotNull(_registry);
					return _registry;
				}
				set { _registry = value; }
			}

			public ItemView(IUiRegistry registry)
			{
				_registry = registry;
				_root = registry.GetRoot<IMgControl>();
				_root.SetInteractable(true);
			}

			public T GetView<T>() where T : UiView
			{
				return UiView.GetView<T>(_root.gameObject);
			}
			
			/// <summary>
			/// Looks up the dispatcher on the root on first use and keeps it for later calls.
			/// </summary>
			private void GetInputDispatcher()
			{
				if (_inputDispatcher != null)
				{
					return;
				}
				_inputDispatcher = _root.GetComponent<IMgInputDispatcher>();
			}
		}
		
		/// <summary>
		/// Per-item state. Layout, visibility and interactability setters mark the owner dirty only
		/// when the value changes, and Dispose removes the item from its owner.
		/// </summary>
		internal class ItemModel
			: IMgBoardItem
		{
			private readonly MgBoard _owner;
			
			private readonly ReactiveProperty<int> _index;
			private readonly MgControlEvents _controlEvents;
			
			private readonly Subject<IMgBoardItem> _viewAttachedStream = new Subject<IMgBoardItem>();
			private readonly Subject<IMgBoardItem> _viewDetachedStream = new Subject<IMgBoardItem>();
			
			private readonly CompositeDisposable _disposables = new CompositeDisposable();

			
			private float _layoutLeft = 0f;
			private float _layoutTop = 0f;
			private float _layoutWidth = 0f;
			private float _layoutHeight = 0f;
			private bool _isVisible;
			private bool _isInteractable;
			private MgBoardItemClippedStates _isClipped;

			/// <summary>
			/// Per-item factory override; while it is null, ViewFactory falls back to the board's
			/// factory.
			/// </summary>
			private IMgBoardItemViewFactory _viewPopulator;

			/// <summary>
			/// Created lazily by ViewDisposables, cleared on every detach so per-view subscriptions
			/// end with the view, and disposed with the item.
			/// </summary>
			private CompositeDisposable _viewDisposables;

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
					if (_layoutLeft != value)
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
					if (_layoutTop != value)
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
					if (_layoutWidth != value)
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
					if (_layoutHeight != value)
					{
						_layoutHeight = value;
						_owner.SetDirty();
					}
				}
			}

			public MgBoard Owner => _owner;

			public ItemView View { get; set; }
			/// <summary>
			/// Written by the board's rebuild pass; it holds default values until the first Rebuild
			/// after the item is added.
			/// </summary>
			public RectLocals RectLocals { get; set; }

			public IMgControlEvents Events => _controlEvents;

			public CompositeDisposable ViewDisposables => _viewDisposables ?? (_viewDisposables = new CompositeDisposable());

			public int Index
			{
				get => _index.Value;
				set => _index.Value = value;
			}

			public IObservableRx<IMgBoardItem> ViewAttachedStream => _viewAttachedStream;
			public IObservableRx<IMgBoardItem> ViewDetachedStream => _viewDetachedStream;

			public bool IsVisible
			{
				get { return _isVisible; }
				set
				{
					if (_isVisible != value)
					{
						_isVisible = value;
						_owner.SetDirty();
					}
				}
			}

			/// <summary>
			/// Used to cull items that lie outside the visible content area
			/// </summary>
			public MgBoardItemClippedStates IsClipped
			{
				// The setter does not call SetDirty; the board's rebuild pass writes it.
				get { return _isClipped; }
				set { _isClipped = value; }
			}

			public bool IsInteractable
			{
				get { return _isInteractable; }
				set
				{
					if (_isInteractable != value)
					{
						_isInteractable = value;
						_owner.SetDirty();
					}
				}
			}

			/// <summary>
			/// Throws when there is neither an override nor a board factory, which first shows up
			/// on AttachView.
			/// </summary>
			public IMgBoardItemViewFactory ViewFactory
			{
				get
				{
					if (_viewPopulator != null)
					{
						return _viewPopulator;
					}
					if (_owner.BoardItemViewFactory == null)
					{
						throw Assert.CreateException(
							$"Missing item view populator in {this.GetType().Name} '{_owner.transform.GetFullTransformPath()}'");
					}
					return _owner.BoardItemViewFactory;
				}
				set
				{
					_viewPopulator = value;
					_owner.SetDirty();
				}
			}

			IMgBoard IMgBoardItem.Owner => Owner;
			IMgBoardItemView IMgBoardItem.View => View;

			/// <summary>
			/// Requires that no view is attached. The view gets its rect locals, model and event
			/// forwarding, then all sibling views are reordered, and the board stream fires before
			/// the item stream.
			/// </summary>
			public void AttachView()
			{
				Assert.IsNull(View);
				// The cast means any factory in use must return MgBoard.ItemView instances.
				View = (ItemView)ViewFactory.SpawnItemView();
				
				Assert.IsEqual(View.Root.transform.parent, _owner.ContentPanel.transform);

				View.Root.RectTransform.SetLocals(RectLocals);
				View.Model = this;
				View.ForwardEventsTo = _controlEvents;
				_owner.SortViews();
				
				_owner._viewAttachedStream.OnNext(this);
				_viewAttachedStream.OnNext(this);
			}

			public void DetachView()
			{
				// Per-view disposables are cleared before listeners are notified, and the view is
				// unlinked from this item before it goes back to the factory.
				Assert.IsNotNull(View);
				_viewDisposables?.Clear();
				
				// Need to hit item before board to allow item to unsubscribe and board to
				// re-establish
				_viewDetachedStream.OnNext(this);
				_owner._viewDetachedStream.OnNext(this);
				
				var view = View;
				View.ForwardEventsTo = null;
				View.Model = null;
				View = null;
				ViewFactory.DespawnItemView(view);
			}

			/// <summary>
			/// Detaches any view, disposes both disposable sets, removes the item from the owner's
			/// list, fires the removed stream and renumbers the remaining items.
			/// </summary>
			public void Dispose()
			{
				if (View != null)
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

			/// <summary>
			/// These live as long as the item, unlike ViewDisposables, which are cleared on each
			/// detach.
			/// </summary>
			public void AddDisposable(IDisposable disposable)
			{
				_disposables.Add(disposable);
			}

			/// <summary>
			/// New items start fully clipped, so no view is made until a rebuild computes their
			/// real clip state.
			/// </summary>
			private void SetDefaults()
			{
				_isClipped = MgBoardItemClippedStates.Fully;
				_isVisible = true;
				_isInteractable = true;
			}
		}
		
		#endregion

	}
	
	/// <summary>
	/// Adapts the row-based MgItemViewFactory to board items; spawned views are parented under the
	/// board's content panel transform, which is passed to the base.
	/// </summary>
	public class MgBoardItemViewFactory
		: MgItemViewFactory<IMgBoardItemView, IMgBoardItem>
		, IMgBoardItemViewFactory
	{
		public MgBoardItemViewFactory(IMgBoard list, IUiFactory uiFactory)
			: base(uiFactory, list.ContentPanel.transform)
		{ }

		public IMgBoardItemView SpawnItemView()
		{
			return SpawnRowView();
		}

		public void DespawnItemView(IMgBoardItemView view)
		{
			DespawnRowView(view);
		}

		public float GetItemViewHeight()
		{
			return GetRowViewHeight();
		}

		public float GetItemViewWidth()
		{
			return GetRowViewWidth();
		}

		protected override IMgControl GetRoot(IMgBoardItemView view)
		{
			return view.Root;
		}

		protected override IUiRegistry GetRegistry(IMgBoardItemView view)
		{
			return view.Registry;
		}

		/// <summary>
		/// Produces MgBoard.ItemView, the type that ItemModel.AttachView casts to.
		/// </summary>
		protected override IMgBoardItemView CreateRowView(IUiRegistry registry)
		{
			return new MgBoard.ItemView(registry);
		}
	}
}
