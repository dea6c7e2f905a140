/*
 * Lays out a property as one row: a name label on the left side of a pooled split panel and a
 * sub-editor on the right side. OnSpawned takes a split panel from the pool, using the
 * "PropertyView" hint of the last entry in the property's AllParentsAndSelf. It then creates the
 * label from the label factory and spawns the sub-editor type named by the SubEditorType hint.
 * Update and highlight calls are forwarded to the sub-editor. OnDespawned releases the sub-editor,
 * the label view and the split panel, and clears the fields so the next spawn's checks pass.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using System;
using System.Linq;

namespace ModestTree.Mellevo
{
    public class HorizontalLabelPropertyEditor : PropertyEditor
    {
        /// <summary>
        /// Split panels come from this pool per spawn and are returned through Despawn.
        /// </summary>
        readonly PropertiesSplitPanel.Pool _splitPanelPool;
        readonly PropertyCommonSettings _commonSettings;
        readonly PropertyEditorSpawner _editorSpawner;
        readonly PropertyUiFactories _uiFactories;

        /// <summary>
        /// This field, _property and _splitPanel are set only between OnSpawned and OnDespawned.
        /// </summary>
        PropertyEditor _subEditor;

        readonly View _labelView = new View();
        readonly DisposeGroup _subscriptions = new DisposeGroup();

        EditProperty _property;
        PropertiesSplitPanel _splitPanel;

        public HorizontalLabelPropertyEditor(
            PropertyUiFactories uiFactories, PropertyEditorSpawner editorSpawner,
            PropertyCommonSettings commonSettings, PropertiesSplitPanel.Pool splitPanelPool)
        {
            _splitPanelPool = splitPanelPool;
            _commonSettings = commonSettings;
            _editorSpawner = editorSpawner;
            _uiFactories = uiFactories;
        }

        public override IObservableRx<Unit> HighlightChanged
        {
            get { return _subEditor.HighlightChanged; }
        }

        /// <summary>
        /// Returns null while no split panel is held, which means before the first spawn or after a
        /// despawn.
        /// </summary>
        public override MgUiControl RootPanel
        {
            get
            {
                if (_splitPanel != null)
                {
                    return _splitPanel.RootPanel;
                }
                return null;
            }
        }

        public EditProperty Property
        {
            get { return _property; }
        }

        public PropertyEditor SubEditor
        {
            get { return _subEditor; }
        }

        public MgText Label
        {
            get { return _labelView.Text; }
        }

        public override void Update()
        {
            _subEditor.Update();
        }

        /// <summary>
        /// Nothing to prepare here, because everything is created per spawn in OnSpawned.
        /// </summary>
        public override void Initialize(Transform inactiveParent)
        {
        }

        /// <summary>
        /// Only the split panel's background takes the row color; the label's own background is set
        /// to clear on spawn.
        /// </summary>
        public override bool AlternateHighlight(bool highlight)
        {
            _splitPanel.Background.color = _commonSettings.GetRowColor(highlight);
            return _subEditor.AlternateHighlight(highlight);
        }

        /// <summary>
        /// The label and the sub-editor sit under different sides of the split panel, so each
        /// anchor is a fraction of its own parent. For example, 0.4 puts the label's right edge at
        /// 40% of the left side's width and the sub-editor's left edge at 40% of the right side's
        /// width.
        /// </summary>
        public void SetLocalLabelPercent(float percent)
        {
            _labelView.RootPanel.RectTransform.anchorMax =
                new Vector2(percent, 1);

            _subEditor.RootPanel.RectTransform.anchorMin =
                new Vector2(percent, 1);
        }

        public override void OnSpawned(EditProperty property, Transform parent)
        {
            // A spawn must follow a despawn, or be the first spawn.
            Assert.IsNull(_subEditor);
            Assert.IsNull(_property);
            Assert.That(_subscriptions.IsEmpty);
            Assert.IsNull(_splitPanel);

            _property = property;

            // The view hint is read from the last entry of AllParentsAndSelf rather than from this
            // property.
            var propertyView = property.AllParentsAndSelf.Last().Hints.Get<PropertyTabView>("PropertyView");
            _splitPanel = _splitPanelPool.Spawn(0.0f, parent, propertyView);

            _uiFactories.Label.Create(_splitPanel.LeftSide)
                .PopulateView(_labelView);

            // The label shows the property name, with a tooltip from the "Tooltip" hint, or null
            // when that hint is absent.
            _labelView.Text.text = property.Name;
            _labelView.Background.color = Color.clear;

            _labelView.RootPanel.Tooltip = property.Hints.Get<string>("Tooltip", null);

            var labelTransform = _labelView.RootPanel.RectTransform;

            // Stretch horizontally, top vertically
            labelTransform.anchorMin = new Vector2(0, 1);
            labelTransform.anchorMax = new Vector2(1, 1);
            labelTransform.pivot = new Vector2(0, 1);
            labelTransform.anchoredPosition = Vector2.zero;
            labelTransform.sizeDelta = new Vector2(0, labelTransform.sizeDelta.y);

            // The sub-editor receives the same property, not a wrapper, in the type given by its
            // SubEditorType hint.
            var editorType = property.Hints.Get<Type>(Hints.SubEditorType);
            _subEditor = _editorSpawner.SpawnEditorExplicit(editorType, property, _splitPanel.RightSide);

            // Same layout as the label: top-anchored, full width of the right side, own height
            // kept.
            var subEditorTransform = _subEditor.RootPanel.RectTransform;
            subEditorTransform.anchorMin = new Vector2(0, 1);
            subEditorTransform.anchorMax = new Vector2(1, 1);
            subEditorTransform.sizeDelta = new Vector2(0, subEditorTransform.sizeDelta.y);
            subEditorTransform.anchoredPosition = Vector2.zero;
            subEditorTransform.pivot = new Vector2(0, 1);
        }

        /// <summary>
        /// The sub-editor is despawned before the split panel holding it is returned to the pool.
        /// </summary>
        public override void OnDespawned(Transform inactiveParent)
        {
            Assert.IsNotNull(_subEditor);

            _subscriptions.Flush();

            _subEditor.Despawn();
            _subEditor = null;

            _uiFactories.Label.DespawnView(_labelView);

            _property = null;

            _splitPanel.Despawn();
            _splitPanel = null;
        }

        /// <summary>
        /// Filled by PopulateView from the UiTag attributes; Text is the element tagged "Content".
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

            [UiTag("Content")]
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

        /// <summary>
        /// Hint keys read from the property; SubEditorType picks the right-hand editor.
        /// </summary>
        public static class Hints
        {
            public const string SubEditorType = "SubEditorType";
            public const string LabelIndent = "LabelIndent";
        }
    }
}
