/*
 * A pooled list row that hosts one sub-editor for a single list item and handles removing that
 * item and reordering it by drag. The owning ListPropertyEditor spawns a row through Pool with
 * itself, the item's index and a context for that item. OnSpawned then builds the view under the
 * owner's content panel and spawns the sub-editor and its decorators. Remove clicks and drops on
 * another row of the same owner are sent back to the owner as RemoveAt and MoveElement, and the
 * owner rebuilds its rows on the next sampled tick. OnDespawned must undo every piece of state,
 * because OnSpawned asserts that the owner, subscriptions and decorators are empty.
 */
using System;
using UniRx;
using System.Linq;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;
using ModestTree.Util;
using System.Collections.Generic;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// One pooled row of a ListPropertyEditor. It hosts a sub-editor for one item and handles
    /// remove and drag-to-reorder.
    /// </summary>
    public class ListPropertyEditorRowController : IPoolable<ListPropertyEditor, int, IEditContext>
    {
        readonly EditPropertyDecoratorSpawner _propertyDecoratorSpawner;
        readonly EditPropertySpawner _editPropertySpawner;
        readonly CommonPropertiesSettings _settings;
        readonly EditProperty.Pool _propertyPool;
        readonly PropertyEditorSpawner _editorSpawner;
        readonly PropertyCommonSettings _commonSettings;
        readonly IUiFactory _uiFactory;

        /// <summary>
        /// Holds every subscription made in InitView and InitSubEditor. OnDespawned flushes it,
        /// which keeps the IsEmpty assert in the next OnSpawned true.
        /// </summary>
        readonly DisposeGroup _subscriptions = new DisposeGroup();
        readonly View _view = new View();
        readonly List<IEditPropertyDecorator> _decorators = new List<IEditPropertyDecorator>();

        /// <summary>
        /// Null while the row sits in the pool. OnSpawned asserts this before taking a new owner.
        /// </summary>
        ListPropertyEditor _owner;
        /// <summary>
        /// Marks the row where a drag began. The enter, exit and drop handlers ignore events unless
        /// it is set.
        /// </summary>
        bool _isDragging;
        /// <summary>
        /// Set on a target row by the dragging row. While it is set, the row's background uses
        /// ToggleHighlight instead of its stripe colour.
        /// </summary>
        bool _isDropRow;
        int _index;
        EditProperty _rowProperty;
        bool _highlight;
        /// <summary>
        /// The target row currently highlighted by this dragging row, kept so that OnDragExit can
        /// clear that row's highlight.
        /// </summary>
        ListPropertyEditorRowController _dropRow;
        PropertyEditor _subEditor;

        public ListPropertyEditorRowController(
            IUiFactory uiFactory,
            PropertyCommonSettings commonSettings,
            PropertyEditorSpawner editorSpawner,
            EditProperty.Pool propertyPool,
            CommonPropertiesSettings settings,
            EditPropertySpawner editPropertySpawner,
            EditPropertyDecoratorSpawner propertyDecoratorSpawner)
        {
            _propertyDecoratorSpawner = propertyDecoratorSpawner;
            _editPropertySpawner = editPropertySpawner;
            _settings = settings;
            _propertyPool = propertyPool;
            _editorSpawner = editorSpawner;
            _commonSettings = commonSettings;
            _uiFactory = uiFactory;
        }

        public MgUiControl RootPanel
        {
            get
            {
                return _view.RootPanel;
            }
        }

        /// <summary>
        /// For example, with highlight true and a ref value of false, the row background gets the
        /// true shade and the sub-editor starts from false. The ref then holds whatever shade the
        /// sub-editor hands on, and the next row gets false.
        /// </summary>
        public bool AlternateHighlight(bool highlight, ref bool subEditorLastHighlight)
        {
            _highlight = highlight;
            UpdateColors();
            // The sub-editor continues the shade chain across rows through the ref value, while
            // the row backgrounds strictly alternate.
            subEditorLastHighlight = _subEditor.AlternateHighlight(subEditorLastHighlight);
            return !highlight;
        }

        void UpdateColors()
        {
            // The drop-target highlight overrides the alternating stripe colour.
            _view.Background.color = _isDropRow ? _commonSettings.ToggleHighlight : _commonSettings.GetRowColor(_highlight);
        }

        public void Update()
        {
            _subEditor.Update();
        }

        public IEditContext RowContext
        {
            get
            {
                return _rowProperty.Context;
            }
        }

        /// <summary>
        /// The owner sets this when it reuses a matched row at a new position. Remove and drag read
        /// it to tell the owner which item to change.
        /// </summary>
        public int Index
        {
            get
            {
                return _index;
            }
            set
            {
                if (_index != value)
                {
                    _index = value;
                }
            }
        }

        void InitView()
        {
            // The view is created under the owner's content layout, so _owner must already be set.
            // OnSpawned sets it before calling this.
            _uiFactory.Create(_owner.ListView.Content.RectTransform).PopulateView(_view);

            // The tag lets a drop target be recognised as a row in TryGetNewIndex.
            _view.RootPanel.MainTag = this;

            var rectTransform = _view.RootPanel.RectTransform;
            rectTransform.pivot = new Vector2(0, 1);
            rectTransform.FillToParentHorizontal();

            _view.DragButton.DragSourceStartStream.Subscribe(OnDragStart).AddTo(_subscriptions);
            _view.DragButton.DragSourceEnterStream.Subscribe(OnDragEnter).AddTo(_subscriptions);
            _view.DragButton.DragSourceExitStream.Subscribe(OnDragExit).AddTo(_subscriptions);
            _view.DragButton.DragSourceDropStream.Subscribe(OnDragDrop).AddTo(_subscriptions);

            _view.Remove.MouseClickStream.Subscribe(OnRemoveClicked).AddTo(_subscriptions);

            // The fitter keeps a row at least 24 units tall, whatever height the sub-editor
            // reports.
            var sizeFitter = _view.RootPanel.gameObject.GetOrAddComp<MgChildSizeFitter>();
            sizeFitter.VerticalExpandMode = MgChildSizeFitter.VerticalExpandModes.HoldMin;
            sizeFitter.MinHeight = 24.0f;
        }

        public void OnSpawned(
            ListPropertyEditor owner,
            int index, IEditContext rowContext)
        {
            Assert.IsNull(_owner);
            Assert.That(_subscriptions.IsEmpty);
            Assert.That(_decorators.Count == 0);

            // Both InitView and InitSubEditor read _owner, so _owner and _index have to be
            // assigned before either is called.
            _owner = owner;
            _index = index;

            InitView();
            InitSubEditor(rowContext);
        }

        void InitSubEditor(IEditContext rowContext)
        {
            Assert.IsNull(_subEditor);
            Assert.IsNull(_rowProperty);

            // The property is empty-named and parented to the list property. Hints tagged
            // "CollectionItem" on the list are copied to each item.
            _rowProperty = _editPropertySpawner.SpawnProperty("", "", rowContext, _owner.ListProperty);

            // Indent is turned off for the item's own editor, so it adds none on top of the indent
            // already set on the list's content panel.
            _rowProperty.Hints.Add(ObjectEditor.Hints.EnableIndent, false);

            foreach (var pair in _owner.ListProperty.Hints.GetAll<ValuePair<string, object>>("CollectionItem"))
            {
                _rowProperty.Hints.Add(pair.First, pair.Second);
            }

            // The sub-editor is parented to this row's Content panel, and its root is then pinned
            // to the top-left and stretched horizontally.
            _subEditor = _editorSpawner.SpawnEditor(_rowProperty, _view.Content, false, true);
            var contentPanel = _subEditor.RootPanel.RectTransform;

            // Do not allow sub editors to set their padding different
            contentPanel.pivot = new Vector2(0, 1);
            contentPanel.anchoredPosition = Vector3.zero;
            contentPanel.FillToParentHorizontal();

            // A sub-editor that expands or collapses changes how the rows stripe, so the change is
            // passed up for the whole list to re-alternate.
            _subEditor.HighlightChanged.Subscribe(OnRowHighlightChanged).AddTo(_subscriptions);

            _propertyDecoratorSpawner.SpawnDecorators(
                _rowProperty, _subEditor, _decorators);

            // Padding is moved under the sub-editor's panel and moved back to Content on despawn,
            // so the pooled view is restored.
            _view.Padding.SetParent(contentPanel);
            _view.Padding.localPosition = Vector3.zero;
        }

        void OnRemoveClicked(MgMouseClickArgs args)
        {
            args.Use();
            // The row's current index is used. The owner rebuilds its rows on the next sampled
            // tick, so this row may then be reused at another index or despawned.
            _owner.RemoveAt(_index);
        }

        void OnDragDrop(MgDragDropArgs args)
        {
            // Only the row that started the drag reacts to drop events.
            if (!_isDragging)
            {
                return;
            }

            int newIndex;
            ListPropertyEditorRowController dropRow;
            // Only the computed index matters here. The drop row out value is ignored.
            if (TryGetNewIndex(args.DragDest, out newIndex, out dropRow))
            {
                args.Use();
                // For example, dragging row 2 onto row 0 gives newIndex 0, so [A,B,C] becomes
                // [C,A,B].
                _owner.MoveElement(_index, newIndex);
            }
        }

        bool TryGetNewIndex(IMgControl dragDest, out int newIndex, out ListPropertyEditorRowController dropRow)
        {
            // A null destination, or a control whose tag is not a row, yields false with newIndex
            // 0.
            if (dragDest != null && dragDest.MainTag is ListPropertyEditorRowController)
            {
                var dropTarget = (ListPropertyEditorRowController)dragDest.MainTag;

                // Only rows of the same list editor are valid drop targets. When dragging downward
                // the target index is increased by one, because MoveElement counts positions
                // before removal. For example, dragging row 0 onto row 2 yields 3, so the item
                // lands after the target.
                if (dropTarget != this && dropTarget._owner == _owner)
                {
                    if (dropTarget._index > _index)
                    {
                        newIndex = dropTarget._index + 1;
                    }
                    else
                    {
                        newIndex = dropTarget._index;
                    }

                    dropRow = dropTarget;
                    return true;
                }
            }

            dropRow = null;
            newIndex = 0;
            return false;
        }

        void OnDragExit(MgDragExitArgs args)
        {
            // Clears the highlight on the previous target, so the next OnDragEnter can assert that
            // no drop row is set.
            if (_isDragging && _dropRow != null)
            {
                _dropRow._isDropRow = false;
                _dropRow.UpdateColors();
                _dropRow = null;
            }
        }

        void OnDragEnter(MgDragEnterArgs args)
        {
            if (!_isDragging)
            {
                return;
            }

            int newIndex;
            ListPropertyEditorRowController dropTarget;
            if (TryGetNewIndex(args.DragDest, out newIndex, out dropTarget))
            {
                args.Use();
                // Enter and exit are expected to alternate, so at most one drop row is
                // highlighted.
                Assert.IsNull(_dropRow);
                _dropRow = dropTarget;
                dropTarget._isDropRow = true;
                dropTarget.UpdateColors();
            }
        }

        void OnDragStart(MgDragStartArgs args)
        {
            // Marks the drag as accepted, and it is this flag that lets the later enter, exit and
            // drop events on this row take effect.
            args.Use(null, MgDragAcceptMethods.All);
            _isDragging = true;
        }

        public void OnDespawned()
        {
            // Subscriptions are flushed first, so no drag, click or highlight handler can run
            // against a half-torn-down row.
            _subscriptions.Flush();

            // Decorators are despawned in reverse of their spawn order.
            for (int i = _decorators.Count - 1; i >= 0; i--)
            {
                _decorators[i].Despawn();
            }

            _decorators.Clear();

            // The sub-editor is despawned only after its decorators, which were spawned against
            // it.
            _subEditor.Despawn();
            _subEditor = null;

            _dropRow = null;

            _rowProperty.Dispose();
            _rowProperty = null;
            _index = 0;

            _view.RootPanel.MainTag = null;

            // Padding was moved under the sub-editor's panel in InitSubEditor. It is moved back
            // here so the pooled view keeps its original layout.
            _view.Padding.SetParent(_view.Content);

            // The view is despawned before _owner is cleared, matching InitView, which created it
            // under the owner's content.
            _uiFactory.DespawnView(_view);

            _owner = null;

            _isDragging = false;
        }

        /// <summary>
        /// Forwards sub-editor highlight changes to the owner, which raises its own
        /// HighlightChanged event.
        /// </summary>
        void OnRowHighlightChanged()
        {
            _owner.TriggerHighlightChanged();
        }

        /// <summary>
        /// Zenject's PoolableMemoryPool calls OnSpawned with the owner, index and context given to
        /// Spawn, and calls OnDespawned on Despawn.
        /// </summary>
        public class Pool : PoolableMemoryPool<ListPropertyEditor, int, IEditContext, ListPropertyEditorRowController>
        {
        }

        /// <summary>
        /// PopulateView fills these properties from the UI elements named by each tag.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public MgUiControl RootPanel
            {
                get;
                private set;
            }

            [UiTag("btn_Remove")]
            public MgButton Remove
            {
                get;
                private set;
            }

            [UiTag("btn_Drag")]
            public MgButton DragButton
            {
                get;
                private set;
            }

            [UiTag("img_Background")]
            public MgImage Background
            {
                get;
                private set;
            }

            [UiTag("pnl_Padding")]
            public RectTransform Padding
            {
                get;
                private set;
            }

            [UiTag("pnl_Content")]
            public RectTransform Content
            {
                get;
                private set;
            }

            [UiTagRegistry]
            public UiObjectRegistry Registry
            {
                get;
                private set;
            }
        }
    }
}
