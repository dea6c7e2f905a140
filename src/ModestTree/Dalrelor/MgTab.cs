/*
 * Implements a tabbed UI control. It keeps a list of pages, and each page pairs a toggle button
 * with a content panel that is parented under the tab's shared ContentPanel. Zenject calls
 * Initialize, which resolves the injected or serialized panels, checks the required pieces,
 * initializes the serialized pages and then runs UpdateLayout. AddTab builds more pages at runtime
 * through ToggleButtonFactory. Pressing a page's toggle calls back into SetCurrent, which hides
 * the old content, shows the new content and pushes a Unit on TabChangeStream. UpdateLayout places
 * the toggles according to TabToggleLayout and, if no page is current yet, selects the first page.
 */
using ModestTree.Dalrelor.Internal;
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.EventSystems;
using Zenject;
using Object = UnityEngine.Object;

namespace ModestTree.Dalrelor
{
    [AddComponentMenu("MGUI/Mg Tab", 32)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(MgUnityInputDispatcher))]
    public class MgTab : UIBehaviour, IMgTab
    {
        /// <summary>
        /// Emits a Unit each time SetCurrent switches to a different page. It is exposed as an
        /// observable through TabChangeStream.
        /// </summary>
        private readonly Subject _tabChangeStream = new Subject();

        /// <summary>
        /// Holds the pages set up in the inspector, and AddTab appends runtime pages to it. List
        /// order decides toggle placement from left to right in UpdateLayout, and index 0 is the
        /// page selected by default.
        /// </summary>
        [SerializeField]
        private List<MgTabPage> _tabs = new List<MgTabPage>();

        /// <summary>
        /// Assigned in Initialize and passed to UiFactoryPrefab by ToggleButtonFactory. A factory
        /// built from the template before injection would receive a null builder.
        /// </summary>
        private IUiBuilder _uiBuilder;

        [SerializeField]
        private MgControlImpl _impl;

        /// <summary>
        /// Holds the page whose content is shown. It stays null until UpdateLayout selects Tabs[0].
        /// </summary>
        private IMgTabPage _current;

        /// <summary>
        /// When this is not serialized, Initialize adds one to ToggleButtonsArea. If it is still
        /// missing after that, the ToggleGroup getter adds one to ToggleButtonsRoot instead.
        /// </summary>
        [SerializeField]
        private MgToggleGroup _toggleGroup;

        [SerializeField]
        private MgControl _contentPanel;

        [SerializeField]
        private RectTransform _toggleButtonsArea;

        /// <summary>
        /// When this is unset, the ToggleButtonsRoot getter creates it lazily as a child of
        /// ToggleButtonsArea.
        /// </summary>
        [SerializeField]
        private RectTransform _toggleButtonsRoot;

        [SerializeField]
        private GameObject _toggleButtonTemplate;

        /// <summary>
        /// Caches the factory chosen by ToggleButtonFactory. The ToggleButtonTemplate setter clears
        /// it.
        /// </summary>
        private IUiFactory _toggleButtonFactory;

        /// <summary>
        /// Optional injected factory. It is used only when no toggle button template is set.
        /// </summary>
        private UiFactoryExternal _legacyToggleUiFactory;

        [SerializeField]
        private MgTabPageToggleLayout _tabToggleLayout;

        public MgTab()
        {
            // RectTransform, Events and the disposables flushed in OnDestroy all go through this
            // shared control implementation.
            _impl = new MgControlImpl(this);
        }

        public GameObject ToggleButtonTemplate
        {
            get
            {
                return _toggleButtonTemplate;
            }

            set
            {
                _toggleButtonTemplate = value;
                // Dropping the cached factory makes the next ToggleButtonFactory read build a new
                // factory from the new template.
                _toggleButtonFactory = null;
            }
        }

        public IUiFactory ToggleButtonFactory
        {
            get
            {
                // A template takes priority over the legacy factory. Once a factory is chosen it
                // is cached, so the legacy factory is only used if no template was set at the
                // first read.
                if (_toggleButtonFactory == null && _toggleButtonTemplate != null)
                {
                    _toggleButtonFactory = new UiFactoryPrefab(_uiBuilder, _toggleButtonTemplate);
                }

                if (_toggleButtonFactory == null && _legacyToggleUiFactory != null)
                {
                    _toggleButtonFactory = _legacyToggleUiFactory;
                }

                return _toggleButtonFactory;
            }
        }

        [Inject]
        public void Initialize(
            IUiBuilder uiBuilder,
            [InjectOptional] MgControl contentPanel, [InjectOptional] RectTransform toggleButtonsArea, [InjectOptional] UiFactoryExternal toggleUiFactory)
        {
            // Runs in this order: store the builder, merge the injected values, validate, ensure a
            // toggle group, initialize the pages, then lay out.
            _uiBuilder = uiBuilder;
            // An injected value replaces the serialized one only when it is non-null. Otherwise
            // the inspector value is kept.
            _contentPanel = contentPanel ?? _contentPanel;
            _toggleButtonsArea = toggleButtonsArea ?? _toggleButtonsArea;
            _legacyToggleUiFactory = toggleUiFactory;

            // A toggle source (template or legacy factory), a button area and a content panel are
            // all required. The first one missing throws, with this object's name in the message.
            if (ToggleButtonTemplate == null && _legacyToggleUiFactory == null)
            {
                throw Assert.CreateException("ToggleButtonTemplate missing from " + this.GetType().Name + " '{0}'", name);
            }

            if (ToggleButtonsArea == null)
            {
                throw Assert.CreateException("ToggleButtonsArea missing from " + this.GetType().Name + " '{0}'", name);
            }

            if (ContentPanel == null)
            {
                throw Assert.CreateException("ContentPanel missing from " + this.GetType().Name + " '{0}'", name);
            }

            // The group must exist before the pages are initialized, because each
            // MgTabPage.Initialize registers its toggle with owner.ToggleGroup.
            if (_toggleGroup == null)
            {
                _toggleGroup = ToggleButtonsArea.GetOrAddComp<MgToggleGroup>();
            }

            // Each serialized page builds its registries, parents its content under ContentPanel,
            // wires its toggle and hides itself.
            _tabs.ForEach(x => x.Initialize(this));

            // Positions every toggle and makes the first page current.
            UpdateLayout();
        }

        public IMgControl ContentPanel
        {
            get
            {
                return _contentPanel;
            }

            set
            {
                // The cast means only MgControl instances are accepted. Any other IMgControl
                // throws InvalidCastException.
                _contentPanel = (MgControl)value;
            }
        }

        public RectTransform ToggleButtonsRoot
        {
            get
            {
                if (_toggleButtonsRoot == null)
                {
                    if (ToggleButtonsArea == null)
                    {
                        throw Assert.CreateException("ToggleButtonsArea is not set.");
                    }

                    // The new root starts with a default rect. UpdateLayout later stretches or
                    // centers it inside ToggleButtonsArea.
                    _toggleButtonsRoot = new GameObject("ToggleButtonsRoot").AddComponent<RectTransform>();
                    _toggleButtonsRoot.transform.SetParent(ToggleButtonsArea.transform);
                }

                return _toggleButtonsRoot;
            }
        }

        public RectTransform ToggleButtonsArea
        {
            get
            {
                return _toggleButtonsArea;
            }

            set
            {
                _toggleButtonsArea = value;
            }
        }

        public IMgToggleGroup ToggleGroup
        {
            get
            {
                if (_toggleGroup == null)
                {
                    // Fallback for reads before Initialize has placed a group on
                    // ToggleButtonsArea.
                    _toggleGroup = ToggleButtonsRoot.GetOrAddComp<MgToggleGroup>();
                }

                return _toggleGroup;
            }
        }

        public RectTransform RectTransform
        {
            get
            {
                return _impl.RectTransform;
            }
        }

        public IMgControlEvents Events
        {
            get
            {
                return _impl.Events;
            }
        }

        public IReadOnlyList<IMgTabPage> Tabs
        {
            get
            {
                return _tabs;
            }
        }

        public IMgTabPage CurrentTab
        {
            get
            {
                return _current;
            }
        }

        public IObservableRx<Unit> TabChangeStream
        {
            get
            {
                return _tabChangeStream;
            }
        }

        public MgTabPageToggleLayout TabToggleLayout
        {
            get
            {
                return _tabToggleLayout;
            }
            set
            {
                _tabToggleLayout = value;
            }
        }

        public IMgTabPage AddTab(string title, GameObject tabPage)
        {
            // The factory creates the toggle under ToggleButtonsRoot. Its root GameObject then
            // becomes the toggle template that MgTabPage wraps in a UiRegistry.
            var registry = ToggleButtonFactory.Create(ToggleButtonsRoot);
            // The constructor runs Initialize before the object initializer assigns Title. This
            // means the Title setter, not Initialize, writes the title into the label.
            var newTabPage = new MgTabPage(this, registry.Root, tabPage) { Title = title };
            _tabs.Add(newTabPage);
            // Places the new toggle. If it is the first page, it also becomes current.
            UpdateLayout();
            return newTabPage;
        }

        public void SetCurrent(IMgTabPage tab)
        {
            // Selecting the page that is already current does nothing and emits nothing. Otherwise
            // the old content is hidden before the new content is shown, and subscribers are
            // notified only after CurrentTab has changed.
            if (tab != _current)
            {
                _current.Hide();
                _current = tab;
                _current.Show();
                _tabChangeStream.OnNext(Unit.Default);
            }
        }

        public void SetCurrent(string tag)
        {
            // List.Find returns the first page whose Tag matches, or null. Tag is not serialized
            // and is only set from code.
            SetCurrent(_tabs.Find(x => x.Tag == tag));
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Disposes subscriptions registered through _impl.
            _impl.FlushDisposables();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            // Left-aligned offsets depend only on each toggle's own width, so a resize does not
            // need a relayout. Fill and center layouts depend on the area's width, so they are
            // recomputed.
            if (_tabToggleLayout != MgTabPageToggleLayout.LeftAligned)
            {
                UpdateLayout();
            }
        }

        private void UpdateLayout()
        {
            // Moves the root to the end of the sibling list, so it is drawn above the other
            // children of ToggleButtonsArea.
            ToggleButtonsRoot.transform.SetAsLastSibling();

            float offset = 0f;
            // Only FillHorizontal uses this width. For example, an area 600 wide with 3 tabs gives
            // 200 per toggle. With no tabs the float division yields infinity, and the per-tab
            // loop never reads it.
            float toggleWidth = ToggleButtonsArea.rect.width / Tabs.Count;
            switch (_tabToggleLayout)
            {
                case MgTabPageToggleLayout.LeftAligned:
                case MgTabPageToggleLayout.FillHorizontal:
                    {
                        ToggleButtonsRoot.FillToParent();
                        break;
                    }

                case MgTabPageToggleLayout.CenterAligned:
                    {
                        // The root is made as wide as the toggles combined and centered. For
                        // example, widths 100, 150 and 50 give a centered root 300 wide.
                        float widthSum = 0f;
                        foreach (var tab in Tabs)
                        {
                            widthSum += tab.Toggle.RectTransform.sizeDelta.x;
                        }

                        ToggleButtonsRoot.SetRect(HorzAnchor.Center, HorzEdge.Center, 0f, widthSum);
                        break;
                    }
            }

            foreach (var tab in Tabs)
            {
                switch (_tabToggleLayout)
                {
                    case MgTabPageToggleLayout.LeftAligned:
                    case MgTabPageToggleLayout.CenterAligned:
                        {
                            // Places the toggles edge to edge. Widths 100 and 150 put them at x =
                            // 0 and x = 100. This works because MgTabPage.Initialize sets each
                            // toggle's pivot to the left edge.
                            tab.Toggle.RectTransform.anchoredPosition = new Vector2(offset, 0f);
                            offset += tab.Toggle.RectTransform.sizeDelta.x;
                            break;
                        }

                    case MgTabPageToggleLayout.FillHorizontal:
                        {
                            // Gives every toggle an equal share. With a width of 200 the left
                            // edges fall at 0, 200 and 400.
                            tab.Toggle.RectTransform.SetRect(HorzAnchor.Left, HorzEdge.Left, offset, toggleWidth);
                            offset += toggleWidth;
                            break;
                        }
                }
            }

            // Default selection. It runs only while nothing is current, so later relayouts leave
            // the user's choice alone.
            if (_current == null && Tabs.Count > 0)
            {
                _current = Tabs[0];
                _current.Show();
                _current.Toggle.IsOn = true;
            }
        }

        /// <summary>
        /// The explicit IMgElementBase and IMgControlBase members forward to the Unity component's
        /// own members.
        /// </summary>
        string IMgElementBase.name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }

        GameObject IMgElementBase.gameObject
        {
            get
            {
                return gameObject;
            }
        }

        Transform IMgElementBase.transform
        {
            get
            {
                return transform;
            }
        }

        bool IMgElementBase.enabled
        {
            get
            {
                return enabled;
            }

            set
            {
                enabled = value;
            }
        }

        MgControlImpl IMgControlBase.Impl
        {
            get
            {
                return _impl;
            }
        }

        [Serializable]
        public class MgTabPage : IMgTabPage
        {
            [SerializeField]
            private GameObject _tabToggleTemplate;

            private IUiRegistry _tabToggleRegistry;

            [SerializeField]
            private GameObject _tabPageTemplate;

            private IUiRegistry _tabPageRegistry;

            [SerializeField]
            private string _title;

            [SerializeField]
            private Color _selectedColor;

            [SerializeField]
            private Color _unselectedColor;

            [SerializeField]
            private MgText _text;

            [SerializeField]
            private MgToggle _toggle;

            [SerializeField]
            private MgControl _contentPanel;

            /// <summary>
            /// Used by AddTab for runtime pages. Serialized pages get their templates from the
            /// inspector and are initialized by MgTab.Initialize.
            /// </summary>
            public MgTabPage(MgTab tab, GameObject tabToggle, GameObject tabPage)
            {
                _tabToggleTemplate = tabToggle;
                _tabPageTemplate = tabPage;
                Initialize(tab);
            }

            /// <summary>
            /// Only SetCurrent(string) reads this.
            /// </summary>
            public string Tag { get; set; }

            public string Title
            {
                get
                {
                    return _title;
                }

                set
                {
                    _title = value;
                    // Updates the label when one was found. Before Initialize the text is null, so
                    // only the stored value changes.
                    UpdateTitleLabel(value);
                }
            }

            public IMgToggle Toggle
            {
                get
                {
                    return _toggle;
                }
            }

            public IMgControl ContentPanel
            {
                get
                {
                    return _contentPanel;
                }
            }

            public IMgText Text
            {
                get
                {
                    return _text;
                }
            }

            public Color SelectedColor
            {
                get
                {
                    return _selectedColor;
                }

                set
                {
                    _selectedColor = value;
                }
            }

            public Color UnselectedColor
            {
                get
                {
                    return _unselectedColor;
                }

                set
                {
                    _unselectedColor = value;
                }
            }

            public T CreateToggleView<T>() where T : class, new()
            {
                // Delegates to the toggle registry.
                return _tabToggleRegistry.CreateView<T>();
            }

            public T CreateContentView<T>() where T : class, new()
            {
                // Delegates to the content registry.
                return _tabPageRegistry.CreateView<T>();
            }

            public void Hide()
            {
                // Hide and Show only switch the content panel's GameObject on or off. The toggle's
                // on state is handled separately by the group and by UpdateLayout.
                _contentPanel.gameObject.SetActive(false);
            }

            public void Show()
            {
                _contentPanel.gameObject.SetActive(true);
            }

            /// <summary>
            /// Registries are created only when null, so a repeated call reuses the existing ones
            /// instead of wrapping the templates again.
            /// </summary>
            public void Initialize(MgTab owner)
            {
                Assert.IsNotNull(_tabToggleTemplate);

                if (_tabToggleRegistry == null)
                {
                    _tabToggleRegistry = new UiRegistry(_tabToggleTemplate);
                }

                Assert.IsNotNull(_tabPageTemplate);

                if (_tabPageRegistry == null)
                {
                    _tabPageRegistry = new UiRegistry(_tabPageTemplate);
                }

                _contentPanel = _tabPageRegistry.GetRoot<MgControl>();
                // Parents the content under the owner's panel and stretches it to fill, so every
                // page occupies the same area.
                _contentPanel.RectTransform.SetParent(owner.ContentPanel.RectTransform);
                _contentPanel.RectTransform.FillToParent();

                _toggle = _tabToggleRegistry.GetRoot<MgToggle>();

                // A left pivot makes the anchoredPosition and SetRect offsets that
                // MgTab.UpdateLayout applies mean the toggle's left edge.
                _toggle.RectTransform.pivot = new Vector2(0f, 0.5f);
                _toggle.RectTransform.SetRect(HorzAnchor.Left, HorzEdge.Left, 0f);
                // Stretches the toggle vertically to the height of ToggleButtonsRoot, centered
                // vertically.
                _toggle.RectTransform.SetRect(VertAnchor.Stretch, VertEdge.Center, 0f, owner.ToggleButtonsRoot.rect.height);

                // These fields are optional
                _tabToggleRegistry.TryGet("Title", out _text);
                // The selected and unselected colors are read from registry entries. They are
                // applied to Text only when the toggle's value changes.
                _tabToggleRegistry.TryGet("SelectedText", out _selectedColor);
                _tabToggleRegistry.TryGet("UnselectedText", out _unselectedColor);

                // Every page starts unselected. UpdateLayout turns on the first page's toggle.
                Toggle.IsOn = false;

                // On press, the group is notified first and then the page switches. Both
                // subscriptions are tied to the toggle's lifetime with AddTo.
                Toggle.Events.ControlPress.Subscribe(args =>
                {
                    owner.ToggleGroup.NotifyToggleOn(Toggle);
                    owner.SetCurrent(this);
                }).AddTo(Toggle);

                owner.ToggleGroup.RegisterToggle(Toggle);
                Toggle.Group = owner.ToggleGroup;

                if (Title != null)
                {
                    UpdateTitleLabel(Title);
                }

                Toggle.ValueChangeStream.Subscribe(value =>
                {
                    // Recolors the label, if there is one, to the selected or unselected color
                    // whenever the toggle's state flips.
                    if (Text != null)
                    {
                        Text.Color = value.IsOn ? this.SelectedColor : this.UnselectedColor;
                    }
                }).AddTo(Toggle);

                // Pages stay hidden until they become current.
                Hide();
            }

            private void UpdateTitleLabel(String title)
            {
                if (_text != null)
                {
                    _text.Text = title;
                }
            }
        }
    }
}
