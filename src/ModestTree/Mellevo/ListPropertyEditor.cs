/*
 * Edits a list-valued property as a collapsible block with a header, an item count, an add button
 * and one pooled row per element. OnSpawned builds the view, reads the element type from the
 * list's single generic argument, and subscribes to the property's value changes, sampled by a
 * tick that Update pushes. Each processed change rebuilds the ListInfos and reconciles the rows,
 * reusing rows whose values are unchanged. The ListInfos hold one list for a plain context, or one
 * per sub-context when the context is an AggregateContext. Move, remove and add never change a
 * list in place: they build a fresh List of the element type for each ListInfo and assign it back
 * inside one BeginChange scope. OnSpawned and OnDespawned must alternate, and the asserts at the
 * start of OnSpawned check that the previous despawn cleared everything.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class ListPropertyEditor : PropertyEditor
    {
        readonly CommonPropertiesSettings _settings;

        readonly ContextSpawner _contextSpawner;
        readonly UndoableFactory _undoFactory;
        readonly IUiFactory _uiFactory;
        readonly ListPropertyEditorRowController.Pool _rowPool;
        readonly PropertyCommonSettings _commonSettings;

        readonly DisposeGroup _subscriptions = new DisposeGroup();
        readonly List<ListPropertyEditorRowController> _rows = new List<ListPropertyEditorRowController>();
        readonly Subject<Unit> _highlightChangedSubject = new Subject<Unit>();
        readonly View _view = new View();
        /// <summary>
        /// Pushed at the end of each Update call; value changes are sampled by it, so any burst of
        /// changes between two ticks causes one row rebuild, not one per change.
        /// </summary>
        readonly Subject _tickStream = new Subject();
        /// <summary>
        /// Holds one entry for a plain context, or one per sub-context of an AggregateContext,
        /// where all lists must share one length to show rows.
        /// </summary>
        readonly List<ListInfo> _listInfos = new List<ListInfo>();

        EditProperty _property;
        /// <summary>
        /// The content indent the view had before OnSpawned overrode it; OnDespawned puts it back
        /// before handing the view back to the UI factory.
        /// </summary>
        float _oldContentIndent;
        bool _isMouseOver;
        /// <summary>
        /// The row color last passed in by AlternateHighlight, used for the header whenever the
        /// mouse is not over the toggle.
        /// </summary>
        bool _highlight;

        public ListPropertyEditor(
            PropertyCommonSettings commonSettings,
            ListPropertyEditorRowController.Pool rowPool,
            IUiFactory uiFactory,

            UndoableFactory undoFactory,
            ContextSpawner contextSpawner,
            CommonPropertiesSettings settings)
        {
            _settings = settings;
            _contextSpawner = contextSpawner;
            _undoFactory = undoFactory;
            _uiFactory = uiFactory;
            _rowPool = rowPool;
            _commonSettings = commonSettings;
        }

        public View ListView
        {
            get
            {
                return _view;
            }
        }

        public IEditContext ListPropertyContext
        {
            get
            {
                return _property.Context;
            }
        }

        public override MgUiControl RootPanel
        {
            get
            {
                return _view.RootPanel;
            }
        }

        public override IObservableRx<Unit> HighlightChanged
        {
            get
            {
                return _highlightChangedSubject;
            }
        }

        public Type ListElementType
        {
            get;
            private set;
        }

        public EditProperty ListProperty
        {
            get
            {
                return _property;
            }
        }

        /// <summary>
        /// Colors the header with the incoming value, then starts the rows on the opposite value so
        /// the first row differs from the header. Rows are only walked while the content is
        /// expanded, so a collapsed list passes on just the flipped value. The returned value is
        /// where the next editor should continue the alternation.
        /// </summary>
        public override bool AlternateHighlight(bool highlight)
        {
            _highlight = highlight;
            UpdateToggleColor();
            highlight = !highlight;

            if (_view.Content.gameObject.activeInHierarchy)
            {
                var lastRowColor = highlight;

                foreach (var row in _rows)
                {
                    highlight = row.AlternateHighlight(highlight, ref lastRowColor);
                }
            }

            return highlight;
        }

        void UpdateToggleColor()
        {
            // Hovering overrides the alternating row color, and leaving restores it from
            // _highlight.
            _view.HeaderBackground.color =
                    _isMouseOver ? _commonSettings.ToggleHighlight : _commonSettings.GetRowColor(_highlight);
        }

        /// <summary>
        /// Rows update before the tick is pushed, so a sampled value change is handled after the
        /// rows have run for this call.
        /// </summary>
        public override void Update()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                _rows[i].Update();
            }

            _tickStream.OnNext();
        }

        public void TriggerHighlightChanged()
        {
            _highlightChangedSubject.OnNext();
        }

        public override void OnSpawned(
            EditProperty property, Transform parent)
        {
            // These asserts catch a second OnSpawned without a matching OnDespawned, which would
            // leak subscriptions and mix two properties.
            Assert.That(_subscriptions.IsEmpty);
            Assert.IsNull(_property);
            Assert.IsNull(ListElementType);

            _property = property;

            _uiFactory.Create(parent).PopulateView(_view);

            // Saves the view's own indent, because the view is handed back to the factory on
            // despawn and the next user should see the original value.
            _oldContentIndent = _view.Content.Indent;
            _view.Content.Indent = _settings.IndentJump;

            var rectTransform = _view.RootPanel.RectTransform;
            rectTransform.pivot = new Vector2(0, 1);
            rectTransform.FillToParentHorizontal();

            _view.Text.text = property.Name;
            _view.Header.RectTransform.pivot = new Vector2(0, 1);
            // Each spawn starts expanded, whatever state the view had before.
            _view.Toggle.isOn = true;

            _view.Toggle.ValueChangeStream.Subscribe(OnToggleChanged).AddTo(_subscriptions);
            _view.Toggle.MouseEnterStream.Subscribe(OnToggleMouseEnter).AddTo(_subscriptions);
            _view.Toggle.MouseExitStream.Subscribe(OnToggleMouseExit).AddTo(_subscriptions);
            _view.Add.MouseClickStream.Subscribe(OnAddClicked).AddTo(_subscriptions);

            Assert.That(!property.Context.CanGetValue || property.Context.Value != null, "The default value for collection types should be the empty collection and not null!");
            var listType = property.Context.ValueType;
            Assert.That(listType.IsGenericType);
            Assert.IsEqual(listType.GenericArguments().Length, 1);
            // The element type is the only generic argument of the value's type; a List<string>
            // value gives string. It drives element creation and the type of every new list.
            ListElementType = listType.GenericArguments()[0];

            // Sample only forwards a change when the next tick arrives, and only the latest change
            // since the previous tick.
            _property.Context.ValueChangeStream.Sample(_tickStream).Subscribe(OnValueChanged).AddTo(_subscriptions);

            // Builds the rows and count right away, since the sampled stream gives nothing until a
            // change is followed by a tick.
            OnValueChanged();

            UpdateToggleColor();
        }

        void OnToggleMouseExit(MgMouseExitArgs args)
        {
            _isMouseOver = false;
            UpdateToggleColor();
        }

        void OnToggleMouseEnter(MgMouseEnterArgs args)
        {
            args.Use();

            _isMouseOver = true;
            UpdateToggleColor();
        }

        void UpdateListInfos()
        {
            _listInfos.Clear();

            if (ListPropertyContext is AggregateContext)
            {
                // An aggregate context cannot give one value for all selected objects, so its
                // sub-contexts are read one by one.
                Assert.That(!ListPropertyContext.CanGetValue);

                // Value itself cannot be used to get the value, so use the sub-contexts
                _listInfos.AddRange(((AggregateContext)ListPropertyContext).SubContexts.Select(CreateInfo));
            }
            else
            {
                _listInfos.Add(CreateInfo(ListPropertyContext));
            }
        }

        ListInfo CreateInfo(IEditContext listContext)
        {
            // Takes the list instance the context holds right now; edits never change it, they
            // assign a new list to the same context.
            return new ListInfo((IList)listContext.Value, listContext);
        }

        public IEditContext SpawnRowContext(int index)
        {
            // With a single list the row context is used directly. With several, each list's item
            // at this index gets its own context and these are combined into one aggregate row
            // context.
            if (_listInfos.Count == 1)
            {
                return CreateSubContextForListItem(_listInfos[0], index);
            }

            var commonLength = _listInfos[0].List.Count;
            Assert.That(_listInfos.All(x => x.List.Count == commonLength));
            return _contextSpawner.SpawnAggregate(_listInfos.Select(x => CreateSubContextForListItem(x, index)).ToList());
        }

        IEditContext CreateSubContextForListItem(ListInfo info, int index)
        {
            // For undoable elements the context wraps the element itself and uses the element
            // type's first generic argument as the edited type. Read-only follows the list
            // property.
            if (ListElementType.DerivesFrom<IUndoable>())
            {
                return _contextSpawner.SpawnForUndoable(
                    _property.Name, (IUndoable)info.List[index], _property.Context.IsReadOnly,
                    ListElementType.GetGenericArguments()[0], true);
            }

            Assert.That(!ListElementType.IsValueType, "TODO - does this work?");

            return _contextSpawner.SpawnForValue(
                ListElementType, info.List[index], false);
        }

        IList CreateEmptyList()
        {
            // The new list has the exact List of the element type, so assigning it back gives the
            // context a value of the same type it started with.
            return (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(ListElementType));
        }

        public void MoveElement(int index, int newIndex)
        {
            // Every list in a multi-selection is replaced within one BeginChange scope, which ends
            // when the using block disposes it.
            using (ListPropertyContext.BeginChange())
            {
                for (int i = 0; i < _listInfos.Count; i++)
                {
                    var oldList = _listInfos[i].List;
                    var newList = CreateEmptyList();

                    // newIndex is a position among the old indices; the moved item goes just
                    // before the item that was there. With [A,B,C,D], index 0 and newIndex 2, the
                    // loop skips A, adds B, then adds A before C, giving [B,A,C,D].
                    for (int ii = 0; ii < oldList.Count; ii++)
                    {
                        if (ii == newIndex)
                        {
                            newList.Add(oldList[index]);
                        }

                        if (ii == index)
                        {
                            continue;
                        }

                        newList.Add(oldList[ii]);
                    }

                    // The loop never reaches ii == Count, so moving to the end is handled here:
                    // index 0 with newIndex 4 on [A,B,C,D] gives [B,C,D,A].
                    if (newIndex == oldList.Count)
                    {
                        newList.Add(oldList[index]);
                    }

                    _listInfos[i].Context.Value = newList;
                }
            }
        }

        public void RemoveAt(int index)
        {
            using (ListPropertyContext.BeginChange())
            {
                for (int i = 0; i < _listInfos.Count; i++)
                {
                    var info = _listInfos[i];
                    var newList = CreateEmptyList();

                    // Copies every item except the one at index; an index outside the list leaves
                    // an unchanged copy.
                    for (int ii = 0; ii < info.List.Count; ii++)
                    {
                        if (ii == index)
                        {
                            continue;
                        }

                        newList.Add(info.List[ii]);
                    }

                    info.Context.Value = newList;
                }
            }

            // Row count changed, so editors above and below must redo their alternating colors.
            TriggerHighlightChanged();
        }

        void OnAddClicked(MgMouseClickArgs args)
        {
            using (ListPropertyContext.BeginChange())
            {
                for (int i = 0; i < _listInfos.Count; i++)
                {
                    var oldList = _listInfos[i].List;
                    var newList = CreateEmptyList();

                    // The existing items are copied first, so the new element always lands at the
                    // end.
                    foreach (var item in oldList)
                    {
                        newList.Add(item);
                    }

                    if (ListElementType.AllAttributes().OfType<SerializableAttribute>().Any())
                    {
                        // For [Serializable] types, we can via reflection so for now we simply use the default
                        // constructor to get the new added instance
                        // It's not really clear what the proper default constructor behaviour for these kind of
                        // classes should be so we just have to use reflection
                        // We could use FormatterServices here, but this means that all default initialization
                        // on the class won't happen, which might be needed
                        Assert.That(!ListElementType.IsValueType);
                        // Activator.CreateInstance needs a public parameterless constructor on the
                        // element type, and throws without one.
                        newList.Add(Activator.CreateInstance(ListElementType));
                    }
                    else
                    {
                        // For IUndoable objects and simple objects we can add in the constructed object directly

                        object createdObject;

                        if (ListElementType.IsGenericType && ListElementType.GetGenericTypeDefinition() == typeof(Undoable<>))
                        {
                            // An Undoable<T> element is built by the undo factory from T, so the
                            // new item is a fresh undoable object rather than null.
                            createdObject = _undoFactory.CreateUntyped(ListElementType.GetGenericArguments()[0]);
                        }
                        else
                        {
                            // The factory may supply a default for this type; if not, the type's
                            // own default value is used.
                            if (!_undoFactory.TryGetDefaultValue(ListElementType, out createdObject))
                            {
                                createdObject = ListElementType.GetDefaultValue();
                            }
                        }

                        newList.Add(createdObject);
                    }

                    _listInfos[i].Context.Value = newList;
                }
            }

            _highlightChangedSubject.OnNext();
            args.Use();
        }

        void OnToggleChanged()
        {
            // Collapsing hides the rows, and AlternateHighlight then skips them, so the colors of
            // the editors below must be recomputed.
            _view.Content.gameObject.SetActive(_view.Toggle.isOn);
            _highlightChangedSubject.OnNext();
        }

        public override void OnDespawned(Transform inactiveParent)
        {
            // Subscriptions go first so no toggle, add or value callback can run against a view
            // that is half torn down.
            _subscriptions.Flush();
            ClearRows();
            _listInfos.Clear();
            _isMouseOver = false;

            _view.Content.Indent = _oldContentIndent;

            _uiFactory.DespawnView(_view);

            _property = null;
            // Clearing these two lets the asserts in the next OnSpawned pass.
            ListElementType = null;
        }

        void ClearRows()
        {
            foreach (var row in _rows)
            {
                // Rows go back to the pool rather than being destroyed, so the next spawn can
                // reuse them.
                _rowPool.Despawn(row);
            }
            _rows.Clear();
        }

        void OnValueChanged()
        {
            UpdateListInfos();

            int? commonSize = _listInfos.Select(x => x.List.Count).Distinct().OnlyOrDefault();

            // The else branch covers a multi-selection with no single common item count: no rows
            // are shown, and the toggle and add button are hidden because one index would not mean
            // the same item in every list.
            if (commonSize.HasValue)
            {
                // With three items in every list this reads "3 Items".
                _view.Count.text = "{0} Items".Fmt(commonSize);

                // An empty list has nothing to expand, so its toggle is hidden.
                _view.Toggle.gameObject.SetActive(commonSize.Value > 0);

                UpdateRowsFromListInfo(commonSize.Value);

                _view.Add.gameObject.SetActive(true);
            }
            else
            {
                ClearRows();

                _view.Count.text = " - ";

                _view.Toggle.gameObject.SetActive(false);
                _view.Add.gameObject.SetActive(false);
            }

            TriggerHighlightChanged();
        }

        /// <summary>
        /// A linear scan, so the reconcile in UpdateRowsFromListInfo costs rows times items
        /// comparisons.
        /// </summary>
        ListPropertyEditorRowController TryGetMatchingRow(IEditContext context)
        {
            // Attempt to match the row with the current row for performance reasons
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];

                if (HasSameInstances(row.RowContext, context))
                {
                    return row;
                }
            }

            return null;
        }

        // This function is necessary when using multi-select because then both the rowContext and rows[index].RowContext
        // will be an AggregateContext, and the inner sub-contexts will be equal, but the aggregate context
        // itself won't be equal
        bool HasSameInstances(IEditContext context1, IEditContext context2)
        {
            var aggregate1 = context1 as AggregateContext;
            var aggregate2 = context2 as AggregateContext;

            if (aggregate1 != null)
            {
                if (aggregate2 == null || aggregate2.SubContexts.Count != aggregate1.SubContexts.Count)
                {
                    return false;
                }

                for (int i = 0; i < aggregate1.SubContexts.Count; i++)
                {
                    if (aggregate1.SubContexts[i].Value != aggregate2.SubContexts[i].Value)
                    {
                        return false;
                    }
                }

                return true;
            }

            // A plain context can only equal a non-aggregate context with the same Value; an
            // aggregate first argument never matches a plain second one.
            return context1.Value == context2.Value;
        }

        void UpdateRowsFromListInfo(int commonSize)
        {
            using (var temp = DisposeBlock.Spawn())
            {
                // This approach attempt to preserve row objects when possible, to retain some state in the row,
                // including the state of the sub-editor
                var newRowList = temp.Spawn(ListPool<ListPropertyEditorRowController>.Instance);

                // Builds a context for every index and keeps an existing row if it shows the same
                // instances. After removing B from [A,B,C], the rows for A and C are kept with
                // indices 0 and 1, and B's row is despawned.
                for (int i = 0; i < commonSize; i++)
                {
                    var rowContext = SpawnRowContext(i);

                    var newRow = TryGetMatchingRow(rowContext);

                    if (newRow != null)
                    {
                        // The fresh context is not needed when a row is reused, so it is disposed
                        // here; the row keeps its old context and sub-editor state.
                        rowContext.Dispose();
                        newRow.Index = i;
                        newRowList.Add(newRow);
                        // Removing the reused row from _rows stops it from matching a later index
                        // too, so a list holding the same instance twice gets two rows. It also
                        // keeps that row out of the despawn loop below.
                        _rows.RemoveWithConfirm(newRow);
                    }
                    else
                    {
                        newRowList.Add(_rowPool.Spawn(this, i, rowContext));
                    }
                }

                // Whatever is still in _rows matched no current element and goes back to the pool.
                for (int i = 0; i < _rows.Count; i++)
                {
                    _rowPool.Despawn(_rows[i]);
                }

                _rows.Clear();

                _rows.AddRange(newRowList);

                for (int i = 0; i < _rows.Count; i++)
                {
                    // Reused rows may have changed position, so the UI order is reset to match the
                    // list order.
                    _rows[i].RootPanel.transform.SetSiblingIndex(i);
                }
            }
        }

        /// <summary>
        /// Pairs a list with the context it was read from, so edits write each rebuilt list back to
        /// that context.
        /// </summary>
        public class ListInfo
        {
            public ListInfo(IList list, IEditContext context)
            {
                List = list;
                Context = context;
            }

            public IList List
            {
                get;
                private set;
            }

            public IEditContext Context
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Filled by PopulateView in OnSpawned. The tag attributes carry the element names the
        /// populated controls are matched to.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public MgUiControl RootPanel
            {
                get;
                set;
            }

            [UiTagRootSize]
            public Vector2 Size
            {
                get;
                private set;
            }

            [UiTag("pnl_Content")]
            public MgVerticalLayoutHandler Content
            {
                get;
                private set;
            }

            [UiTag("header")]
            public MgUiControl Header
            {
                get;
                private set;
            }

            [UiTag("img_Background")]
            public MgImage HeaderBackground
            {
                get;
                private set;
            }

            [UiTag("tgl_Title")]
            public MgToggle Toggle
            {
                get;
                private set;
            }

            [UiTag("btn_Add")]
            public MgButton Add
            {
                get;
                private set;
            }

            [UiTag("txt_Title")]
            public MgText Text
            {
                get;
                private set;
            }

            [UiTag("txt_Count")]
            public MgText Count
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
