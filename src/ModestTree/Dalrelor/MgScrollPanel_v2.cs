/*
 * Scroll panel control that pans and zooms a content RectTransform inside a viewport, driven by
 * optional scrollbars, right-button drags and scroll-wheel input. Pan is stored normalized to 0..1
 * per axis and zoom as a scale factor. Setters only mark the state dirty. LateUpdate then runs
 * UpdatePanAndZoom, which sizes _content, sets scrollbar sizes and values, and then scales and
 * positions _contentRoot. After applying, it compares the new pan, zoom and view rect with the
 * last applied ones and emits the matching change streams. UpdateMinimap maps the same state onto
 * a letterboxed overview.
 */
using System;
using System.Linq;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Dalrelor.Unity;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Dalrelor
{
    public class MgScrollPanel_v2 : MgControl, IMgScrollPanel_v2
    {
        [SerializeField]
        MgScrollbar _horizontalScrollbar = null;

        [SerializeField]
        MgScrollbar _verticalScrollbar = null;

        [SerializeField]
        RectTransform _viewport = null;

        [SerializeField]
        RectTransform _contentRoot = null;

        [SerializeField]
        RectTransform _content = null;

        [SerializeField]
        bool _allowScrolling = true;

        [SerializeField]
        bool _allowDragScrolling = true;

        [SerializeField]
        bool _allowZooming = true;

        /// <summary>
        /// A value of 0 or less disables this bound; ConstrainZoomScale applies a bound only when
        /// it is positive.
        /// </summary>
        [SerializeField]
        float _minZoomScale = 0f;

        [SerializeField]
        float _maxZoomScale = 0f;

        /// <summary>
        /// Chooses what a scroll-wheel event does while Control is not held; the field below
        /// applies while it is held. None ignores the event.
        /// </summary>
        [SerializeField]
        ActionTypes _middleMouseScrollAction;

        [SerializeField]
        ActionTypes _middleMouseCtrlScrollAction;

        /// <summary>
        /// Floor that ConstrainZoomScale always applies, so the scale stays positive and the later
        /// divisions by ZoomScale never divide by zero.
        /// </summary>
        const float ZoomEpsilon = 0.000001f;

        readonly Subject _panChangedStream = new Subject();
        readonly Subject _zoomScaleChangedStream = new Subject();
        readonly Subject _viewRectChangedStream = new Subject();

        /// <summary>
        /// Size in content units that UpdatePanAndZoom applies to _content; PanOffset converts
        /// between normalized pan and this size.
        /// </summary>
        Vector2 _contentSize;
        Vector2 _panNormalized = Vector2.zero;
        float _zoomScale = 1.0f;

        /// <summary>
        /// State from the last ApplyPanAndZoom run. It decides which change streams fire, and
        /// ViewRect returns the last rect.
        /// </summary>
        Vector2 _lastPanNormalized;
        float _lastZoomScale;
        Rect _lastViewRect;

        /// <summary>
        /// Starts true, so the first LateUpdate applies the layout again even though Awake has
        /// already done so once.
        /// </summary>
        bool _isContentRectDirty = true;

        /// <summary>
        /// Set only when a right-button drag start claims the event; OnDragTick ignores drags while
        /// it is false.
        /// </summary>
        bool _isDragScrolling;

        /// <summary>
        /// The shared Defaults instance unless Zenject injects another through Construct.
        /// </summary>
        Settings _settings = Settings.Defaults;

        [Serializable]
        public class Settings
        {
            [SerializeField]
            [Min(0.01f)]
            public float ScrollWheelZoomFactor = 0.1f;

            [SerializeField]
            [Min(1f)]
            public float ScrollWheelPanFactor = 1f;

            public static readonly Settings Defaults = new Settings();
        }

        public enum ActionTypes
        {
            None,
            Pan,
            Zoom,
        }

        public MgScrollbar VerticalScrollbar
        {
            get { return _verticalScrollbar; }
        }

        public MgScrollbar HorizontalScrollbar
        {
            get { return _horizontalScrollbar; }
        }

        public IObservableRx<Unit> ZoomScaleChangedStream
        {
            get { return _zoomScaleChangedStream; }
        }

        public IObservableRx<Unit> PanChangedStream
        {
            get { return _panChangedStream; }
        }

        public IObservableRx<Unit> ViewRectChanged
        {
            get { return _viewRectChangedStream; }
        }

        /// <summary>
        /// Viewport rect in scaled content space from the last ApplyPanAndZoom run. It lags any
        /// setter until the next LateUpdate.
        /// </summary>
        public Rect ViewRect
        {
            get { return _lastViewRect; }
        }

        /// <summary>
        /// Changing a bound does not re-clamp the current ZoomScale; the bound takes effect on the
        /// next assignment.
        /// </summary>
        public float MinZoomScale
        {
            get
            {
                return _minZoomScale;
            }
            set
            {
                _minZoomScale = value;
            }
        }

        public float MaxZoomScale
        {
            get
            {
                return _maxZoomScale;
            }
            set
            {
                _maxZoomScale = value;
            }
        }

        public float ZoomScale
        {
            get
            {
                return _zoomScale;
            }
            set
            {
                // Compared after clamping, so a request beyond a bound while already at that bound
                // changes nothing and does not dirty the content.
                var newValue = ConstrainZoomScale(value);

                if (_zoomScale != newValue)
                {
                    _zoomScale = newValue;
                    SetContentRectDirty();
                }
            }
        }

        /// <summary>
        /// Bounds apply only when positive. For example, min 0.5 with max 0 raises 0.2 to 0.5; min
        /// 4 with max 2 clamps into 2..4; with both at 0 only the epsilon floor applies.
        /// </summary>
        float ConstrainZoomScale(float value)
        {
            if (_minZoomScale > 0f && _maxZoomScale > 0f)
            {
                // this handles when the user sets the two thresholds to each other (in either order)
                // so instead of Mathf.Clamp being configured wrong, we know that the min/max are derived correctly
                var actualMin = Mathf.Min(_minZoomScale, _maxZoomScale);
                var actualMax = Mathf.Max(_minZoomScale, _maxZoomScale);

                value = Mathf.Clamp(value, actualMin, actualMax);
            }
            else if (_minZoomScale > 0f)
            {
                value = Mathf.Max(_minZoomScale, value);
            }
            else if (_maxZoomScale > 0f)
            {
                value = Mathf.Min(value, _maxZoomScale);
            }

            // Applied after the bounds, so even a zero or negative request ends up as a small
            // positive scale.
            value = Mathf.Max(ZoomEpsilon, value);

            return value;
        }

        public Vector2 ContentSize
        {
            get
            {
                return _contentSize;
            }
            set
            {
                if (_contentSize != value)
                {
                    _contentSize = value;
                    SetContentRectDirty();
                }
            }
        }

        /// <summary>
        /// Component-wise product: pan (0.5, 0.25) with content 800x400 gives offset (400, 100).
        /// The setter divides back. On an axis of zero size, 0/0 gives NaN, which SetPan ignores,
        /// and a nonzero offset gives infinity, which clamps to 0 or 1.
        /// </summary>
        public Vector2 PanOffset
        {
            get
            {
                return PanNormalized * ContentSize;
            }
            set
            {
                SetPan(value / ContentSize);
            }
        }

        public Vector2 PanNormalized
        {
            get
            {
                return _panNormalized;
            }
            set
            {
                SetPan(value);
            }
        }

        [Inject]
        void Construct(Settings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// A NaN in either component discards the whole request. Otherwise each axis is clamped to
        /// 0..1, so (1.3, -0.2) becomes (1, 0). Only a real change marks the content dirty.
        /// </summary>
        public void SetPan(Vector2 newValue)
        {
            if (float.IsNaN(newValue.x) || float.IsNaN(newValue.y))
            {
                return;
            }

            // Controls inside of the scroll panel should be able to read the CurrentPanNormalized at
            // LateUpdate time reliably

            var constrainedNormalized = new Vector2(
                Mathf.Clamp01(newValue.x),
                Mathf.Clamp01(newValue.y));

            if (_panNormalized != constrainedNormalized)
            {
                _panNormalized = constrainedNormalized;
                SetContentRectDirty();
            }
        }

        protected override void Awake()
        {
            base.Awake();

            // Scrollbar changes feed back into PanNormalized, so the scrollbars and the pan stay
            // tied.
            if (_horizontalScrollbar != null)
            {
                _horizontalScrollbar.ValueChangeStream
                    .Subscribe(_ => OnHScroll()).AddTo(this);
            }

            if (_verticalScrollbar != null)
            {
                _verticalScrollbar.ValueChangeStream
                    .Subscribe(_ => OnVScroll()).AddTo(this);
            }

            // Drag and scroll input comes from the control's Events streams; each subscription is
            // handed to AddTo(this).
            Events.DragSourceStart.Subscribe(OnDragStart).AddTo(this);
            Events.DragSourceTick.Subscribe(OnDragTick).AddTo(this);
            Events.DragSourceEnd.Subscribe(_ => OnDragEnd()).AddTo(this);
            Events.ScrollEvent.Subscribe(OnScroll).AddTo(this);

            // Applies the layout at once instead of waiting for the first LateUpdate.
            UpdatePanAndZoom();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            // A viewport resize changes the scrollbar thumb sizes and the pan travel, so the
            // layout is applied immediately.
            UpdatePanAndZoom();
        }

        protected virtual void LateUpdate()
        {
            // We do updates during LateUpdate so that it prevents the controls inside of the scroll
            // panel from reading the old PanNormalized and ZoomScale every frame which causes a
            // perpetually unstable feedback loop.
            // Since we update our RectTransforms in LateUpdate, it prevents any issues with that as well

            if (_isContentRectDirty)
            {
                // Cleared before updating. If a change-stream subscriber sets pan or zoom during
                // UpdatePanAndZoom, the flag is set again and the change applies on the next
                // frame.
                _isContentRectDirty = false;
                UpdatePanAndZoom();
            }
        }

        void SetContentRectDirty()
        {
            _isContentRectDirty = true;
        }

        void UpdatePanAndZoom()
        {
            // Content size is applied first, because the scrollbar ranges and ApplyPanAndZoom read
            // _content.rect.
            _content.SetSizeAndPositionWithCurrentAnchors(
                RectTransform.Axis.Horizontal, _contentSize.x);
            _content.SetSizeAndPositionWithCurrentAnchors(
                RectTransform.Axis.Vertical, _contentSize.y);

            // Pan and zoom are copied once, so the scrollbars and ApplyPanAndZoom use the same
            // values.
            var panNormalized = _panNormalized;
            var zoomScale = _zoomScale;

            SetScrollbarRanges(zoomScale);
            SetScrollbarValues(panNormalized);

            ApplyPanAndZoom(panNormalized, zoomScale);
        }

        /// <summary>
        /// areaTransform becomes the whole content, letterboxed and centered inside areaParent, and
        /// viewTransform becomes the visible part within that area. Both are optional. Nothing
        /// happens unless areaParent has a positive size on both axes. Example: a fit scale of 0.5
        /// with content 800x400 and parent 500x300 gives an area of 400x200 at (50, 50).
        /// </summary>
        public void UpdateMinimap(
            RectTransform areaParent,
            RectTransform areaTransform,
            RectTransform viewTransform)
        {
            // Assume that areaParent transform's anchors are 0, 0 so that we can use sizeDelta
            // for its dimensions
            var areaParentSizeDelta = areaParent.sizeDelta;
            if (areaParentSizeDelta.x <= 0f || areaParentSizeDelta.y <= 0f)
            {
                return;
            }

            var contentSize = _content.rect.size;

            // The entire area can be positioned within the area parent by using a letterbox scaling method
            var areaScale = areaParentSizeDelta.GetBestFitLetterboxScale(contentSize);

            var panNormalized = _panNormalized;
            var zoomScale = _zoomScale;

            var areaSize = contentSize * areaScale;
            // The view box shrinks as zoom grows: a 200x100 viewport at area scale 0.5 and zoom 2
            // gives 50x25.
            var viewSize = _viewport.rect.size * areaScale * (1f / zoomScale);
            var delta = (areaParentSizeDelta-areaSize)/2;
            var areaRect = new Rect(delta.x, delta.y, areaSize.x, areaSize.y);

            var overlayAnchor = Vector2.zero;

            var minViewPosition = viewSize * overlayAnchor;
            // With overlayAnchor at zero this is areaSize minus viewSize, the distance the view
            // box can travel.
            var maxViewPosition = minViewPosition + (areaSize - viewSize*(Vector2.one-overlayAnchor));

            // The y lerp runs from max to min, so pan y of 1 gives minViewPosition.y, matching the
            // (1 - y) used in ApplyPanAndZoom.
            var viewRect = new Rect(
                Mathf.Lerp(minViewPosition.x, maxViewPosition.x, panNormalized.x),
                Mathf.Lerp(maxViewPosition.y, minViewPosition.y, panNormalized.y),
                viewSize.x,
                viewSize.y);

            if (areaTransform != null)
            {
                areaTransform.anchorMin = Vector2.zero;
                areaTransform.anchorMax = Vector2.zero;
                areaTransform.pivot = Vector2.zero;
                areaTransform.anchoredPosition = areaRect.position;
                areaTransform.sizeDelta = areaRect.size;
            }

            if (viewTransform != null)
            {
                viewTransform.anchorMin = Vector2.zero;
                viewTransform.anchorMax = Vector2.zero;
                viewTransform.pivot = overlayAnchor;
                viewTransform.anchoredPosition = viewRect.position;
                viewTransform.sizeDelta = viewRect.size;
            }
        }

        /// <summary>
        /// Positions _contentRoot from a bottom-left anchor so the viewport shows the slice
        /// selected by pan. The view offset is pan times the amount by which scaled content exceeds
        /// the viewport. Example: content 1000 wide at zoom 1 with a 400 viewport and pan x of 0.5
        /// gives viewOffsetX 300, and the root moves left by 300 plus the pivot term. When scaled
        /// content is smaller than the viewport that excess is negative and the offset moves the
        /// other way.
        /// </summary>
        void ApplyPanAndZoom(Vector2 panNormalized, float zoomScale)
        {
            var pivot = _content.pivot;

            var viewSize = _viewport.rect.width;
            var viewSizeY = _viewport.rect.height;
            var scaledContentWidth = _content.rect.width * zoomScale;
            var scaledContentHeight = _content.rect.height * zoomScale;

            var contentPivotWidthOffset = pivot.x*(scaledContentWidth - _contentRoot.rect.width*zoomScale);
            var contentPivotHeightOffset = pivot.y*(scaledContentHeight - _contentRoot.rect.height*zoomScale);

            var normalizedX = panNormalized.x;
            var normalizedY = panNormalized.y;

            var viewOffsetX = normalizedX * (scaledContentWidth - viewSize);
            var viewOffsetY = (1 - normalizedY) * (scaledContentHeight - viewSizeY);

            contentPivotWidthOffset -= viewOffsetX;
            contentPivotHeightOffset -= viewOffsetY;

            var viewRect = new Rect(viewOffsetX, viewOffsetY, viewSize, viewSizeY);
            var offset = new Vector2(contentPivotWidthOffset, contentPivotHeightOffset);

            // Anchors and pivot are reset to zero on every apply; ZoomOnPoint asserts on the zero
            // anchors.
            _contentRoot.localScale = zoomScale * Vector3.one;
            _contentRoot.anchoredPosition = offset;
            _contentRoot.anchorMin = Vector2.zero;
            _contentRoot.anchorMax = Vector2.zero;
            _contentRoot.pivot = Vector2.zero;

            // The comparison happens before the stored values are overwritten. Streams fire only
            // after all three are stored, so a subscriber reading ViewRect sees the new rect.
            var isPanDirty = _lastPanNormalized != panNormalized;
            var isZoomDirty = _lastZoomScale != zoomScale;
            var isViewRectDirty = _lastViewRect != viewRect;

            _lastPanNormalized = panNormalized;
            _lastZoomScale = zoomScale;
            _lastViewRect = viewRect;

            if (isPanDirty)
            {
                _panChangedStream.OnNext();
            }

            if (isZoomDirty)
            {
                _zoomScaleChangedStream.OnNext();
            }

            if (isViewRectDirty)
            {
                _viewRectChangedStream.OnNext();
            }
        }

        void OnHScroll()
        {
            // Writes through PanNormalized, so scrollbar input is clamped and marks the content
            // dirty only when the value changes.
            var newValue = PanNormalized;
            newValue.x = _horizontalScrollbar.Value;
            PanNormalized = newValue;
        }

        void OnVScroll()
        {
            var newValue = PanNormalized;
            newValue.y = _verticalScrollbar.Value;
            PanNormalized = newValue;
        }

        void OnDragStart(IMgDragStartArgs args)
        {
            // Only the right button can start drag scrolling, and only if no earlier handler has
            // used the event; the event is then marked used.
            if (args.Button != MouseButtons.Right)
            {
                return;
            }

            if (args.IsUsed || !_allowScrolling || !_allowDragScrolling)
            {
                return;
            }

            args.Use();
            _isDragScrolling = true;
        }

        void OnDragTick(IMgDragTickArgs args)
        {
            if (args.Button != MouseButtons.Right || !_allowDragScrolling || !_isDragScrolling)
            {
                return;
            }

            var panOffset = PanOffset;
            // Drag delta is divided by zoom to get content units, so a 100 pixel drag at zoom 2
            // moves the offset by 50. X is subtracted and y added because vertical pan runs
            // inverted relative to screen y (see the 1 - y in ApplyPanAndZoom).
            panOffset.x -= args.DragDelta.x / ZoomScale;
            panOffset.y += args.DragDelta.y / ZoomScale;
            PanOffset = panOffset;
        }

        void OnDragEnd()
        {
            // Ends drag scrolling on any drag end, whatever the button.
            _isDragScrolling = false;
        }

        void OnScroll(IMgScrollArgs args)
        {
            // The Control key selects which configured action applies; None ignores the event.
            var action = args.IsControlDown ? _middleMouseCtrlScrollAction : _middleMouseScrollAction;

            switch (action)
            {
                case ActionTypes.Pan:
                {
                    HandleScrollPan(args);
                    break;
                }
                case ActionTypes.Zoom:
                {
                    HandleScrollZoom(args);
                    break;
                }
                default:
                    break;
            }
        }

        void HandleScrollPan(IMgScrollArgs args)
        {
            var scrollX = args.ScrollDelta.x;
            // Vertical delta is negated before panning: ScrollDelta (0, 2) with pan factor 1
            // lowers PanOffset.y by 2 content units.
            var scrollY = -args.ScrollDelta.y;
            var panFactor = _settings.ScrollWheelPanFactor;

            var panDelta = new Vector2(scrollX, scrollY) * panFactor;

            PanOffset += panDelta;
        }

        void HandleScrollZoom(IMgScrollArgs args)
        {
            var scrollY = args.ScrollDelta.y;
            var zoomFactor = _settings.ScrollWheelZoomFactor;

            // A delta of 1 with factor 0.1 gives 1.1, a 10% zoom in, and -1 gives 0.9. A delta of
            // -10 gives 0, which ConstrainZoomScale raises to its floor.
            var zoomDelta = 1 + (scrollY * zoomFactor);

            // Implement zooming based on the position of the mouse on the control
            // In order to maintain the pixel placement of a point on the control
            // we have to both change our pan AND zoom accordingly

            var flatRect = MgCanvasCoordinatesHelperExtensions.CalculateFlatRectTransform(this);

            var x = args.PointerScreenPosition.x;
            var y = args.PointerScreenPosition.y;

            // Maps the pointer to 0..1 across the control's flattened screen rect; InverseLerp
            // clamps, so a pointer outside maps to the nearest edge.
            var viewPointNormalizedX = Mathf.InverseLerp(flatRect.Left, flatRect.Right, x);
            var viewPointNormalizedY = Mathf.InverseLerp(flatRect.Bottom, flatRect.Top, y);

            // Flipped when a scrollbar runs in reverse, so the normalized point follows the pan
            // direction.
            if (_horizontalScrollbar != null && _horizontalScrollbar.direction == Scrollbar.Direction.RightToLeft)
            {
                viewPointNormalizedX = 1 - viewPointNormalizedX;
            }

            if (_verticalScrollbar != null && _verticalScrollbar.direction == Scrollbar.Direction.TopToBottom)
            {
                viewPointNormalizedY = 1 - viewPointNormalizedY;
            }

            ZoomOnPoint(zoomDelta, new Vector2(viewPointNormalizedX, viewPointNormalizedY));
        }

        /// <summary>
        /// Keeps the content point under viewPointNormalized fixed on screen. The pointer's offset
        /// from the zoom center is added in content units at the old scale, then subtracted at the
        /// new scale. Example: an offset of 100 pixels at zoom 1 adds 100; after zooming to 2 it
        /// subtracts 50, so PanOffset grows by 50.
        /// </summary>
        void ZoomOnPoint(float zoomDelta, Vector2 viewPointNormalized)
        {
            if (zoomDelta == 1.0f)
            {
                return;
            }

            // 1. Find the view point based on the normalized value
            // 2. Find the offset of the view point from the zoom center
            // 3. Apply zoom
            // 4. Find the new offset
            // 5. Apply both offsets to the pan

            // For this to work correctly the anchorMin/Max must always be 0
            Assert.That(_contentRoot.anchorMin == Vector2.zero,
                "The following pivotCenterOffset only works when the anchor is assumed to be 0,0");
            Assert.That(_contentRoot.anchorMax == Vector2.zero,
                "The following pivotCenterOffset only works when the anchor is assumed to be 0,0");

            // Center of the control with y negated; the scrollbar direction checks below flip the
            // sign per axis.
            var zoomCenter = new Vector2(0.5f, -0.5f) * RectTransform.rect.size;

            if (_horizontalScrollbar != null && _horizontalScrollbar.direction == Scrollbar.Direction.RightToLeft)
            {
                zoomCenter.x = -zoomCenter.x;
            }

            if (_verticalScrollbar != null && _verticalScrollbar.direction == Scrollbar.Direction.TopToBottom)
            {
                zoomCenter.y = -zoomCenter.y;
            }

            var startOffset = PanOffset;
            var offsetFromPivot = (viewPointNormalized * RectTransform.rect.size - zoomCenter) / ZoomScale;
            startOffset += offsetFromPivot;
            // The setter clamps and marks the content dirty. The next line reads the clamped
            // ZoomScale, so the point stays fixed even when a bound stops the zoom.
            ZoomScale *= zoomDelta;
            var offsetFromPivotAfter =
                (-viewPointNormalized * RectTransform.rect.size + zoomCenter) / ZoomScale;
            startOffset += offsetFromPivotAfter;
            PanOffset = startOffset;
        }

        void SetScrollbarValues(Vector2 panNormalized)
        {
            if (_horizontalScrollbar != null)
            {
                // Scrollbar values are written with SetValueWithoutNotify rather than through
                // Value.
                _horizontalScrollbar.SetValueWithoutNotify(panNormalized.x);
            }

            if (_verticalScrollbar != null)
            {
                _verticalScrollbar.SetValueWithoutNotify(panNormalized.y);
            }
        }

        void SetScrollbarRanges(float zoomScale)
        {
            // Thumb size is the fraction of scaled content the viewport shows: a 400 viewport over
            // content 1000 wide at zoom 2 gives 0.2. Content smaller than the viewport, or of zero
            // size with a nonzero viewport, clamps to 1.
            var contentSizeScaled = _content.rect.size*zoomScale;
            var viewSize = _viewport.rect.size;

            if (_horizontalScrollbar != null)
            {
                _horizontalScrollbar.size = Mathf.Clamp(viewSize.x/contentSizeScaled.x, 0f, 1f);
            }

            if (_verticalScrollbar != null)
            {
                _verticalScrollbar.size = Mathf.Clamp(viewSize.y/contentSizeScaled.y, 0f, 1f);
            }
        }
    }
}
