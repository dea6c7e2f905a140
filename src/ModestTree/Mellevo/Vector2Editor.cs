/*
 * Edits a Vector2 property by splitting it into two float sub-properties, one per component, each
 * shown by a FloatPropertyEditor placed in the X or Y input panel. Each sub-property reads its
 * component from the parent context and writes by rebuilding the whole vector with only that
 * component replaced, so editing X keeps Y. Min and Max hints written as vector text are split by
 * component onto the sub-properties. OnSpawned builds the view and the sub-editors, Update
 * forwards to them, and OnDespawned releases them and the view so the instance can be spawned
 * again.
 */
using System;
using System.Globalization;
using System.Linq;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;
using UnityEngine;
using UniRx;

namespace ModestTree.Mellevo
{
    public class Vector2Editor : PropertyEditorSimple
    {
        readonly EditPropertySpawner _propertySpawner;
        readonly ContextSpawner _contextSpawner;
        readonly PropertyEditorSpawner _editorSpawner;
        readonly PropertyUiFactories _uiFactories;

        EditProperty _property;

        readonly View _view = new View();

        /// <summary>
        /// Index 0 is X and 1 is Y; both slots stay null while the editor is despawned, which
        /// OnSpawned asserts.
        /// </summary>
        readonly EditProperty[] _subProperties = new EditProperty[2];
        readonly FloatPropertyEditor[] _subEditors = new FloatPropertyEditor[2];

        public Vector2Editor(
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
            get
            {
                return _view.RootPanel;
            }
        }

        public override void OnSpawned(
            EditProperty property, Transform parent)
        {
            Assert.IsEqual(property.Context.ValueType, typeof(Vector2));
            Assert.That(_subEditors.All(x => x == null));
            Assert.That(_subProperties.All(x => x == null));

            _property = property;

            _uiFactories.Vector2.Create(parent).PopulateView(_view);

            InitializeField(0, _view.InputXPanel);
            InitializeField(1, _view.InputYPanel);
        }

        void InitializeField(int index, MgUiControl panel)
        {
            bool readOnly;
            // The parent's ReadOnly hint is passed on to each component's wrapper context.
            _property.Hints.TryGet("ReadOnly", out readOnly);

            var subContext = _contextSpawner.SpawnConvertWrapper<Vector2, float>(
                _property.Context,
                x =>
                {
                    // Starting from the current vector keeps the other component. If the context
                    // can't be read, it starts from zero, so writing 3 to X gives (3, 0).
                    var v = _property.Context.CanGetValue
                        ? _property.Context.GetValue<Vector2>() : Vector2.zero;
                    v[index] = x;
                    return v;
                },
                v => v[index],
                readOnly);

            // For a property named "Offset", index 1 gives "Offset[1]", which is used for both
            // name arguments.
            var subName = "{0}[{1}]".Fmt(_property.Name, index);
            var subProperty = _propertySpawner.SpawnProperty(
                subName, subName, subContext, _property);

            string minText;
            if (_property.Hints.TryGet("Min", out minText))
            {
                // The vector text is parsed with the invariant culture and only this component is
                // kept, so a Min with y = -1 gives the Y field a Min of -1.
                subProperty.Hints.Add("Min",
                    minText.StringToVector2(CultureInfo.InvariantCulture)[index]);
            }

            string maxText;
            if (_property.Hints.TryGet("Max", out maxText))
            {
                subProperty.Hints.Add("Max",
                    maxText.StringToVector2(CultureInfo.InvariantCulture)[index]);
            }

            var editor = _editorSpawner.SpawnEditorExplicit<FloatPropertyEditor>(
                subProperty, panel.transform);

            // The float editor fills its panel and hides its own background, so it sits inside
            // this editor's row.
            editor.RootPanel.RectTransform.FillToParent();
            editor.Background.gameObject.SetActive(false);

            _subProperties[index] = subProperty;
            _subEditors[index] = editor;
        }

        public override void Update()
        {
            base.Update();

            // Forwards the per-frame update to each component editor.
            for (int i = 0; i < _subEditors.Length; ++i)
            {
                _subEditors[i].Update();
            }
        }

        public override void OnDespawned(Transform inactiveParent)
        {
            for (int i = 0; i < _subEditors.Length; ++i)
            {
                _subEditors[i].Despawn();
                _subEditors[i] = null;
                // Each slot is cleared after its editor is despawned and its sub-property
                // disposed, so the assertions in the next OnSpawned pass.
                _subProperties[i].Dispose();
                _subProperties[i] = null;
            }

            _uiFactories.Vector2.DespawnView(_view);
            _property = null;
        }

        /// <summary>
        /// PopulateView fills these properties from the UI elements that carry the matching tags.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public MgUiControl RootPanel { get; private set; }

            [UiTag("Background")]
            public MgImage Background { get; private set; }

            [UiTag("InputX")]
            public MgUiControl InputXPanel { get; private set; }

            [UiTag("InputY")]
            public MgUiControl InputYPanel { get; private set; }

            [UiTagRegistry]
            public UiObjectRegistry Registry { get; private set; }
        }
    }
}
