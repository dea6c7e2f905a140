/*
 * Shows a property through a fallback wrapper around its context, with a reset button that sets
 * the original context's value to null. OnSpawned builds the view and wraps the original context.
 * It then spawns a sub-property over that wrapper and an inner editor for it, chosen either by the
 * "PassThroughEditorId" hint or by the default choice. Highlight calls and value changes are
 * forwarded to the inner editor. The button and value-change subscriptions are flushed on despawn,
 * and the per-spawn fields are nulled so the instance can be spawned again.
 */
using System;
using ModestTree.Util;
using ModestTree.Dalrelor;
using UnityEngine;
using UniRx;

namespace ModestTree.Mellevo
{
    public class FallbackPropertyEditor : PropertyEditor
    {
        private readonly IUiFactory _uiFactory;
        private readonly UndoWrapper _undoWrapper;
        private readonly ContextSpawner _contextSpawner;
        private readonly PropertyEditorSpawner _editorSpawner;
        private readonly PropertyCommonSettings _commonSettings;
        private readonly EditPropertySpawner _editPropertySpawner;

        /// <summary>
        /// Per-spawn state, null between spawns; OnSpawned asserts that _property,
        /// _subEditorContent and _contextWrapper are null before filling them.
        /// </summary>
        PropertyEditor _subEditorContent;
        FallbackContextWrapper _contextWrapper;
        EditProperty _property;
        EditProperty _subProperty;

        /// <summary>
        /// Holds this spawn's reset-button and value-change subscriptions; OnSpawned requires it to
        /// be empty and OnDespawned flushes it.
        /// </summary>
        readonly DisposeGroup _subscriptions = new DisposeGroup();

        readonly View _view = new View();

        public FallbackPropertyEditor(
            IUiFactory uiFactory, UndoWrapper undoWrapper,
            ContextSpawner contextSpawner, PropertyEditorSpawner editorSpawner,
            PropertyCommonSettings commonSettings, EditPropertySpawner editPropertySpawner)
        {
            _uiFactory = uiFactory;
            _undoWrapper = undoWrapper;
            _contextSpawner = contextSpawner;
            _editorSpawner = editorSpawner;
            _commonSettings = commonSettings;
            _editPropertySpawner = editPropertySpawner;
            SetDefaults();
        }

        /// <summary>
        /// Runs from the constructor and at the end of OnDespawned, so the null checks in the next
        /// OnSpawned pass.
        /// </summary>
        void SetDefaults()
        {
            _subEditorContent = null;
            _contextWrapper = null;
            _property = null;
            _subProperty = null;
        }

        /// <summary>
        /// Forwards to the inner editor, so it is only usable while spawned; otherwise
        /// _subEditorContent is null.
        /// </summary>
        public override IObservableRx<Unit> HighlightChanged
        {
            get { return _subEditorContent.HighlightChanged; }
        }

        public override MgUiControl RootPanel
        {
            get { return _view.RootPanel; }
        }

        /// <summary>
        /// Returns the sub-property bound to the fallback wrapper, not the property that was passed
        /// to OnSpawned.
        /// </summary>
        public EditProperty Property
        {
            get { return _subProperty; }
        }

        /// <summary>
        /// Gives this row's background and the reset button's normal color the row color, then
        /// returns whatever the inner editor reports.
        /// </summary>
        public override bool AlternateHighlight(bool highlight)
        {
            _view.Background.color = _commonSettings.GetRowColor(highlight);
            // The color set is read out, changed and assigned back as a whole.
            var colors = _view.ResetButton.colors;
            colors.normalColor = _commonSettings.GetRowColor(highlight);
            _view.ResetButton.colors = colors;
            return _subEditorContent.AlternateHighlight(highlight);
        }

        public override void OnSpawned(EditProperty property, Transform parent)
        {
            Assert.IsNull(_property);
            Assert.IsNull(_subEditorContent);
            Assert.IsNull(_contextWrapper);
            Assert.That(_subscriptions.IsEmpty);

            _property = property;

            // Fills _view's tagged members; ContentPanel must exist before the inner editor is
            // spawned into it below.
            _uiFactory.Create(parent)
                .PopulateView(_view);

            // The wrapper backs only the sub-property; the reset button and change listening below
            // use the original context directly.
            _contextWrapper = _contextSpawner.SpawnFallbackWrapper(
                _property.Context);

            // The sub-property keeps the original id and name, and the original property is passed
            // as the last argument.
            _subProperty = _editPropertySpawner.SpawnProperty(
                _property.Id, _property.Name, _contextWrapper, _property);

            RectTransform contentTransform;

            // With the hint present, the editor type is looked up by the hint's string id;
            // otherwise the spawner picks the editor for the sub-property.
            if (_property.Hints.HasHint("PassThroughEditorId"))
            {
                var editorId = (string)_property.Hints.Get("PassThroughEditorId");
                var editorType = _editorSpawner.TryChooseEditorById(editorId);
                _subEditorContent = _editorSpawner.SpawnEditorExplicit(editorType, _subProperty, _view.ContentPanel);
            }
            else
            {
                _subEditorContent = _editorSpawner.SpawnEditor(
                    _subProperty, _view.ContentPanel, false, false);
            }

            // Pins the inner editor to the top of ContentPanel and stretches it across the full
            // width, keeping its own height.
            contentTransform = _subEditorContent.RootPanel.RectTransform;
            contentTransform.pivot = new Vector2(0, 1);
            contentTransform.anchorMin = new Vector2(0, 1);
            contentTransform.anchorMax = new Vector2(1, 1);
            contentTransform.sizeDelta = new Vector2(0, contentTransform.sizeDelta.y);
            contentTransform.anchoredPosition = Vector2.zero;

            _view.ResetButton.Tooltip = "Reset property to parent value";
            // Both subscriptions go into _subscriptions so OnDespawned can end them in one flush.
            _view.ResetButton.MouseClickStream.Subscribe(OnResetButtonClicked)
                .AddTo(_subscriptions);

            _property.Context.ValueChangeStream.Subscribe(OnValueChanged)
                .AddTo(_subscriptions);
        }

        /// <summary>
        /// Subscriptions are flushed first so no click or value change reaches the inner editor
        /// while it is being despawned.
        /// </summary>
        public override void OnDespawned(Transform inactiveParent)
        {
            Assert.IsNotNull(_subEditorContent, "Can't despawn sub-editor of fallback context since it is null");

            _subscriptions.Flush();

            _subEditorContent.Despawn();

            _uiFactory.DespawnView(_view);

            SetDefaults();
        }

        /// <summary>
        /// Nulling the value inside a BeginChange scope that closes at the end of the using block.
        /// </summary>
        void OnResetButtonClicked()
        {
            using (_property.Context.BeginChange())
            {
                _property.Context.Value = null;
            }
        }

        /// <summary>
        /// Refreshes the inner editor on every change of the original context, including the change
        /// made by a reset.
        /// </summary>
        void OnValueChanged()
        {
            _subEditorContent.Update();
        }

        /// <summary>
        /// Filled by PopulateView, which matches each UiTag attribute to an element of the created
        /// UI.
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

            [UiTag("ResetButton")]
            public MgButton ResetButton
            {
                get;
                private set;
            }

            [UiTag("Content")]
            public RectTransform ContentPanel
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
