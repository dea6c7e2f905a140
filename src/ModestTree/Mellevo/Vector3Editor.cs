/*
 * Edits a Vector3 property through three float sub-properties, one per component, each shown by a
 * FloatPropertyEditor placed in the X, Y or Z input panel. A sub-property reads its component from
 * the parent context and writes by rebuilding the vector with only that component replaced, so
 * editing Z keeps X and Y. Min and Max hints given as vector text are split per component.
 * OnSpawned also subscribes to the parent's value changes so the component editors refresh.
 * OnDespawned releases the editors, the sub-properties, the view and that subscription, so the
 * instance can be spawned again.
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
    public class Vector3Editor : PropertyEditorSimple
    {
        readonly EditPropertySpawner _propertySpawner;
        readonly ContextSpawner _contextSpawner;
        readonly PropertyEditorSpawner _editorSpawner;
        readonly PropertyUiFactories _uiFactories;

        EditProperty _property;

        readonly View _view = new View();

        /// <summary>
        /// Index 0 is X, 1 is Y and 2 is Z; every slot stays null while the editor is despawned,
        /// which OnSpawned asserts.
        /// </summary>
        readonly EditProperty[] _subProperties = new EditProperty[3];
        readonly FloatPropertyEditor[] _subEditors = new FloatPropertyEditor[3];
        /// <summary>
        /// Holds the value-change subscription for one spawn; it is flushed on despawn so a reused
        /// editor stops reacting to the old property.
        /// </summary>
        readonly DisposeGroup _spawnSubs = new DisposeGroup();

        public Vector3Editor(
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
            Assert.IsEqual(property.Context.ValueType, typeof(Vector3));
            Assert.That(_subEditors.All(x => x == null));
            Assert.That(_subProperties.All(x => x == null));

            _property = property;

            _uiFactories.Vector3.Create(parent).PopulateView(_view);

            InitializeField(0, _view.InputXPanel);
            InitializeField(1, _view.InputYPanel);
            InitializeField(2, _view.InputZPanel);

            // The subscription is made after all three fields exist, because OnValueChanged uses
            // every slot.
            _property.Context.ValueChangeStream.Subscribe(OnValueChanged)
                .AddTo(_spawnSubs);
        }

        void OnValueChanged()
        {
            // Marks each component editor dirty when the vector changes through its context, so
            // the editor shows the new component values.
            _subEditors[0].MakeDirty();
            _subEditors[1].MakeDirty();
            _subEditors[2].MakeDirty();
        }

        void InitializeField(int index, MgUiControl panel)
        {
            bool readOnly;
            // The parent's ReadOnly hint is passed on to each component's wrapper context.
            _property.Hints.TryGet("ReadOnly", out readOnly);

            var subContext = _contextSpawner.SpawnConvertWrapper<Vector3, float>(
                _property.Context,
                x =>
                {
                    // Starting from the current vector keeps the other two components. An
                    // unreadable context starts from zero, so writing 2 to Y gives (0, 2, 0).
                    var v = _property.Context.CanGetValue
                        ? _property.Context.GetValue<Vector3>() : Vector3.zero;
                    v[index] = x;
                    return v;
                },
                v => v[index],
                readOnly);

            // For a property named "Scale", index 2 gives "Scale[2]", which is used for both name
            // arguments.
            var subName = "{0}[{1}]".Fmt(_property.Name, index);
            var subProperty = _propertySpawner.SpawnProperty(
                subName, subName, subContext, _property);

            string minText;
            if (_property.Hints.TryGet("Min", out minText))
            {
                // The vector text is parsed with the invariant culture and only this component is
                // kept, so a Min with z = 0.5 gives the Z field a Min of 0.5.
                subProperty.Hints.Add("Min",
                    minText.StringToVector3(CultureInfo.InvariantCulture)[index]);
            }

            string maxText;
            if (_property.Hints.TryGet("Max", out maxText))
            {
                subProperty.Hints.Add("Max",
                    maxText.StringToVector3(CultureInfo.InvariantCulture)[index]);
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

            for (int i = 0; i < _subEditors.Length; ++i)
            {
                _subEditors[i].Update();
            }
        }

        public override void OnDespawned(Transform inactiveParent)
        {
            for (int i = 0; i < _subEditors.Length; ++i)
            {
                // Each slot is cleared after its editor is despawned and its sub-property
                // disposed, so the assertions in the next OnSpawned pass.
                _subEditors[i].Despawn();
                _subEditors[i] = null;
                _subProperties[i].Dispose();
                _subProperties[i] = null;
            }

            _uiFactories.Vector3.DespawnView(_view);
            // Dropping the value-change subscription here stops OnValueChanged, which would
            // otherwise reach the slots that were just cleared.
            _spawnSubs.Flush();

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

            [UiTag("InputZ")]
            public MgUiControl InputZPanel { get; private set; }

            [UiTagRegistry]
            public UiObjectRegistry Registry { get; private set; }
        }
    }
}
