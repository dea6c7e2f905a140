/*
 * Builds pooled two-column rows, with a label on the left and a value on the right, and keeps the
 * label/value split aligned across all rows of the same property tab. Each panel registers with
 * the manager on spawn and unregisters on despawn, and the manager groups panels by their
 * PropertyTabView. After every canvas layout pass, the manager computes one label edge per tab
 * from the tab's content width and the minimum width and percentage in settings. It then converts
 * that edge into each row's own fraction, so rows whose left edges differ still line up. The pool
 * creates each panel's GameObjects once in OnCreated and only reparents them on spawn and despawn.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class PropertiesSplitPanelManager : DisposableCollectorBase, IInitializable
    {
        /// <summary>
        /// Supplies LabelMinWidth and LabelWidthPercent for the split calculation.
        /// </summary>
        readonly CommonPropertiesSettings _settings;

        /// <summary>
        /// The lists come from ListPool and are returned to it when they become empty.
        /// </summary>
        readonly Dictionary<PropertyTabView, List<PropertiesSplitPanel>> _panels = new Dictionary<PropertyTabView, List<PropertiesSplitPanel>>();

        public PropertiesSplitPanelManager(CommonPropertiesSettings settings)
        {
            _settings = settings;
        }

        public void Initialize()
        {
            // Split values are recomputed after each completed layout, so the flattened rects read
            // below reflect the finished layout.
            MgCanvasUpdateRegistry.instance.LayoutCompleteStream
                .Subscribe(_ => UpdateLabelPercentage())
                .AddTo(this);
        }

        void UpdateLabelPercentage()
        {
            foreach (var pair in _panels)
            {
                var propertyView = pair.Key;
                var panels = pair.Value;
                // Tabs whose content panel has no canvas are skipped on this pass.
                var canvas = propertyView.ContentPanel.MgCanvas;

                if (canvas != null)
                {
                    var propViewRect = canvas.CoordHelper.FlattenRectTransform(propertyView.ContentPanel.RectTransform);
                    // This is an absolute x position. For example, with Left 100, Width 400, a 0.3
                    // percent and a 150 minimum: max(150, 120) = 150, giving labelWidth 250.
                    float labelWidth = propViewRect.Left + Mathf.Max(_settings.LabelMinWidth, propViewRect.Width * _settings.LabelWidthPercent);

                    for (int i = 0; i < panels.Count; i++)
                    {
                        var panel = panels[i];
                        var hi = canvas.CoordHelper.FlattenRectTransform(panel.RootPanel.RectTransform);
                        // Converts the edge into a fraction of this row. For example, a row with
                        // Left 120 and Width 380 gets (250 - 120) / 380 ≈ 0.342. The result is
                        // passed on as is.
                        float percent = (labelWidth - hi.Left) / hi.Width;
                        panel.SetSplitPercent(percent);
                    }
                }
            }
        }

        public void Add(PropertiesSplitPanel panel)
        {
            List<PropertiesSplitPanel> list;
            if (!_panels.TryGetValue(panel.PropertyView, out list))
            {
                // The first panel for a tab gets a pooled list.
                list = ListPool<PropertiesSplitPanel>.Instance.Spawn();
                _panels.Add(panel.PropertyView, list);
            }
            list.Add(panel);
        }

        public void Remove(PropertiesSplitPanel panel)
        {
            // The panel must have been added earlier; the dictionary indexer throws for a tab that
            // has no entry.
            var list = _panels[panel.PropertyView];
            list.RemoveWithConfirm(panel);

            // Empty lists are removed and returned to the pool, so the layout pass stops visiting
            // that tab.
            if (list.Count == 0)
            {
                _panels.RemoveWithConfirm(panel.PropertyView);
                ListPool<PropertiesSplitPanel>.Instance.Despawn(list);
            }
        }
    }

    public class PropertiesSplitPanel
    {
        readonly PropertiesSplitPanelManager _manager;

        readonly Pool _pool;

        MgUiControl _rootPanel;
        PropertyTabView _propertyView;
        RectTransform _rightSide;
        RectTransform _leftSide;
        MgChildSizeFitter _rootChildFitter;
        MgImage _background;

        /// <summary>
        /// Static counter used only to give each root GameObject a distinct name.
        /// </summary>
        static int _instanceCount = 0;

        public PropertiesSplitPanel(PropertiesSplitPanelManager manager, Pool pool)
        {
            _pool = pool;
            _manager = manager;
        }

        public PropertyTabView PropertyView
        {
            get { return _propertyView; }
        }

        public MgImage Background
        {
            get { return _background; }
        }

        public MgUiControl RootPanel
        {
            get { return _rootPanel; }
        }

        public RectTransform LeftSide
        {
            get { return _leftSide; }
        }

        public RectTransform RightSide
        {
            get { return _rightSide; }
        }

        /// <summary>
        /// Called once per pooled instance from Pool.OnCreated. It builds the root, a transparent
        /// background, and the Value and Label children with an initial 0.3 split, each given a
        /// min-size vertical child fitter.
        /// </summary>
        void Initialize(Transform inactiveParent)
        {
            _rootPanel = new GameObject("PropertiesSplitPanel" + (_instanceCount++)).AddComponent<MgUiControl>();
            var rootRt = _rootPanel.RectTransform;
            rootRt.SetParent(inactiveParent, false);
            // Top-anchored and stretched horizontally with zero size delta, so the width follows
            // the parent and the fitter sets the height.
            rootRt.pivot = new Vector2(0, 1);
            rootRt.anchorMin = new Vector2(0, 1);
            rootRt.anchorMax = new Vector2(1, 1);
            rootRt.sizeDelta = Vector2.zero;
            rootRt.anchoredPosition = Vector2.zero;

            _background = rootRt.gameObject.AddComponent<MgImage>();
            _background.color = Color.clear;

            _rightSide = new GameObject("Value").AddComponent<RectTransform>();
            _rightSide.SetParent(rootRt, false);
            _rightSide.anchorMin = new Vector2(0.3f, 1);
            _rightSide.anchorMax = new Vector2(1, 1);
            _rightSide.sizeDelta = new Vector2(0, 0);
            _rightSide.anchoredPosition = Vector2.zero;
            _rightSide.pivot = new Vector2(0, 1);

            _leftSide = new GameObject("Label").AddComponent<RectTransform>();
            _leftSide.SetParent(rootRt, false);
            _leftSide.anchorMin = new Vector2(0, 1);
            _leftSide.anchorMax = new Vector2(0.3f, 1);
            _leftSide.pivot = new Vector2(0, 1);
            _leftSide.anchoredPosition = Vector2.zero;
            _leftSide.sizeDelta = new Vector2(0, 0);

            _rootChildFitter = AddChildSizeFitter(rootRt);
            AddChildSizeFitter(_leftSide);
            AddChildSizeFitter(_rightSide);
        }

        MgChildSizeFitter AddChildSizeFitter(RectTransform rt)
        {
            var fitter = rt.gameObject.AddComponent<MgChildSizeFitter>();
            fitter.VerticalExpandMode = MgChildSizeFitter.VerticalExpandModes.MinSize;
            return fitter;
        }

        /// <summary>
        /// Moves the shared edge, so the label ends and the value starts at the same fraction of
        /// the row, for example 0.342.
        /// </summary>
        public void SetSplitPercent(float percent)
        {
            LeftSide.anchorMax = new Vector2(percent, 1);
            RightSide.anchorMin = new Vector2(percent, 1);
        }

        void OnSpawned(float padding, Transform parent, PropertyTabView propertyView)
        {
            Assert.IsNull(_propertyView);
            // Pooled panels stay active; OnDespawned reactivates them, so a panel hidden by a
            // caller is visible again when reused.
            Assert.That(_rootPanel.gameObject.activeSelf);

            _propertyView = propertyView;

            _rootPanel.RectTransform.SetParent(parent, false);
            // Padding is applied both as vertical padding on the root fitter and as a downward
            // offset of both columns.
            _rootChildFitter.PaddingVertical = padding;

            _leftSide.anchoredPosition = new Vector2(0, -padding);
            _rightSide.anchoredPosition = new Vector2(0, -padding);

            // Registration comes after _propertyView is set, because Add groups panels by
            // PropertyView.
            _manager.Add(this);
        }

        void OnDespawned(Transform inactiveParent)
        {
            // Unregistering comes first, while _propertyView is still set, because Remove looks up
            // the list by it.
            _manager.Remove(this);

            _rootPanel.RectTransform.SetParent(inactiveParent, false);
            _rootPanel.gameObject.SetActive(true);
            _propertyView = null;
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        /// <summary>
        /// Spawn arguments are the padding, the parent transform and the owning tab view.
        /// </summary>
        public class Pool : MemoryPool<float, Transform, PropertyTabView, PropertiesSplitPanel>
        {
            Transform _inactiveRoot;

            public Pool(Transform inactiveRoot)
            {
                _inactiveRoot = inactiveRoot;
            }

            protected override void OnCreated(PropertiesSplitPanel item)
            {
                item.Initialize(_inactiveRoot);
            }

            protected override void Reinitialize(float padding, Transform parent, PropertyTabView propView, PropertiesSplitPanel item)
            {
                item.OnSpawned(padding, parent, propView);
            }

            protected override void OnDespawned(PropertiesSplitPanel item)
            {
                item.OnDespawned(_inactiveRoot);
            }
        }
    }
}
