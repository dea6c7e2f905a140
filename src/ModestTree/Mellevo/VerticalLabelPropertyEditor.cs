/*
 * Shows a property as a collapsible group: a title row whose toggle shows or hides a content
 * panel. That panel holds a sub-editor of the type named by the SubEditorType hint. The header
 * color follows the stripe flag given to AlternateHighlight, or the toggle highlight color while
 * the mouse is over the title. Toggle changes and the sub-editor's own highlight changes are
 * re-emitted through HighlightChanged. Every subscription made in OnSpawned goes into one group
 * that OnDespawned flushes before the sub-editor and the view are despawned.
 */
using System;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Mellevo
{
    public class VerticalLabelPropertyEditor : PropertyEditor
    {
        /// <summary>
        /// Holds the subscriptions of one spawn; it must be empty when spawning, which OnSpawned
        /// asserts.
        /// </summary>
        readonly DisposeGroup _subscriptions = new DisposeGroup();
        readonly Subject<Unit> _highlightChangedSubject = new Subject<Unit>();

        readonly CommonPropertiesSettings _settings;
        readonly PropertyEditorSpawner _editorSpawner;
        readonly PropertyCommonSettings _commonSettings;
        readonly PropertyUiFactories _uiFactories;
        readonly DisposeGroup _contentSubscriptions = new DisposeGroup();
        readonly View _view = new View();

        PropertyEditor _subEditor;
        EditProperty _property;

        bool _isMouseOver;
        bool _highlight;

        public VerticalLabelPropertyEditor(PropertyUiFactories uiFactories,
            PropertyCommonSettings commonSettings,
            PropertyEditorSpawner editorSpawner, CommonPropertiesSettings settings)
        {
            _settings = settings;
            _editorSpawner = editorSpawner;
            _commonSettings = commonSettings;
            _uiFactories = uiFactories;
        }

        public override IObservableRx<Unit> HighlightChanged
        {
            get
            {
                return _highlightChangedSubject;
            }
        }

        public PropertyEditor SubEditor
        {
            get
            {
                return _subEditor;
            }
        }

        public override void Update()
        {
            // Per-frame updates go only to the sub-editor; a despawned group has no sub-editor to
            // update.
            _subEditor.Update();
        }

        public override Boolean AlternateHighlight(Boolean highlight)
        {
            _highlight = highlight;
            UpdateHeaderColor();

            // The flag is flipped after the header is colored, so the first row inside gets the
            // opposite stripe. If the content is hidden, the flipped value is returned as it is.
            // Example: for a header given true, visible content is given false, and whatever that
            // content returns continues the striping after the group.
            highlight = !highlight;

            if (_subEditor.RootPanel.gameObject.activeInHierarchy)
            {
                return _subEditor.AlternateHighlight(highlight);
            }

            return highlight;
        }

        void UpdateHeaderColor()
        {
            // Mouse-over takes priority over the stripe color.
            _view.HeaderBackground.color = _isMouseOver ?
                _commonSettings.ToggleHighlight : _commonSettings.GetRowColor(_highlight);
        }

        public static class Hints
        {
            public const String ExpandedByDefault = "ExpandedByDefault";
            public const String SubEditorType = "SubEditorType";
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
            Assert.That(_subscriptions.IsEmpty);
            Assert.IsNull(_subEditor);

            _uiFactories.ObjectGroup.Create(parent).PopulateView(_view);

            // Without the hint, the group starts collapsed.
            _view.Toggle.isOn = property.Hints.Get<Boolean>(
                Hints.ExpandedByDefault, false);

            _view.Toggle.ValueChangeStream.Subscribe(x => OnToggleChanged(x.IsOn))
                .AddTo(_subscriptions);

            _view.Toggle.MouseEnterStream.Subscribe(OnMouseEnter)
                .AddTo(_subscriptions);

            _view.Toggle.MouseExitStream.Subscribe(OnMouseLeave)
                .AddTo(_subscriptions);

            _view.Text.text = property.Name;

            _property = property;

            var subEditorType = property.Hints.Get<Type>(Hints.SubEditorType);
            // The content panel is the sub-editor's parent, so showing or hiding the content also
            // shows or hides the sub-editor.
            _subEditor = _editorSpawner.SpawnEditorExplicit(
                subEditorType, property, _view.Content);

            // Re-emitting the sub-editor's changes lets a group nested inside this one report
            // through this group's stream.
            _subEditor.HighlightChanged.Subscribe(_highlightChangedSubject)
                .AddTo(_subscriptions);

            // Visibility is applied after the sub-editor exists, so a collapsed group hides it
            // from the start.
            SetContentVisible(_view.Toggle.isOn);

            UpdateHeaderColor();
        }

        void SetContentVisible(Boolean isVisible)
        {
            _view.Content.gameObject.SetActive(isVisible);
        }

        void OnMouseLeave(MgMouseExitArgs args)
        {
            _isMouseOver = false;
            UpdateHeaderColor();
        }

        void OnMouseEnter(MgMouseEnterArgs args)
        {
            args.Use();
            _isMouseOver = true;
            UpdateHeaderColor();
        }

        void OnToggleChanged(Boolean value)
        {
            SetContentVisible(value);
            // Emitted after the content is shown or hidden, because AlternateHighlight returns a
            // different result when the content is inactive.
            _highlightChangedSubject.OnNext();
        }

        public override void OnDespawned(Transform inactiveParent)
        {
            // Subscriptions are flushed first, so the toggle and the sub-editor can't raise events
            // while the group is torn down.
            _subscriptions.Flush();

            _subEditor.Despawn();
            _subEditor = null;
            // Reset so that a reused editor does not start with the mouse-over color.
            _isMouseOver = false;

            _uiFactories.ObjectGroup.DespawnView(_view);
        }

        /// <summary>
        /// PopulateView fills these properties from the UI elements that carry the matching tags.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public MgUiControl RootPanel { get; private set; }

            [UiTag("pnl_Content")]
            public RectTransform Content { get; private set; }

            [UiTag("tgl_Title")]
            public MgToggle Toggle { get; private set; }

            [UiTag("img_Background")]
            public MgImage HeaderBackground { get; private set; }

            [UiTag("txt_Title")]
            public MgText Text { get; private set; }

            [UiTagRegistry]
            public UiObjectRegistry Registry { get; private set; }

            [UiTagRootSize]
            public Vector2 Size { get; private set; }
        }
    }
}
