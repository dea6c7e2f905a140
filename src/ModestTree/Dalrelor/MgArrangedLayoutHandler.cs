/*
 * Places a RectTransform's active children one after another, either in a row starting from the
 * left or right edge or in a column starting from the top, using a start padding, an indent on the
 * cross axis and a fixed spacing. Changing a setting, resizing this rect, changing its children or
 * changing a child's dimensions calls SetDirty, which queues the transform with
 * MgCanvasUpdateRegistry. The registry then calls Rebuild once per update phase. The Layout phase
 * refreshes the child cache and anchors, and a later phase places the children from that cache.
 * OnEnable subscribes to the child dimensions watcher and OnDisable releases that subscription, so
 * the two must stay paired.
 */
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Shared base for the row and column handlers: it owns the child cache, the spacing, dirty
    /// marking and the watcher subscription, and leaves Rebuild and LayoutPriority to the
    /// subclasses.
    /// </summary>
    [ExecuteInEditMode]
    [DisallowMultipleComponent]
    public abstract class MgSequentialLayoutHandler : MgMonoBehaviourEvents, IMgChildLayoutWatcher, IMgCanvasElement
    {
        /// <summary>
        /// Active RectTransform children in sibling order, refilled in each Layout phase; the
        /// placement phase reads it, so it is only as fresh as the last Layout pass.
        /// </summary>
        readonly List<RectTransform> _rectChildren = new List<RectTransform>();

        [SerializeField]
        float _spacing;

        /// <summary>
        /// Holds the one subscription to the child dimensions stream between OnEnable and
        /// OnDisable.
        /// </summary>
        readonly DisposeGroup _subscriptions = new DisposeGroup();

        Transform IMgCanvasElement.transform
        {
            get { return this.transform; }
        }

        public abstract int LayoutPriority { get; }

        public abstract void Rebuild(MgCanvasUpdate executing);

        public RectTransform RectTransform
        {
            get { return (RectTransform) transform; }
        }

        protected List<RectTransform> RectChildren
        {
            get { return _rectChildren; }
        }

        public float Spacing
        {
            get
            {
                return _spacing;
            }

            set
            {
                // Only a real change queues a rebuild, so assigning the current value does
                // nothing; the other setters follow the same rule.
                if (_spacing != value)
                {
                    _spacing = value;
                    SetDirty();
                }
            }
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();

            // A new size for this rect changes where the children fit, so they are placed again.
            SetDirty();
        }

        protected virtual void OnTransformChildrenChanged()
        {
            SetDirty();
        }

        void OnChildTransformChanged()
        {
            SetDirty();
        }

        protected void SetDirty()
        {
            // Don't do anything if disabled
            if (!IsActive)
            {
                return;
            }

            // The registry ignores this while it is inside a layout pass, so resizes caused by
            // this handler's own placement don't queue another rebuild in the same pass.
            MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(transform);
        }

        /// <summary>
        /// Children that aren't RectTransforms or are inactive in the hierarchy are skipped and
        /// take no space; sibling order decides the placement order.
        /// </summary>
        protected void UpdateChildrenCache()
        {
            _rectChildren.Clear();
            for (int i = 0; i < RectTransform.childCount; i++)
            {
                var child = RectTransform.GetChild(i) as RectTransform;

                if (child != null && child.gameObject.activeInHierarchy)
                {
                    _rectChildren.Add(child);
                }
            }
        }

        /// <summary>
        /// Completion callbacks from the registry; these handlers keep no per-pass state, so there
        /// is nothing to reset.
        /// </summary>
        public void LayoutComplete()
        { }

        public void GraphicUpdateComplete()
        { }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
            // Guards against subscribing twice: OnDisable must have flushed the previous
            // subscription before the handler is enabled again.
            Assert.That(_subscriptions.IsEmpty);
            gameObject.GetOrAddComp<MgChildRectTransformDimensionsWatcher>()
                .ChildRectTransformDimensionsChangeStream.Subscribe(OnChildTransformChanged).AddTo(_subscriptions);
        }

        protected override void OnDisable()
        {
            // Dropping the subscription first stops child size changes from marking a disabled
            // handler dirty.
            _subscriptions.Flush();

            // Calls the registry directly rather than through SetDirty, so the IsActive check is
            // skipped; the registry also queues each parent in an unbroken chain of child layout
            // watchers.
            MgCanvasUpdateRegistry.RegisterTransformForLayoutRebuild(transform);
            base.OnDisable();
        }
    }

    // Copied and modified from UnityEngine.UI.HorizontalLayoutGroup
    public class MgHorizontalLayoutHandler : MgSequentialLayoutHandler
    {
        /// <summary>
        /// When set, each child is stretched to the parent's height minus Indent instead of keeping
        /// its own height.
        /// </summary>
        [SerializeField]
        bool _controlHeight;

        [SerializeField]
        float _paddingStart;

        /// <summary>
        /// Offset from the top edge on the cross axis.
        /// </summary>
        [SerializeField]
        float _indent;

        /// <summary>
        /// Edge the row starts from; with Right, children are placed from the right edge inward, in
        /// sibling order.
        /// </summary>
        [SerializeField]
        RectTransform.Edge _horizontalEdge;

        public float PaddingStart
        {
            get
            {
                return _paddingStart;
            }

            set
            {
                if (_paddingStart != value)
                {
                    _paddingStart = value;
                    SetDirty();
                }
            }
        }

        /// <summary>
        /// Only breaks ties between queued elements at the same depth in the registry's sort.
        /// </summary>
        public override int LayoutPriority
        {
            get { return 1; }
        }

        public float Indent
        {
            get
            {
                return _indent;
            }

            set
            {
                if (_indent != value)
                {
                    _indent = value;
                    SetDirty();
                }
            }
        }

        public bool ControlHeight
        {
            get
            {
                return _controlHeight;
            }

            set
            {
                if (_controlHeight != value)
                {
                    _controlHeight = value;
                    SetDirty();
                }
            }
        }

        public RectTransform.Edge HorizontalEdge
        {
            get
            {
                return _horizontalEdge;
            }

            set
            {
                // Only Left or Right fit here, because ApplyLayout uses this edge for the
                // horizontal inset while vertical placement is handled separately.
                Assert.That(
                    value == RectTransform.Edge.Left || value == RectTransform.Edge.Right,
                    "Horizontal edge can only be left or right");

                _horizontalEdge = value;
            }
        }

        /// <summary>
        /// Reacts to two of the registry's phases: Layout refreshes the cache and anchors, and
        /// LayoutRightLeftHorizontal places the children. The registry runs that second phase from
        /// the end of its depth-sorted queue, so deeper handlers place their children before their
        /// ancestors do.
        /// </summary>
        public override void Rebuild(MgCanvasUpdate executing)
        {
            if (executing == MgCanvasUpdate.Layout && IsActive)
            {
                UpdateChildrenCache();
                SetChildAnchors();
            }

            if (executing == MgCanvasUpdate.LayoutRightLeftHorizontal && IsActive)
            {
                ApplyLayout();
            }
        }

        /// <summary>
        /// Pins each child's horizontal anchors to the parent's left side and keeps the vertical
        /// anchors.
        /// </summary>
        void SetChildAnchors()
        {
            for (int i = 0; i < RectChildren.Count; i++)
            {
                var rect = RectChildren[i];

                rect.anchorMax = new Vector2(0, rect.anchorMax.y);
                rect.anchorMin = new Vector2(0, rect.anchorMin.y);
            }
        }

        /// <summary>
        /// Example: PaddingStart 10, Spacing 5 and child widths 40 and 60 give insets of 10 and 55
        /// from the chosen edge; each child's own width is passed back in, so widths are kept.
        /// </summary>
        public virtual void ApplyLayout()
        {
            float padding = _paddingStart;

            for (int i = 0; i < RectChildren.Count; i++)
            {
                var rect = RectChildren[i];

                rect.SetInsetAndSizeFromParentEdge(
                    _horizontalEdge, padding, rect.rect.width);

                if (_controlHeight)
                {
                    // Stretches the child vertically. A sizeDelta.y of -Indent makes it Indent
                    // shorter than the parent, and with a centred pivot the -Indent/2 position
                    // puts the whole Indent at the top and none at the bottom, matching the top
                    // inset of the other branch.
                    rect.anchorMin = new Vector2(rect.anchorMin.x, 0);
                    rect.anchorMax = new Vector2(rect.anchorMax.x, 1);
                    rect.sizeDelta = new Vector2(rect.sizeDelta.x, -_indent);
                    rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -0.5f * _indent);
                }
                else
                {
                    // Keeps the child's height and insets it Indent from the top.
                    rect.SetInsetAndSizeFromParentEdge(
                        RectTransform.Edge.Top, _indent, rect.rect.height);
                }

                // Read after placement; the width passed above was the child's own, so this is the
                // width it already had.
                padding += rect.rect.width + Spacing;
            }
        }

        /// <summary>
        /// Gives the handler's own rect the size its laid out children take.
        /// </summary>
        protected void LayoutSelf(Vector2 size)
        {
            // Each axis is sized separately; anchors and pivot stay as they are.
            RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
            RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
        }
    }

    // Copied and modified from VerticalLayoutGroup
    public class MgVerticalLayoutHandler : MgSequentialLayoutHandler
    {
        /// <summary>
        /// When set, each child is stretched to the parent's width minus Indent instead of keeping
        /// its own width.
        /// </summary>
        [SerializeField]
        bool _controlWidth;

        [SerializeField]
        float _paddingTop;

        /// <summary>
        /// Offset from the left edge on the cross axis.
        /// </summary>
        [SerializeField]
        float _indent;

        public float PaddingTop
        {
            get
            {
                return _paddingTop;
            }

            set
            {
                if (_paddingTop != value)
                {
                    _paddingTop = value;
                    SetDirty();
                }
            }
        }

        public override int LayoutPriority
        {
            get { return 1; }
        }

        public float Indent
        {
            get
            {
                return _indent;
            }

            set
            {
                if (_indent != value)
                {
                    _indent = value;
                    SetDirty();
                }
            }
        }

        public bool ControlWidth
        {
            get
            {
                return _controlWidth;
            }

            set
            {
                if (_controlWidth != value)
                {
                    _controlWidth = value;
                    SetDirty();
                }
            }
        }

        /// <summary>
        /// Same two-phase split as the horizontal handler, except children are placed in
        /// LayoutBottomUpVertical, which the registry also runs from the deepest queued element
        /// upward.
        /// </summary>
        public override void Rebuild(MgCanvasUpdate executing)
        {
            if (executing == MgCanvasUpdate.Layout && IsActive)
            {
                UpdateChildrenCache();
                SetChildAnchors();
            }

            if (executing == MgCanvasUpdate.LayoutBottomUpVertical && IsActive)
            {
                LayoutChildren();
            }
        }

        /// <summary>
        /// Pins each child's vertical anchors to the parent's top and keeps the horizontal anchors.
        /// </summary>
        void SetChildAnchors()
        {
            for (int i = 0; i < RectChildren.Count; i++)
            {
                var rect = RectChildren[i];

                rect.anchorMax = new Vector2(rect.anchorMax.x, 1);
                rect.anchorMin = new Vector2(rect.anchorMin.x, 1);
            }
        }

        /// <summary>
        /// Example: PaddingTop 8, Spacing 4 and child heights 30 and 20 give top insets of 8 and
        /// 42.
        /// </summary>
        void LayoutChildren()
        {
            float padding = _paddingTop;

            for (int i = 0; i < RectChildren.Count; i++)
            {
                var rect = RectChildren[i];

                rect.SetInsetAndSizeFromParentEdge(
                    RectTransform.Edge.Top, padding, rect.rect.height);

                if (_controlWidth)
                {
                    // With a centred pivot, a sizeDelta.x of -Indent and an anchoredPosition.x of
                    // Indent/2 leave the child inset Indent from the left and flush with the
                    // right, matching the left inset of the other branch.
                    rect.anchorMin = new Vector2(0, rect.anchorMin.y);
                    rect.anchorMax = new Vector2(1, rect.anchorMax.y);
                    rect.sizeDelta = new Vector2(-_indent, rect.sizeDelta.y);
                    rect.anchoredPosition = new Vector2(0.5f * _indent, rect.anchoredPosition.y);
                }
                else
                {
                    rect.SetInsetAndSizeFromParentEdge(
                        RectTransform.Edge.Left, _indent, rect.rect.width);
                }

                padding += rect.rect.height + Spacing;
            }
        }
    }
}
