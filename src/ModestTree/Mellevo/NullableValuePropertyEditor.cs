/*
 * Edits a value that may be null by pairing a checkbox with a nested editor for the underlying
 * value. On spawn it builds its view, wraps the property's context in a nullable-converter
 * context, spawns a child property and editor for that context inside the view's content panel,
 * and picks the value to restore when the box is checked again. A click writes either null or the
 * stored restore value into the outer context. The value-change event that follows sets the
 * checkbox, and the checkbox change shows or hides the content panel. Despawn ends the
 * subscriptions, despawns the nested editor and the view, and resets the fields.
 */
using UniRx;
using System;
using ModestTree.Util;
using ModestTree.Dalrelor;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Zenject;

namespace ModestTree.Mellevo
{
    // This is a special editor that just wraps another object
    public class NullableValuePropertyEditor : PropertyEditor
    {
        readonly ContextSpawner _contextSpawner;
        readonly EditPropertySpawner _editPropertySpawner;
        readonly UndoWrapper _undoWrapper;
        readonly IUiFactory _uiFactory;
        readonly PropertyCommonSettings _commonSettings;
        readonly PropertyEditorSpawner _editorSpawner;

        PropertyEditor _subEditorContent;
        EditProperty _property;
        EditProperty _subProperty;
        NullableConverterContext _subContext;
        /// <summary>
        /// Value written back when the box goes from unchecked to checked. It starts as the
        /// DefaultValue hint or the type's default, and is replaced by the current non-null value
        /// each time the user clears it.
        /// </summary>
        object _restoreValue;

        readonly DisposeGroup _subscriptions = new DisposeGroup();
        readonly View _view = new View();

        public NullableValuePropertyEditor(
            PropertyEditorSpawner editorSpawner,
            PropertyCommonSettings commonSettings,
            IUiFactory uiFactory,
            UndoWrapper undoWrapper,
            EditPropertySpawner editPropertySpawner,
            ContextSpawner contextSpawner)
        {
            _contextSpawner = contextSpawner;
            _editPropertySpawner = editPropertySpawner;
            _undoWrapper = undoWrapper;
            _uiFactory = uiFactory;
            _commonSettings = commonSettings;
            _editorSpawner = editorSpawner;

            // Also run at the end of OnDespawned, so that the null assertions in OnSpawned hold
            // for a fresh or a reused instance.
            SetDefaults();
        }

        void SetDefaults()
        {
            _subEditorContent = null;
            _property = null;
            _subProperty = null;
            _subContext = null;
            _restoreValue = null;
        }

        /// <summary>
        /// Delegates to the nested editor, so it can only be read while the editor is spawned and
        /// _subEditorContent is set.
        /// </summary>
        public override IObservableRx<Unit> HighlightChanged
        {
            get { return _subEditorContent.HighlightChanged; }
        }

        public override MgUiControl RootPanel
        {
            get { return _view.RootPanel; }
        }

        public EditProperty Property
        {
            get { return _property; }
        }

        public override void Update()
        {
            _subEditorContent.Update();
        }

        public override void Initialize(Transform inactiveParent)
        {
        }

        /// <summary>
        /// Colors its own row and then lets the nested editor continue the alternation, returning
        /// the nested editor's result so the caller carries on from there.
        /// </summary>
        public override bool AlternateHighlight(bool highlight)
        {
            _view.Background.color = _commonSettings.GetRowColor(highlight);
            return _subEditorContent.AlternateHighlight(highlight);
        }

