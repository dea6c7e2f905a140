/*
 * Edits a Quaternion property as three float fields holding its Euler angles. For each axis, it
 * wraps the parent context in a conversion context that reads one Euler component, and writes by
 * replacing that component in the current Euler angles and rebuilding the rotation. It then spawns
 * a sub-property and a FloatPropertyEditor for that axis inside the Vector3 layout. Changes to the
 * parent value mark all three sub-editors dirty, and they refresh when this editor's Update drives
 * them. OnDespawned tears down the editors, the sub-properties, the view and the subscription.
 */
using System.Linq;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class QuaternionEditor : PropertyEditorSimple
    {
        readonly EditPropertySpawner _propertySpawner;
        readonly ContextSpawner _contextSpawner;
        readonly PropertyEditorSpawner _editorSpawner;
        readonly PropertyUiFactories _uiFactories;

        EditProperty _property;

        readonly View _view = new View();

        public class View
        {
            [UiTagRoot]
            public MgUiControl RootPanel
            {
                get; private set;
            }
            [UiTag("Background")]
            public MgImage Background
            {
                get; private set;
            }
            [UiTag("InputX")]
            public MgUiControl InputXPanel
            {
                get; private set;
            }
            [UiTag("InputY")]
            public MgUiControl InputYPanel
            {
                get; private set;
            }
            [UiTag("InputZ")]
            public MgUiControl InputZPanel
            {
                get; private set;
            }
            [UiTagRegistry]
            public UiObjectRegistry Registry
            {
                get; private set;
            }
        }

        /// <summary>
        /// Indexed 0 to 2 for x, y and z; all entries are null between spawns, as the assertions in
        /// OnSpawned check.
        /// </summary>
        readonly EditProperty[] _subProperties = new EditProperty[3];

        readonly FloatPropertyEditor[] _subEditors = new FloatPropertyEditor[3];

        /// <summary>
        /// Holds the subscription to the parent context's change stream; it is flushed on despawn.
        /// </summary>
        readonly DisposeGroup _spawnSubs = new DisposeGroup();

        public QuaternionEditor(
            PropertyUiFactories uiFactories,
            PropertyEditorSpawner editorSpawner,
            ContextSpawner contextSpawner,
            EditPropertySpawner propertySpawner)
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
            Assert.IsEqual(property.Context.ValueType, typeof(Quaternion));
            Assert.That(_subEditors.All(x => x == null));
            Assert.That(_subProperties.All(x => x == null));

            _property = property;

            // Reuses the Vector3 layout, whose InputX, InputY and InputZ panels host the three
            // sub-editors.
            _uiFactories.Vector3.Create(parent).PopulateView(_view);

            InitializeField(0, _view.InputXPanel);
            InitializeField(1, _view.InputYPanel);
            InitializeField(2, _view.InputZPanel);

            // The subscription is made after all three fields exist, because OnValueChanged
            // dereferences every sub-editor.
            _property.Context.ValueChangeStream
                .Subscribe(_ => OnValueChanged())
                .AddTo(_spawnSubs);
        }

        void OnValueChanged()
        {
            // A sub-editor that is currently being typed in ignores MakeDirty, so only the other
            // axes refresh.
            _subEditors[0].MakeDirty();
            _subEditors[1].MakeDirty();
            _subEditors[2].MakeDirty();
        }

        void InitializeField(
            int index, MgUiControl panel)
        {
            bool isReadOnly;
            // The value from the "ReadOnly" hint is passed to each conversion context.
            _property.Hints.TryGet("ReadOnly", out isReadOnly);

            var conversionContext = _contextSpawner.SpawnConvertWrapper<Quaternion, float>(
                _property.Context,
                (float x) =>
                {
                    // Writes rebuild the rotation from the current one. For example, Euler angles
                    // (10, 20, 30) with 45 typed in x become Quaternion.Euler(45, 20, 30). When
                    // the value is unreadable, the other axes start from zero.
                    var values = _property.Context.CanGetValue ? _property.Context.GetValue<Quaternion>().eulerAngles : Vector3.zero;
                    values[index] = x;
                    return Quaternion.Euler(values);
                },
                (Quaternion q) =>
                {
                    // Unity reports eulerAngles in the 0 to 360 range, so an angle entered as -10
                    // reads back as 350.
                    return q.eulerAngles[index];
                },
                isReadOnly);

            // For example, a property named Rot gives the sub-properties Rot[0], Rot[1] and
            // Rot[2].
            var name = "{0}[{1}]".Fmt(_property.Name, index);

            // Use the property spawner so that things like property name hints are hooked up
            var subProperty = _propertySpawner.SpawnProperty(
                name, name, conversionContext, _property);

            var editor = _editorSpawner.SpawnEditorExplicit<FloatPropertyEditor>(subProperty, panel.transform);

            // Each sub-editor fills its axis panel.
            editor.RootPanel.RectTransform.FillToParent();

            // Don't show the background of the subeditor
            editor.Background.gameObject.SetActive(false);

            _subProperties[index] = subProperty;
            _subEditors[index] = editor;
        }

        public override void Update()
        {
            base.Update();

            // This loop drives the sub-editors' Update, which applies their dirty refreshes.
            for (int i = 0; i < 3; i++)
            {
                _subEditors[i].Update();
            }
        }

        public override void OnDespawned(Transform inactiveParent)
        {
            for (int i = 0; i < 3; i++)
            {
                // Each editor is despawned before the sub-property it edits is disposed.
                _subEditors[i].Despawn();
                _subEditors[i] = null;

                _subProperties[i].Dispose();
                _subProperties[i] = null;
            }

            _uiFactories.Vector3.DespawnView(_view);

            _spawnSubs.Flush();

            _property = null;
        }
    }
}
