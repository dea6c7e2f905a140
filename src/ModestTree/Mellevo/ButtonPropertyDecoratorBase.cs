/*
 * Provides a base for property decorators that show a row of clickable buttons beside an edited
 * property, with subclasses supplying labels or schema keys and handling clicks. Construct
 * receives the pools, factory and settings by injection and resets the per-spawn fields. OnSpawned
 * picks a parent panel, spawns a split panel with a horizontal layout on its right side, and fills
 * it with one of two kinds of button. Each button's clicks are routed to OnClickedButton with that
 * button's index. OnDespawned undoes all of this in reverse and resets the fields so the same
 * instance can be spawned again.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;
using UniRx;

namespace ModestTree.Mellevo
{
    public abstract class ButtonPropertyDecoratorBase : IEditPropertyDecorator
    {
        Settings _settings;
        AutoSizeButton.Pool _autoSizedButtonPool;
        PropertyButton.Factory _propertyButtonFactory;
        PropertiesSplitPanel.Pool _splitPanelPool;
        /// <summary>
        /// Borrowed from _splitPanelPool in OnSpawned and returned in OnDespawned; it is null while
        /// the decorator is not spawned.
        /// </summary>
        PropertiesSplitPanel _splitPanel;
        EditProperty _property;
        /// <summary>
        /// Created as a new GameObject on each spawn and destroyed in OnDespawned, not pooled.
        /// </summary>
        MgHorizontalLayoutHandler _layoutHandler;

        /// <summary>
        /// Calls SetDefaults so a fresh instance already meets the null-field assertions at the top
        /// of OnSpawned.
        /// </summary>
        [Zenject.Inject]
        public void Construct(
            PropertiesSplitPanel.Pool splitPanelPool,
            AutoSizeButton.Pool autoSizedButtonPool,
            PropertyButton.Factory propertyButtonFactory,
            Settings settings)
        {
            _splitPanelPool = splitPanelPool;
            _autoSizedButtonPool = autoSizedButtonPool;
            _propertyButtonFactory = propertyButtonFactory;
            _settings = settings;

            SetDefaults();
        }

        /// <summary>
        /// Padding and Spacing apply only to the text-button path; PanelPadding,
        /// ButtonPaddingStart, ButtonSpacing and ButtonPaddingTop apply only to the schema-key
        /// path, where ButtonPaddingTop becomes the layout's Indent.
        /// </summary>
        [System.Serializable]
        public class Settings
        {
            public float Padding = 0f;
            public float PanelPadding = 0f;
            public float Spacing = 5f;
            public float ButtonPaddingStart = 2f;
            public float ButtonSpacing = 20f;
            public float ButtonPaddingTop = 3f;
        }

        void SetDefaults()
        {
            _splitPanel = null;
            _property = null;
            _layoutHandler = null;
        }

        public EditProperty EditProperty
        {
            get { return _property; }
        }

        /// <summary>
        /// A non-null ButtonUiSchemaKeys takes priority over ButtonTexts in OnSpawned; if both are
        /// null, no panel or buttons are spawned.
        /// </summary>
        protected virtual IReadOnlyList<string> ButtonUiSchemaKeys { get; }
        protected virtual IReadOnlyList<string> ButtonTexts { get; }
        /// <summary>
        /// Read by index in parallel with the keys or texts: the text path reads an entry for every
        /// text, while the key path skips indexes past the end of this list.
        /// </summary>
        protected abstract IReadOnlyList<string> ButtonTooltips { get; }
        /// <summary>
        /// When non-null, names the category group whose content panel hosts the buttons instead of
        /// the editor's root panel.
        /// </summary>
        protected virtual string CategoryName { get { return null; } }

        public void Initialize()
        {
            // Nothing to do
        }

        public virtual void OnSpawned(EditProperty property, PropertyEditor editor)
        {
            // These checks require that the previous OnDespawned ran, leaving no subscriptions,
            // panel, layout or buttons behind.
            Assert.That(_subs.IsEmpty);
            Assert.IsNull(_layoutHandler);
            Assert.IsNull(_splitPanel);
            Assert.That(_propertyButtons.Count == 0);
            Assert.That(_autoSizeButtons.Count == 0);

            _property = property;
            // The editor must be an ObjectEditor; the cast throws InvalidCastException for any
            // other editor.
            var objEditor = (ObjectEditor)editor;

            RectTransform parent = null;

            // The last entry of AllParentsAndSelf supplies both the fallback root panel and the
            // hints that hold the PropertyTabView.
            var cur = property.AllParentsAndSelf.Last();
            if (CategoryName != null)
            {
                // SingleOrDefault returns null when no handler has the name and throws when more
                // than one has it.
                var group = objEditor.CategoryHandlers.Where(x => x.CategoryName == CategoryName).SingleOrDefault();

                if (group == null)
                {
                    Log.Warn(
                        "Could not find category with name '{0}' for decorator '{1}', using default category group",
                        CategoryName, GetType().PrettyName());
                }
                else
                {
                    parent = group.ContentPanel;
                }
            }

            // Reached when CategoryName is null or when the named category was not found.
            if (parent == null)
            {
                parent = cur.Editor.RootPanel.RectTransform;
            }

            var propView = cur.Hints.Get<PropertyTabView>("PropertyView");

            if (ButtonUiSchemaKeys != null)
            {
                SpawnPropertyButtonProperty(parent, propView);
            }
            else if (ButtonTexts != null)
            {
                SpawnAutoButtonProperty(parent, propView);
            }
        }

        void SpawnAutoButtonProperty(RectTransform parent, PropertyTabView propView)
        {
            _splitPanel = _splitPanelPool.Spawn(_settings.Padding, parent, propView);
            _layoutHandler = new GameObject("ButtonList").AddComponent<RectTransform>().gameObject.AddComponent<MgHorizontalLayoutHandler>();
            _layoutHandler.Spacing = _settings.Spacing;

            _layoutHandler.RectTransform.SetParent(_splitPanel.RightSide, false);
            // Pivot and both anchors at (0, 1) pin the list to the top-left corner of the right
            // side before it is stretched horizontally.
            _layoutHandler.RectTransform.pivot = new Vector2(0, 1);
            _layoutHandler.RectTransform.anchorMin = new Vector2(0, 1);
            _layoutHandler.RectTransform.anchorMax = new Vector2(0, 1);
            _layoutHandler.RectTransform.FillToParentHorizontal();

            // The height follows the preferred size of the child buttons.
            _layoutHandler.gameObject.AddComponent<MgChildSizeFitter>().VerticalExpandMode = MgChildSizeFitter.VerticalExpandModes.PreferredSize;

            for (int i = 0; i < ButtonTexts.Count; i++)
            {
                var button = _autoSizedButtonPool.Spawn(_layoutHandler.RectTransform);

                // A C# for loop shares one variable across iterations, so capturing i would make
                // every handler see the final value: with three buttons, every click would report
                // 3 instead of 0, 1 or 2.
                var closedI = i;
                // Adding the subscription to _subs lets OnDespawned end it with a single Flush.
                button.Button.MouseClickStream.Use().Subscribe(_ =>
                {
                    OnClickedButton(closedI);
                }).AddTo(_subs);

                button.Text.text = ButtonTexts[i];
                button.Text.Tooltip = ButtonTooltips[i];
                _autoSizeButtons.Add(button);
            }
        }

        void SpawnPropertyButtonProperty(RectTransform parent, PropertyTabView propView)
        {
            // Uses PanelPadding rather than Padding, so the two button styles can sit in panels
            // with different padding.
            _splitPanel = _splitPanelPool.Spawn(_settings.PanelPadding, parent, propView);

            _layoutHandler = new GameObject("ButtonList").AddComponent<RectTransform>().gameObject.AddComponent<MgHorizontalLayoutHandler>();
            _layoutHandler.RectTransform.SetParent(_splitPanel.RightSide, false);
            _layoutHandler.RectTransform.pivot = new Vector2(0, 1);
            _layoutHandler.RectTransform.anchorMin = new Vector2(0, 1);
            _layoutHandler.RectTransform.anchorMax = new Vector2(0, 1);
            _layoutHandler.RectTransform.FillToParentHorizontal();
            _layoutHandler.HorizontalEdge = RectTransform.Edge.Right;
            _layoutHandler.PaddingStart = _settings.ButtonPaddingStart;
            _layoutHandler.Spacing = _settings.ButtonSpacing;
            _layoutHandler.Indent = _settings.ButtonPaddingTop;
            _layoutHandler.gameObject.AddComponent<MgChildSizeFitter>().VerticalExpandMode =
                MgChildSizeFitter.VerticalExpandModes.PreferredSize;

            for (int i = 0; i < ButtonUiSchemaKeys.Count; i++)
            {
                var button = _propertyButtonFactory.Create(ButtonUiSchemaKeys[i], _layoutHandler.RectTransform);
                var closedI = i;
                button.Button.MouseClickStream.Use().Subscribe(_ =>
                {
                    OnClickedButton(closedI);
                }).AddTo(_subs);

                // For example, three keys with two tooltips leaves the third button without a
                // tooltip.
                if (ButtonTooltips.Count > i)
                {
                    button.Text.Tooltip = ButtonTooltips[i];
                }

                _propertyButtons.Add(button);
            }
        }

        public virtual void OnDespawned()
        {
            // Subscriptions are ended before the buttons are released, so no click handler stays
            // attached to a button that is being returned or disposed.
            _subs.Flush();

            if (_propertyButtons != null)
            {
                foreach (var button in _propertyButtons)
                {
                    // Clearing the tooltip keeps it from staying on a reused button.
                    button.Text.Tooltip = null;
                    button.Dispose();
                }

                _propertyButtons.Clear();
            }

            if (_autoSizeButtons != null)
            {
                foreach (var button in _autoSizeButtons)
                {
                    button.Text.Tooltip = null;
                    button.Despawn();
                }

                _autoSizeButtons.Clear();
            }

            GameObject.Destroy(_layoutHandler.gameObject);

            _splitPanel.Despawn();

            // Resets the fields so the assertions in the next OnSpawned pass.
            SetDefaults();
        }

        public void Update()
        {
        }

        /// <summary>
        /// Receives the index of the clicked button, which matches its position in
        /// ButtonUiSchemaKeys or ButtonTexts.
        /// </summary>
        protected abstract void OnClickedButton(int index);
        public abstract void Despawn();

        /// <summary>
        /// These are readonly and reused across spawns, and OnDespawned empties them each time.
        /// </summary>
        readonly DisposeGroup _subs = new DisposeGroup();
        readonly List<AutoSizeButton> _autoSizeButtons = new List<AutoSizeButton>();
        readonly List<PropertyButton> _propertyButtons = new List<PropertyButton>();
    }
}