        public override void OnSpawned(EditProperty property, Transform parent)
        {
            Assert.IsNull(_subEditorContent);
            Assert.IsNull(_property);
            Assert.That(_subscriptions.IsEmpty);

            _property = property;

            // The view has to be populated before ContentPanel and Checkbox are used below.
            _uiFactory.Create(parent).PopulateView(_view);

            _subContext = _contextSpawner.SpawnNullableConverter(property.Context);

            // The child property keeps the outer property's id and name but reads and writes
            // through the nullable-converter context, with the outer property as its parent.
            _subProperty = _editPropertySpawner.SpawnProperty(
                property.Id, property.Name, _subContext, property);

            // Placing the nested editor in ContentPanel means hiding that panel in
            // OnCheckboxChanged also hides the editor.
            _subEditorContent = _editorSpawner.SpawnEditor(
                _subProperty, _view.ContentPanel, false, false);

            string defaultValueText;

            // The nested editor parses the hint text because it knows the underlying type. The
            // parsed value becomes both the restore value and the sub context's DefaultValue.
            // Without the hint, the underlying type's default is restored instead.
            if (property.Hints.TryGet("DefaultValue", out defaultValueText))
            {
                _restoreValue = _subEditorContent.ParseDefaultValueText(defaultValueText);
                _subContext.DefaultValue = _restoreValue;
            }
            else
            {
                _restoreValue = _subContext.ValueType.GetDefaultValue();
            }

            // Stretches the nested editor across the content panel's width, pinned to the
            // top-left. Zero sizeDelta.x makes the width equal the parent's, and the existing
            // height is kept.
            RectTransform rectTransform = _subEditorContent.RootPanel.RectTransform;
            rectTransform.pivot = new Vector2(0, 1);
            rectTransform.anchorMin = new Vector2(0, 1);
            rectTransform.anchorMax = new Vector2(1, 1);
            rectTransform.sizeDelta = new Vector2(0, rectTransform.sizeDelta.y);
            rectTransform.anchoredPosition = Vector2.zero;

            // The click handler writes to the context, and OnValueChanged then sets isOn from the
            // new value, so the checkbox state follows the data rather than the click.
            _view.Checkbox.ToggleOnClick = false;

            _view.Checkbox.MouseClickStream.Subscribe(_ => OnClickedToggle())
                .AddTo(_subscriptions);

            _view.Checkbox.ValueChangeStream.Subscribe(_ => OnCheckboxChanged())
                .AddTo(_subscriptions);

            property.Context.ValueChangeStream.Subscribe(_ => OnValueChanged())
                .AddTo(_subscriptions);

            // Syncs the initial state: the checkbox is first set from the current value, then the
            // content panel is shown or hidden from the checkbox.
            OnValueChanged();

            OnCheckboxChanged();
        }

        void OnCheckboxChanged()
        {
            _view.ContentPanel.gameObject.SetActive(_view.Checkbox.isOn);
        }

        /// <summary>
        /// When the context cannot give a single value, the multi-select image replaces the check
        /// mark and the box is forced on, which keeps the content panel visible.
        /// </summary>
        void OnValueChanged()
        {
            var canGetValue = _property.Context.CanGetValue;

            _view.CheckImage.gameObject.SetActive(canGetValue);
            _view.MultiSelectCheckImage.gameObject.SetActive(!canGetValue);

            if (canGetValue)
            {
                _view.Checkbox.isOn = _property.Context.Value != null;
            }
            else
            {
                _view.Checkbox.isOn = true;
            }
        }

        /// <summary>
        /// Checked with a non-null value: the value is saved and set to null. Unchecked with null:
        /// the restore value is written back. When the value cannot be read, a click always writes
        /// the restore value.
        /// </summary>
        void OnClickedToggle()
        {
            if (_property.Context.CanGetValue)
            {
                if (_view.Checkbox.isOn)
                {
                    if (_property.Context.Value != null)
                    {
                        using (_property.Context.BeginChange())
                        {
                            // Saved before nulling so that checking again brings the value back.
                            // For example, value 5, click: restore 5, value null; click again:
                            // value 5.
                            _restoreValue = _property.Context.Value;
                            _property.Context.Value = null;
                        }
                    }
                }
                else
                {
                    if (_property.Context.Value == null)
                    {
                        using (_property.Context.BeginChange())
                        {
                            _property.Context.Value = _restoreValue;
                        }
                    }
                }
            }
            else
            {
                using (_property.Context.BeginChange())
                {
                    _property.Context.Value = _restoreValue;
                }
            }
        }

        /// <summary>
        /// Subscriptions end before the nested editor and the view they reference are despawned.
        /// SetDefaults runs last so the next OnSpawned assertions pass.
        /// </summary>
        public override void OnDespawned(Transform inactiveParent)
        {
            Assert.IsNotNull(_subEditorContent);

            _subscriptions.Flush();

            _subEditorContent.Despawn();

            _uiFactory.DespawnView(_view);

            SetDefaults();
        }

        /// <summary>
        /// Named UI parts of the row, located by their UiTag attributes and filled by PopulateView
        /// in OnSpawned. The private setters stop code outside View from assigning them.
        /// </summary>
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

            [UiTag("tgl_Enabled")]
            public MgToggle Checkbox
            {
                get; private set;
            }

            [UiTag("check", "tgl_Enabled")]
            public MgImage CheckImage
            {
                get; private set;
            }

            [UiTag("multi", "tgl_Enabled")]
            public MgImage MultiSelectCheckImage
            {
                get; private set;
            }

            [UiTag("Content")]
            public RectTransform ContentPanel
            {
                get; private set;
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
}
