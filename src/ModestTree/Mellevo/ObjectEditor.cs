/*
 * Builds the nested property list for a property whose value is an object. On spawn it creates a
 * vertical layout under the parent. On every change of the property's value it throws away and
 * rebuilds its content. Child properties are spawned from the current values, or a single
 * placeholder row is used when the values cannot all be read or share no common type. The children
 * are then grouped by Category hint, sorted, and turned into plain rows or category group
 * handlers. Highlight changes from every child editor are re-emitted, the property is forced
 * invisible when no child is visible, and ContentUpdatedStream fires after each rebuild.
 */
using UniRx;
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using ModestTree.Dalrelor;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Zenject;

#pragma warning disable 649

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Used as the key for grouping children into categories. No equality override exists, so keys
    /// compare by reference, and ObjectEditor caches one instance per name in _groups during a
    /// rebuild.
    /// </summary>
    public class PropertyCategoryInfo
    {
        public readonly string Name;
        public readonly int? SortOrder;
        public readonly bool OpenByDefault;

        public PropertyCategoryInfo(string name, int? sortOrder, bool openByDefault)
        {
            Name = name;
            SortOrder = sortOrder;
            OpenByDefault = openByDefault;
        }
    }

    // Responsible for the logic for viewing/editing a single object
    public class ObjectEditor : PropertyEditor
    {
        readonly ContextSpawner _contextSpawner;
        readonly EditPropertySpawner _editPropertySpawner;
        readonly PropertyEditorSpawner _editorSpawner;
        readonly CommonPropertiesSettings _settings;
        readonly PropertyUiFactories _uiFactories;
        readonly UiGenericControlFactory _controlFactories;
        readonly ObjectEditorCategoryGroupHandler.Pool _categoryHandlerPool;
        readonly CommonPropertyEditorHandler.Pool _rowHandlerPool;

        EditProperty _objectProperty;
        MgUiControl _rootPanel;
        IUiRegistry _uiReg;

        MgVerticalLayoutHandler _verticalLayout;
        /// <summary>
        /// The layout's original indent, restored in OnDespawned before the layout is handed back
        /// to the factory.
        /// </summary>
        float _initialIndent;

        EditProperty.VisibilityController _visibilityController;

        /// <summary>
        /// Sort order for properties without a SortOrder hint. A property hinted 5 comes before
        /// unhinted ones, and one hinted 2000 comes after them.
        /// </summary>
        const int DefaultSortOrder = 1000;
        /// <summary>
        /// Category given to properties without a Category hint; it sorts last unless a
        /// CategorySortOrder hint names it.
        /// </summary>
        const string OtherCategoryTitle = "Uncategorized";

        readonly Dictionary<string, PropertyCategoryInfo> _groups =
            new Dictionary<string, PropertyCategoryInfo>();

        readonly List<ObjectEditorCategoryGroupHandler> _categoryHandlers = new List<ObjectEditorCategoryGroupHandler>();
        readonly List<CommonPropertyEditorHandler> _rowHandlers = new List<CommonPropertyEditorHandler>();
        /// <summary>
        /// Lives from OnSpawned to OnDespawned and holds the value-change subscription that
        /// triggers rebuilds.
        /// </summary>
        readonly DisposeGroup _spawnSubscriptions = new DisposeGroup();

        /// <summary>
        /// Holds only the current build's subscriptions and is flushed on every ClearContent.
        /// </summary>
        readonly DisposeGroup _contentSubscriptions = new DisposeGroup();

        // Maps categories to an order
        readonly Dictionary<string, int> _categorySortOrder = new Dictionary<string, int>();

        readonly Subject<Unit> _highlightChangeStream = new Subject<Unit>();
        readonly Subject<Unit> _contentUpdatedStream = new Subject<Unit>();

        public ObjectEditor(
            ObjectEditorCategoryGroupHandler.Pool categoryHandlerPool,
            CommonPropertyEditorHandler.Pool rowHandlerPool,
            UiGenericControlFactory controlFactories,
            PropertyUiFactories uiFactories,
            CommonPropertiesSettings settings,
            PropertyEditorSpawner editorSpawner,
            EditPropertySpawner editPropertySpawner,
            ContextSpawner contextSpawner)
        {
            _contextSpawner = contextSpawner;
            _editPropertySpawner = editPropertySpawner;
            _editorSpawner = editorSpawner;
            _settings = settings;
            _uiFactories = uiFactories;
            _controlFactories = controlFactories;
            _categoryHandlerPool = categoryHandlerPool;
            _rowHandlerPool = rowHandlerPool;
        }

        public static class Hints
        {
            public static string EnableIndent = "EnableIndent";
        }

        public IReadOnlyList<ObjectEditorCategoryGroupHandler> CategoryHandlers
        {
            get { return _categoryHandlers; }
        }

        /// <summary>
        /// Uncategorized rows come first, then each category handler's rows in handler order. The
        /// sequence is lazy, so it reflects the content at the time it is enumerated.
        /// </summary>
        public IEnumerable<CommonPropertyEditorHandler> AllPropertyRows
        {
            get
            {
                return _rowHandlers.Concat(
                    _categoryHandlers.SelectMany(x => x.RowHandlers));
            }
        }

        public IReadOnlyList<CommonPropertyEditorHandler> UncategorizedRows
        {
            get
            {
                return _rowHandlers;
            }
        }

        public IEnumerable<PropertyEditor> AllEditors
        {
            get
            {
                return AllPropertyRows.Select(x => x.Editor);
            }
        }

        public IObservableRx<Unit> ContentUpdatedStream
        {
            get { return _contentUpdatedStream; }
        }

        public override MgUiControl RootPanel
        {
            get { return _rootPanel; }
        }

        public override IObservableRx<Unit> HighlightChanged
        {
            get { return _highlightChangeStream; }
        }

        public override void Update()
        {
            for (int i = 0; i < _rowHandlers.Count; i++)
            {
                _rowHandlers[i].Update();
            }

            for (int i = 0; i < _categoryHandlers.Count; i++)
            {
                _categoryHandlers[i].Update();
            }
        }

        public override void OnSpawned(EditProperty property, Transform parent)
        {
            Assert.IsNull(_objectProperty);
            Assert.IsNull(_rootPanel);
            Assert.IsNull(_uiReg);
            Assert.IsNull(_verticalLayout);
            Assert.IsNull(_visibilityController);

            _objectProperty = property;

            _uiReg = _controlFactories.VerticalLayoutGroup.Create(parent);

            _verticalLayout = _uiReg.GetRoot<MgVerticalLayoutHandler>();

            _initialIndent = _verticalLayout.Indent;

            // Indent is on unless the EnableIndent hint is false; it then uses the settings'
            // IndentJump, otherwise 0.
            if (_objectProperty.Hints.Get(Hints.EnableIndent, true))
            {
                _verticalLayout.Indent = _settings.IndentJump;
            }
            else
            {
                _verticalLayout.Indent = 0;
            }

            _rootPanel = _uiReg.GetRoot<MgUiControl>();
            _rootPanel.RectTransform.anchoredPosition = Vector2.zero;

            _rootPanel.RectTransform.FillToParentHorizontal();

            // Any change to the object value rebuilds the entire content.
            property.Context.ValueChangeStream.Subscribe(_ => RefreshContent()).AddTo(_spawnSubscriptions);

            // The controller must exist before RefreshContent, because ClearContent and the
            // visibility handling set its ForceInvisible.
            _visibilityController = property.AddVisibilityController();

            RefreshContent();
        }

        /// <summary>
        /// Reads (category, order) pairs from the CategorySortOrder hints; a category named twice
        /// fails the assertion. It relies on ClearContent having emptied the map first.
        /// </summary>
        void InitPropertyCategories()
        {
            Assert.That(_categorySortOrder.Count == 0);

            foreach (var val in _objectProperty.Hints.GetAll<ValuePair<string, int>>("CategorySortOrder"))
            {
                Assert.That(!_categorySortOrder.ContainsKey(val.First), "Found multiple category sort orders for category '{0}'", val.First);
                _categorySortOrder.Add(val.First, val.Second);
            }

            // Uncategorized gets int.MaxValue, while named categories without an order sort as
            // int.MaxValue-1 in RefreshContent. For example, A (order 1), B (no order) and
            // Uncategorized sort as A, B, Uncategorized.
            if (!_categorySortOrder.ContainsKey(OtherCategoryTitle))
            {
                // Otherwise sort categories alphebetically
                _categorySortOrder.Add(OtherCategoryTitle, int.MaxValue);
            }
        }

        /// <summary>
        /// Shared by RefreshContent and OnDespawned. It drops all rows, category handlers, cached
        /// categories and child properties.
        /// </summary>
        void ClearContent()
        {
            _contentSubscriptions.Flush();

            for (int i = 0; i < _rowHandlers.Count; i++)
            {
                _rowHandlers[i].Despawn();
            }
            _rowHandlers.Clear();

            for (int i = 0; i < _categoryHandlers.Count; i++)
            {
                _categoryHandlerPool.Despawn(_categoryHandlers[i]);
            }
            _categoryHandlers.Clear();

            _groups.Clear();
            _categorySortOrder.Clear();

            _objectProperty.DespawnChildren();

            // Starts each build hidden; RefreshContent then either keeps it hidden when there are
            // no children or recomputes it from the children's visibility.
            _visibilityController.ForceInvisible = true;
        }

        /// <summary>
        /// Three outcomes. If not every value can be read, a single "-" child is added. If
        /// TryGetCommonType gives null, one child reads "None" when every value is null and "Mixed
        /// Types" otherwise. Otherwise children are spawned from the common type.
        /// </summary>
        void SpawnPropertyChildren()
        {
            if (!_objectProperty.Context.CanGetAllValues())
            {
                var context = _contextSpawner.SpawnForValue("-", true);
                _editPropertySpawner.SpawnProperty("", "", context, _objectProperty);
            }
            else
            {
                var values = _objectProperty.Context.GetAllValues();

                // The children from the previous build must already have been despawned by
                // ClearContent.
                Assert.That(_objectProperty.Children.Count == 0);

                var commonType = PropertiesUtil.TryGetCommonType(values);

                if (commonType == null)
                {
                    string text;
                    if (values.All(x => x == null))
                    {
                        text = "None";
                    }
                    else
                    {
                        text = "Mixed Types";
                    }

                    var context = _contextSpawner.SpawnForValue(text, true);

                    _editPropertySpawner.SpawnProperty("", "", context, _objectProperty);
                    return;
                }

                _editPropertySpawner.SpawnChildrenFromObjects(commonType, values, _objectProperty);
            }
        }

        /// <summary>
        /// The order matters. Children must exist before grouping, and InitPropertyCategories must
        /// run before grouping because GetCategoryInfo reads _categorySortOrder to set each
        /// category's SortOrder.
        /// </summary>
        void RefreshContent()
        {
            ClearContent();

            Assert.That(_contentSubscriptions.IsEmpty);
            Assert.That(_groups.Count == 0);
            Assert.That(_rowHandlers.Count == 0);
            Assert.That(_categoryHandlers.Count == 0);
            Assert.That(_categorySortOrder.Count == 0);

            SpawnPropertyChildren();

            InitPropertyCategories();

            var groups = GroupPropertiesIntoCategories();

            // With a single category, every child becomes a plain row sorted by SortOrder hint
            // then name, and a child is skipped when any of its Hidden hints is true.
            if (groups.Count == 1)
            {
                // If there's only 1 group then don't use category handlers
                foreach (var property in groups
                    .SelectMany(x => x)
                    .OrderBy(x => GetSortingOrder(x))
                    .ThenBy(x => x.Name))
                {
                    if (!property.Hints.GetAll<bool>("Hidden").Any(x => x))
                    {
                        _rowHandlers.Add(
                            _rowHandlerPool.Spawn(true, property, _rootPanel.transform));
                    }
                }
            }
            else
            {
                // Categories sort by their SortOrder, with unset ones counted as int.MaxValue-1,
                // and ties are broken by name.
                foreach (var group in groups
                    .Where(x => x.Key != null)
                    .OrderBy(x => x.Key.SortOrder.HasValue ? x.Key.SortOrder.Value : int.MaxValue-1)
                    .ThenBy(x => x.Key.Name))
                {
                    var nonHiddenChildren = group.OrderBy(x => GetSortingOrder(x))
                        .ThenBy(x => x.Name)
                        .ToList();

                    // A lookup grouping always has at least one element, so each category handler
                    // gets a non-empty list.
                    Assert.That(nonHiddenChildren.Count != 0);

                    var handler = _categoryHandlerPool.Spawn(group.Key, nonHiddenChildren, this);

                    _categoryHandlers.Add(handler);
                }
            }

            // Re-trigger our highlight change when the custom handlers do it
            Observable.Merge(
                AllEditors.Select(x => x.HighlightChanged))
                .Subscribe(_ => TriggerHighlightChanged()).AddTo(_contentSubscriptions);

            // With no children nothing can become visible, so the property stays hidden. Otherwise
            // StartWith(true) runs OnSubPropertyVisibleChanged at once to set the initial state.
            if (_objectProperty.Children.Count == 0)
            {
                _visibilityController.ForceInvisible = true;
            }
            else
            {
                Observable.Merge(_objectProperty.Children.Select(x => x.IsVisibleStream))
                    .StartWith(true)
                    .Subscribe(_ => OnSubPropertyVisibleChanged())
                    .AddTo(_contentSubscriptions);
            }

            // Fires only after rows, categories and subscriptions are all in place.
            _contentUpdatedStream.OnNext();
        }

        public void TriggerHighlightChanged()
        {
            _highlightChangeStream.OnNext();
        }

        /// <summary>
        /// The property is forced invisible only when every child is invisible. Any change in child
        /// visibility is also reported as a highlight change.
        /// </summary>
        void OnSubPropertyVisibleChanged()
        {
            _visibilityController.ForceInvisible =
                _objectProperty.Children.All(x => !x.IsVisible);

            TriggerHighlightChanged();
        }

        /// <summary>
        /// ClearContent runs while the visibility controller still exists, since it sets
        /// ForceInvisible. The indent is restored before the layout is returned to the factory.
        /// </summary>
        public override void OnDespawned(Transform inactiveRoot)
        {
            ClearContent();

            _spawnSubscriptions.Flush();

            _verticalLayout.Indent = _initialIndent;

            _visibilityController.Despawn();
            _visibilityController = null;

            _controlFactories.VerticalLayoutGroup.Despawn(_uiReg);

            _rootPanel = null;
            _objectProperty = null;
            _uiReg = null;
            _verticalLayout = null;
            _categorySortOrder.Clear();
        }

        /// <summary>
        /// Children whose categories have the same name share one group, because GetCategoryInfo
        /// hands back the cached instance for that name.
        /// </summary>
        ILookup<PropertyCategoryInfo, EditProperty> GroupPropertiesIntoCategories()
        {
            return _objectProperty.Children.ToLookup(GetCategoryInfo, x => x);
        }

        PropertyCategoryInfo GetCategoryInfo(EditProperty prop)
        {
            string catName;

            if (!prop.Hints.TryGet("Category", out catName))
            {
                catName = OtherCategoryTitle;
            }

            PropertyCategoryInfo info;
            if (!_groups.TryGetValue(catName, out info))
            {
                info = new PropertyCategoryInfo(catName, TryGetCategorySortOrder(catName), GetCategoryOpenByDefault(catName));
                _groups.Add(info.Name, info);
            }
            return info;
        }

        bool GetCategoryOpenByDefault(string catName)
        {
            // Categories are open BY DEFAULT so just check if it's marked as CategoryClosedByDefault, and mark
            // it as open if not
            return !_objectProperty.Hints.Contains("CategoryClosedByDefault", catName);
        }

        /// <summary>
        /// Gives null only for named categories without a CategorySortOrder hint, because
        /// InitPropertyCategories always adds an entry for the uncategorized title.
        /// </summary>
        int? TryGetCategorySortOrder(string catName)
        {
            int sortOrder;
            return _categorySortOrder.TryGetValue(catName, out sortOrder) ? sortOrder : null;
        }

        int GetSortingOrder(EditProperty prop)
        {
            int sortOrder;

            return prop.Hints.TryGet("SortOrder", out sortOrder) ? sortOrder : DefaultSortOrder;
        }

        public override bool AlternateHighlight(bool highlight)
        {
            // We don't do alternating backgrounds within the object editor, since each object is a child
            // of another one and then you get too many background colors
            // So just give the same background color as the parent to make the outline clear

            foreach (var editor in AllEditors)
            {
                // Each editor's returned flag is passed on to the next, so alternation continues
                // across plain rows and category rows alike.
                highlight = editor.AlternateHighlight(highlight);
            }

            return highlight;
        }
    }
}
