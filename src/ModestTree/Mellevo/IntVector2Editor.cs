/*
 * Edits an IntVector2 property as two integer fields. For each component it wraps the vector
 * context in a converting context that reads one component and writes back a whole vector with
 * that component replaced. It then spawns a sub-property over that context, with per-component
 * Min/Max hints taken from the vector's string hints, and an IntPropertyEditor in the X or Y
 * panel. The two arrays hold the sub-properties and editors by component index. They are filled in
 * OnSpawned, updated together, and emptied in OnDespawned so the instance can be spawned again.
 */
using System;
using System.Linq;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using System.Globalization;

namespace ModestTree.Mellevo
{
    public class IntVector2Editor : PropertyEditorSimple
    {
        readonly View _view = new View();

        /// <summary>
        /// Slot 0 is X and slot 1 is Y; OnSpawned asserts that every slot is null.
        /// </summary>
        readonly EditProperty[] _subProperties = new EditProperty[2];
        readonly PrimitivePropertyEditor<int>[] _subEditors = new PrimitivePropertyEditor<int>[2];

        readonly EditPropertySpawner _propertySpawner;
        readonly ContextSpawner _contextSpawner;
        readonly PropertyEditorSpawner _editorSpawner;
        readonly PropertyUiFactories _uiFactories;

        EditProperty _property;

        public IntVector2Editor(
            PropertyUiFactories uiFactories, PropertyEditorSpawner editorSpawner,
            ContextSpawner contextSpawner, EditPropertySpawner propertySpawner)
        {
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
            get { return _view.RootPanel; }
        }

        public override void OnSpawned(EditProperty property, Transform parent)
        {
            // Only IntVector2 contexts are accepted, and the previous spawn must have been fully
            // despawned.
            Assert.IsEqual(property.Context.ValueType, typeof(IntVector2));
            Assert.That(_subEditors.All(x => x == null));
            Assert.That(_subProperties.All(x => x == null));

            _property = property;

            _uiFactories.Vector2.Create(parent).PopulateView(_view);

            InitializeField(0, _view.InputXPanel);
            InitializeField(1, _view.InputYPanel);
        }

        void InitializeField(int index, MgUiControl panel)
        {
            // Writing rebuilds the whole vector: with a current value of (3,7), typing 9 in slot 1
            // stores (3,9). When the context cannot give a value, IntVector2.Zero is used as the
            // base, so the other component becomes 0. Reading returns only v[index]. Each call has
            // its own index parameter, so each closure keeps its own component.
            var subContext = _contextSpawner.SpawnConvertWrapper<IntVector2, int>(
                _property.Context,
                x =>
                {
                    var vector = _property.Context.CanGetValue ? _property.Context.GetValue<IntVector2>() : IntVector2.Zero;
                    vector[index] = x;
                    return vector;
                },
                v => v[index],
                false);

            // A property named "Size" yields "Size[0]" and "Size[1]", used as both id and name.
            var fieldName = StringExtensions.Fmt("{0}[{1}]", _property.Name, index);

            var subProperty = _propertySpawner.SpawnProperty(
                fieldName, fieldName, subContext, _property);

            // Dynamically enforce min and max from vector properties
            string minString;
            // The vector hint string is parsed with the invariant culture, and its component is
            // cast to int, which truncates toward zero, so -2.7 becomes -2.
            if (_property.Hints.TryGet<string>("Min", out minString))
            {
                subProperty.Hints.Add("Min", (int)UnityHelper.StringToVector2(minString, CultureInfo.InvariantCulture)[index]);
            }

            string maxString;
            if (_property.Hints.TryGet<string>("Max", out maxString))
            {
                subProperty.Hints.Add("Max", (int)UnityHelper.StringToVector2(maxString, CultureInfo.InvariantCulture)[index]);
            }

            // The sub-editor is requested as the int editor explicitly, so it applies the Min and
            // Max hints added above.
            var subEditor = _editorSpawner.SpawnEditorExplicit<IntPropertyEditor>(subProperty, panel.transform);

            // The int editor fills its X or Y panel completely.
            subEditor.RootPanel.RectTransform.FillToParent();

            _subProperties[index] = subProperty;
            _subEditors[index] = subEditor;
        }

        /// <summary>
        /// Refreshes this editor, then both component editors, so each one re-reads its slot
        /// through its converting context.
        /// </summary>
        public override void Update()
        {
            base.Update();

            for (int i = 0; i < _subEditors.Length; i++)
            {
                _subEditors[i].Update();
            }
        }

        /// <summary>
        /// Each sub-editor is despawned and its sub-property disposed, and the slots are nulled so
        /// the next OnSpawned assertions hold.
        /// </summary>
        public override void OnDespawned(Transform inactiveParent)
        {
            for (int i = 0; i < _subEditors.Length; i++)
            {
                _subEditors[i].Despawn();
                _subEditors[i] = null;
                _subProperties[i].Dispose();
                _subProperties[i] = null;
            }

            _uiFactories.Vector2.DespawnView(_view);

            _property = null;
        }

        /// <summary>
        /// Filled by PopulateView; the InputX and InputY panels host the two int editors.
        /// </summary>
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

            [UiTag("InputX")]
            public MgUiControl InputXPanel
            {
                get;
                private set;
            }

            [UiTag("InputY")]
            public MgUiControl InputYPanel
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
