/*
 * Provides property editors that bind a view built by PropertyUiFactories to the IEditContext of
 * an EditProperty. They share a life cycle. OnSpawned builds the view and collects subscriptions
 * to the context's ValueChangeStream and to UI streams in a DisposeGroup. OnDespawned flushes
 * those subscriptions, despawns the view and clears the references so the instance can be spawned
 * again. When the context has no readable value (CanGetValue false), each editor shows a neutral
 * state. Edits are written inside BeginChange scopes. MultiCoordEditor nests a FloatPropertyEditor
 * over a converted float context, and EnumPropertyEditor fills DropdownPropertyEditor's
 * index-to-model mapping from enum values.
 */
using ModestTree;
using ModestTree.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ModestTree.Mellevo;
using ModestTree.Dalrelor;
using UnityEngine;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Edits a MultiCoord with a nested float editor for the number and two toggles for absolute or
    /// relative mode. Switching modes rescales the number by the parent size.
    /// </summary>
    public class MultiCoordEditor : PropertyEditorSimple
    {
        readonly View _view = new View();

        /// <summary>
        /// Optional; when it is null, switching the mode of an existing value only logs an error.
        /// </summary>
        readonly IPlayerTabDimensionsProvider _playerTabDimensionsProvider;
        readonly EditPropertySpawner _propertySpawner;
        readonly ContextSpawner _contextSpawner;
        readonly PropertyEditorSpawner _editorSpawner;
        readonly PropertyUiFactories _uiFactories;

        EditProperty _property;
        /// <summary>
        /// The nested editor and its property are created in OnSpawned and released in OnDespawned;
        /// Update forwards to the editor, so they must not be null while spawned.
        /// </summary>
        FloatPropertyEditor _valueEditor;
        EditProperty _valueProperty;

        DisposeGroup _subs = new DisposeGroup();

        public MultiCoordEditor(
            PropertyUiFactories uiFactories, PropertyEditorSpawner editorSpawner, ContextSpawner contextSpawner, EditPropertySpawner propertySpawner, 
            [InjectOptional] IPlayerTabDimensionsProvider playerTabDimensionsProvider)
        {
            _playerTabDimensionsProvider = playerTabDimensionsProvider;
            _propertySpawner = propertySpawner;
            _contextSpawner = contextSpawner;
            _editorSpawner = editorSpawner;
            _uiFactories = uiFactories;
        }

        public override void SetBackgroundColor(Color color)
        {
            _view.Background.color = color;
        }

        public override MgUiControl RootPanel
        {
            get
            {
                return _view.RootPanel;
            }
        }

        public override void OnSpawned(EditProperty property, Transform parent)
        {
            Assert.IsEqual(property.Context.ValueType, typeof(MultiCoord));
            Assert.IsNull(_valueProperty);
            Assert.IsNull(_valueEditor);
            Assert.That(_subs.IsEmpty);

            _property = property;

            _uiFactories.MultiCoord.Create(parent).PopulateView(_view);

            // Putting both toggles in one group on the root keeps them mutually exclusive.
            var group = _view.RootPanel.gameObject.GetOrAddComp<MgToggleGroup>();

            bool isReadOnly;
            // A missing ReadOnly hint leaves isReadOnly false.
            _property.Hints.TryGet("ReadOnly", out isReadOnly);

            _view.AbsoluteToggle.group = group;
            _view.RelativeToggle.group = group;

            // Wraps the MultiCoord context as a float context. Reading gives Value. Writing a
            // float keeps the current relative flag, or makes it absolute when no value is
            // readable. For example, typing 0.25 over a relative 0.5 yields MultiCoord(0.25,
            // true).
            var floatContext = _contextSpawner.SpawnConvertWrapper<MultiCoord, float>(
                _property.Context,
                (x) =>
                {
                    bool isRelative = _property.Context.CanGetValue ? _property.Context.GetValue<MultiCoord>().IsRelative : false;
                    return new MultiCoord(x, isRelative);
                },
                (v) => v.Value,
                isReadOnly);

            // For a property named "Width" the nested property is named "Width.Value"; _property
            // is passed as its parent.
            var propertyName = "{0}.Value".Fmt(_property.Name);
            _valueProperty = _propertySpawner.SpawnProperty(propertyName, propertyName, floatContext, _property);
            _valueEditor = _editorSpawner.SpawnEditorExplicit<FloatPropertyEditor>(_valueProperty, _view.Input.RectTransform);
            _valueEditor.RootPanel.RectTransform.FillToParent();

            // The toggles never flip themselves; isOn is set only from the context in
            // UpdateToggleStates, and clicks instead call SetToRelative or SetToAbsolute.
            _view.AbsoluteToggle.ToggleOnClick = false;
            _view.RelativeToggle.ToggleOnClick = false;

            // In read-only mode no click handlers are attached, so the toggles only display the
            // mode.
            if (!isReadOnly)
            {
                _view.RelativeToggle.MouseClickStream
                    .Subscribe(SetToRelative).AddTo(_subs);

                _view.AbsoluteToggle.MouseClickStream
                    .Subscribe(SetToAbsolute).AddTo(_subs);
            }

            _property.Context.ValueChangeStream
                .Subscribe(UpdateToggleStates).AddTo(_subs);

            // Initial sync, since ValueChangeStream only reports later changes.
            UpdateToggleStates();
        }

        void UpdateToggleStates()
        {
            if (_property.Context.CanGetValue)
            {
                var multiCoord = _property.Context.GetValue<MultiCoord>();
                _view.RelativeToggle.isOn = multiCoord.IsRelative;
                _view.AbsoluteToggle.isOn = multiCoord.IsAbsolute;
            }
            else
            {
                // With no readable value both toggles are shown off.
                _view.RelativeToggle.isOn = false;
                _view.AbsoluteToggle.isOn = false;
            }
        }

        /// <summary>
        /// Returns null when there is no provider or the provider cannot report dimensions. It
        /// returns the width for a MultiCoordHorizontal hint, and otherwise requires
        /// MultiCoordVertical and returns the height.
        /// </summary>
        float? TryGetParentSize()
        {
            float parentWidth, parentHeight;

            if (_playerTabDimensionsProvider == null || !_playerTabDimensionsProvider.TryGetPlayerTabDimensions(out parentWidth, out parentHeight))
            {
                return null;
            }

            if (_property.Hints.HasHint("MultiCoordHorizontal"))
            {
                return parentWidth;
            }

            Assert.That(_property.Hints.HasHint("MultiCoordVertical"));
            return parentHeight;
        }

        void SetToAbsolute()
        {
            // With no readable value there is nothing to convert, so the value is reset to
            // absolute 0.
            if (!_property.Context.CanGetValue)
            {
                using (_property.Context.BeginChange())
                {
                    _property.Context.Value = MultiCoord.Absolute(0.0f);
                }

                return;
            }

            var multiCoord = _property.Context.GetValue<MultiCoord>();

            if (multiCoord.IsAbsolute)
            {
                return;
            }

            var parentSize = TryGetParentSize();

            if (!parentSize.HasValue)
            {
                Log.Error("Unable to toggle absolute/relative setting - could not determine parent size");
                return;
            }

            // A relative 0.25 with a parent size of 800 becomes an absolute 200.
            var absValue = multiCoord.Value * parentSize.Value;

            using (_property.Context.BeginChange())
            {
                _property.Context.Value = MultiCoord.Absolute(absValue);
            }
        }

        void SetToRelative()
        {
            if (!_property.Context.CanGetValue)
            {
                using (_property.Context.BeginChange())
                {
                    _property.Context.Value = MultiCoord.Relative(0.0f);
                }

                return;
            }

            var multiCoord = _property.Context.GetValue<MultiCoord>();

            if (multiCoord.IsRelative)
            {
                return;
            }

            var parentSize = TryGetParentSize();

            if (!parentSize.HasValue)
            {
                Log.Error("Unable to toggle absolute/relative setting - could not determine parent size");
                return;
            }

            // An absolute 200 with a parent size of 800 becomes a relative 0.25.
            var relValue = multiCoord.Value / parentSize.Value;

            using (_property.Context.BeginChange())
            {
                _property.Context.Value = MultiCoord.Relative(relValue);
            }
        }

        public override void Update()
        {
            base.Update();
            // Forwards the per-frame update to the nested float editor, which this editor spawned.
            _valueEditor.Update();
        }

        public override void OnDespawned(Transform inactiveParent)
        {
            // Subscriptions are flushed first, then the nested editor is despawned before its
            // property is disposed, and the view goes back last.
            _subs.Flush();

            _valueEditor.Despawn();
            _valueEditor = null;

            _valueProperty.Dispose();
            _valueProperty = null;

            _uiFactories.MultiCoord.DespawnView(_view);
            _property = null;
        }

        public class View
        {
            [UiTagRoot]
            public MgUiControl RootPanel
            {
                get;
                private set;
            }

            [UiTag("Background")]
            public MgImage Background
            {
                get;
                private set;
            }

            [UiTag("tgl_Relative")]
            public MgToggle RelativeToggle
            {
                get;
                private set;
            }

            [UiTag("tgl_Absolute")]
            public MgToggle AbsoluteToggle
            {
                get;
                private set;
            }

            [UiTag("inp_Number")]
            public MgUiControl Input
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

    /// <summary>
    /// Edits a bool with a toggle, writing the new value into the context on each click.
    /// </summary>
    public class BooleanPropertyEditor : PropertyEditorSimple
    {
        readonly View _view = new View();
        readonly PropertyUiFactories _uiFactories;

        DisposeGroup _subscriptions = new DisposeGroup();

        EditProperty _property;
        /// <summary>
        /// Holds property.Context; it is non-null exactly between OnSpawned and OnDespawned, as
        /// both assert.
        /// </summary>
        IEditContext _context;

        public BooleanPropertyEditor(PropertyUiFactories uiFactories)
        {
            _uiFactories = uiFactories;
        }

        public override void SetBackgroundColor(Color color)
        {
            _view.Background.color = color;
        }

        public override MgUiControl RootPanel
        {
            get
            {
                return _view.RootPanel;
            }
        }

        public override void OnSpawned(EditProperty property, Transform parent)
        {
            Assert.IsNull(_context);
            Assert.That(_subscriptions.IsEmpty);

            _property = property;

            _uiFactories.Boolean.Create(parent).PopulateView(_view);

            // The toggle never flips itself. The click handler writes the context, and the context
            // change then sets isOn in OnValueChanged.
            _view.Toggle.ToggleOnClick = false;
            _view.MultiSelectCheckImage.gameObject.SetActive(false);

            _context = property.Context;

            // StartWith emits once at once, so the initial state is shown without waiting for a
            // change.
            _context.ValueChangeStream.StartWith(Unit.Default)
                .Subscribe(OnValueChanged).AddTo(_subscriptions);

            // Use OnMouseDown instead of ToggleOnClick to allow dragging inside scrollrect from the toggle
            _view.Toggle.MouseClickStream
                .Subscribe(OnUserClickedToggle).AddTo(_subscriptions);
        }

        void OnUserClickedToggle()
        {
            using (_context.BeginChange())
            {
                if (_context.CanGetValue)
                {
                    _context.Value = !_context.GetValue<bool>();
                }
                else
                {
                    // With no readable value, a click writes false.
                    _context.Value = false;
                }
            }
        }

        public override void OnDespawned(Transform inactiveParent)
        {
            _subscriptions.Flush();
            _uiFactories.Boolean.DespawnView(_view);

            Assert.IsNotNull(_context);
            _context = null;

            _property = null;
        }

        void OnValueChanged()
        {
            var valueExists = _context.CanGetValue;

            // With no readable value the multi image replaces the check, and the toggle is set on
            // so that image is visible.
            _view.MultiSelectCheckImage.gameObject.SetActive(!valueExists);
            _view.CheckImage.gameObject.SetActive(valueExists);

            if (valueExists)
            {
                _view.Toggle.isOn = _property.Context.GetValue<bool>();
            }
            else
            {
                _view.Toggle.isOn = true;
            }
        }

        public class View
        {
            [UiTagRoot]
            public MgUiControl RootPanel
            {
                get;
                private set;
            }

            [UiTag("check", "Content")]
            public MgImage CheckImage
            {
                get;
                private set;
            }

            [UiTag("multi", "Content")]
            public MgImage MultiSelectCheckImage
            {
                get;
                private set;
            }

            [UiTag("Content")]
            public MgToggle Toggle
            {
                get;
                private set;
            }

            [UiTag("Background")]
            public MgImage Background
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

            [UiTagRootSize]
            public Vector2 Size
            {
                get;
                private set;
            }
        }
    }

    /// <summary>
    /// Shows the context's value as read-only text and accepts no edits.
    /// </summary>
    public class DisplayOnlyPropertyEditor : PropertyEditorSimple
    {
        private readonly PropertyUiFactories _uiFactories;
        readonly View _view = new View();

        IEditContext _context;

        DisposeGroup _subscriptions = new DisposeGroup();

        /// <summary>
        /// Kept so OnDespawned returns the view to the same factory that created it.
        /// </summary>
        IUiFactory _uiFactory;

        public DisplayOnlyPropertyEditor(PropertyUiFactories uiFactories)
        {
            _uiFactories = uiFactories;
        }

        public override MgUiControl RootPanel
        {
            get
            {
                return _view.RootPanel;
            }
        }

        /// <summary>
        /// Intentionally empty: this editor ignores background colors.
        /// </summary>
        public override void SetBackgroundColor(Color color)
        {
        }

        public override void OnSpawned(EditProperty property, Transform parent)
        {
            Assert.IsNull(_context);
            Assert.That(_subscriptions.IsEmpty);

            _uiFactory = _uiFactories.ReadOnlyString;

            _uiFactory.Create(parent).PopulateView(_view);

            _context = property.Context;

            UpdateDisplayText();

            _context.ValueChangeStream
                .Subscribe(_ => UpdateDisplayText()).AddTo(_subscriptions);
        }

        public override void OnDespawned(Transform inactiveParent)
        {
            _subscriptions.Flush();
            _uiFactory.DespawnView(_view);

            Assert.IsNotNull(_context);
            _context = null;
        }

        void UpdateDisplayText()
        {
            if (_context.CanGetValue)
            {
                var value = _context.Value;

                // A null value shows as "null"; when no value is readable, "-" is shown.
                _view.Text.text = value == null ? "null" : value.ToString();
            }
            else
            {
                _view.Text.text = "-";
            }
        }

        public class View
        {
            [UiTagRoot]
            public MgUiControl RootPanel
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

            [UiTagRegistry]
            public UiObjectRegistry Registry
            {
                get;
                private set;
            }

            [UiTagRootSize]
            public Vector2 Size
            {
                get;
                private set;
            }
        }
    }

    public class DoublePropertyEditor : PrimitivePropertyEditor<double>
    {
        protected override string GetTextValueFromContextValue(double value)
        {
            // Some rounding so that 1.99999999 is parsed as 2 in the input fields
            value = Math.Round(value, 4);
            // Only the displayed text is rounded, not the context value; 3.14159265 shows as
            // 3.1416.
            return base.GetTextValueFromContextValue(value);
        }
    }

    /// <summary>
    /// Edits a value through a dropdown, keeping index-to-model and model-to-index maps that are
    /// rebuilt from Options.
    /// </summary>
    public class DropdownPropertyEditor : PropertyEditorSimple
    {
        protected PropertyUiFactories _uiFactories;

        protected readonly View _view = new View();
        protected readonly DisposeGroup _subscriptions = new DisposeGroup();

        protected Dictionary<int, object> _viewToModel = new Dictionary<int, object>();
        /// <summary>
        /// Rebuilt in UpdateContent. If one model appears at several indices, the last index wins.
        /// </summary>
        protected Dictionary<object, int> _modelToView = new Dictionary<object, int>();

        private OptionData[] _options;

        protected EditProperty _property;
        protected IEditContext _context;

        /// <summary>
        /// The setter rebuilds the dropdown at once, so it needs the context and view that
        /// OnSpawned sets.
        /// </summary>
        public OptionData[] Options
        {
            get { return _options; }
            set
            {
                _options = value;
                UpdateContent();
            }
        }

        public class OptionData
        {
            public object Model;
            public string DisplayName;
        }

        public override void SetBackgroundColor(Color color)
        {
            _view.Background.color = color;
        }

        public override MgUiControl RootPanel
        {
            get
            {
                return _view.RootPanel;
            }
        }

        /// <summary>
        /// Supplied by method injection, so subclasses such as EnumPropertyEditor get the factories
        /// without declaring a constructor.
        /// </summary>
        [Inject]
        public void Construct(PropertyUiFactories uiFactories)
        {
            _uiFactories = uiFactories;
        }

        public override void OnSpawned(EditProperty property, Transform parent)
        {
            Assert.IsNull(_context);
            Assert.That(_subscriptions.IsEmpty);

            _property = property;
            _context = property.Context;

            _uiFactories.Dropdown.Create(parent).PopulateView(_view);

            // Starts with no options; a subclass or a caller fills them through Options.
            _options = new OptionData[0];
            UpdateContent();
        }

        protected void UpdateContent()
        {
            // UpdateContent subscribes again on each call, so old subscriptions are flushed first
            // to avoid duplicate handlers.
            _subscriptions.Flush();

            _viewToModel.Clear();
            _modelToView.Clear();
            var options = new List<MgDropdown.OptionData>();

            for (int index = 0; index < _options.Length; index++)
            {
                Populate(index, _options[index].Model);
                options.Add(new MgDropdown.OptionData(_options[index].DisplayName));
            }

            _view.Dropdown.options = options;

            // StartWith selects the current value against the new mapping at once.
            _context.ValueChangeStream.StartWith(Unit.Default)
                .Subscribe(OnValueChanged).AddTo(_subscriptions);

            _view.Dropdown.SelectedItemChangeStream
                .Subscribe(x => OnUserChangedValue(x.Index)).AddTo(_subscriptions);
        }

        protected void Populate(int index, object value)
        {
            _viewToModel.Add(index, value);

            // With models [A, B, A], A maps to index 2 because later entries overwrite earlier
            // ones.
            if (_modelToView.ContainsKey(value))
            {
                _modelToView[value] = index;
            }
            else
            {
                _modelToView.Add(value, index);
            }
        }

        protected void OnUserChangedValue(int index)
        {
            // The context is written only while the dropdown's ModifiedStream holds true; other
            // selection changes are not pushed to the context.
            if (_view.Dropdown.ModifiedStream.Value)
            {
                using (_context.BeginChange())
                {
                    _context.Value = _viewToModel[index];
                }
            }
        }

        public override void OnDespawned(Transform inactiveParent)
        {
            _subscriptions.Flush();
            _uiFactories.Dropdown.DespawnView(_view);

            _modelToView.Clear();
            _viewToModel.Clear();

            Assert.IsNotNull(_context);
            _options = null;

            _context = null;
            _property = null;
        }

        protected void OnValueChanged()
        {
            // A null or unreadable value selects index 0 and shows "-". A value missing from the
            // map logs a warning and selects index 0.
            if (_context.CanGetValue && _context.Value != null)
            {
                if (_modelToView.ContainsKey(_context.Value))
                {
                    _view.Dropdown.value = _modelToView[_context.Value];
                }
                else
                {
                    Log.Warn("Value {0} is not found for {1}, reset to default value",_context.Value.ToString(), _property.Context.ValueType.Name);
                    _view.Dropdown.value = 0;
                }
            }
            else
            {
                _view.Dropdown.value = 0;
                // Set after the index so "-" replaces the caption of the first option.
                _view.Dropdown.captionText.text = "-";
            }
        }

        public class View
        {
            [UiTagRoot]
            public MgUiControl RootPanel
            {
                get;
                private set;
            }

            [UiTag("Content")]
            public MgDropdown Dropdown
            {
                get;
                private set;
            }

            [UiTag("Background")]
            public MgImage Background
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

            [UiTagRootSize]
            public Vector2 Size
            {
                get;
                private set;
            }
        }
    }

    /// <summary>
    /// Fills the dropdown with enum values, using the AvailableValues hint when it is given and
    /// every value of the enum type otherwise.
    /// </summary>
    public class EnumPropertyEditor : DropdownPropertyEditor
    {
        public override void OnSpawned(EditProperty property, Transform parent)
        {
            Assert.IsNull(_context);

            Assert.That(_subscriptions.IsEmpty);
            Assert.That(property.Context.ValueType.IsEnum);

            _property = property;
            _context = property.Context;

            _uiFactories.Dropdown.Create(parent).PopulateView(_view);

            var enumType = _context.ValueType;

            // If the hint is given, only the listed values become options, in hint order.
            var availableValues = _property.Hints.GetAll("AvailableValues").ToArray();
            if (availableValues == null || availableValues.Length == 0)
            {
                // Enum.GetValues returns the values ordered by their underlying numbers.
                availableValues = Enum.GetValues(enumType).Cast<object>().ToArray();
            }

            var options = new OptionData[availableValues.Length];
            for (int i = 0; i < availableValues.Length; i++)
            {
                options[i] = new OptionData() { Model = availableValues[i], DisplayName = GetEnumObjectsDisplayName(availableValues[i]) };
            }

            // Goes through the Options setter, which runs UpdateContent and creates the
            // subscriptions.
            Options = options;
        }

        /// <summary>
        /// Uses the "DisplayName" EditHintAttribute on the enum field when it is a non-empty
        /// string, and otherwise the prettified member name.
        /// </summary>
        private string GetEnumObjectsDisplayName(object enumObject)
        {
            Assert.That(_property.Context.ValueType.IsEnum);
            var enumType = _context.ValueType;

            var name = Enum.GetName(enumType, enumObject);
            // FirstOrDefault gives null when no attribute matches, and "as string" gives null for
            // a non-string value; either case falls back to the prettified name.
            var displayName = enumType.GetField(name).GetCustomAttributes<EditHintAttribute>()
                .Where(x => x.Key == "DisplayName")
                .FirstOrDefault()?.Value as string;

            displayName = string.IsNullOrEmpty(displayName) ? StringUtil.PrettifyId(name) : displayName;
            return displayName;
        }
    }
}
