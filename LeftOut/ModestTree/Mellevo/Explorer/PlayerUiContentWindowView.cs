/*
 * Adds mouse moving and resizing to a content window: dragging the root panel moves it, and
 * dragging the scale button resizes it. Both use the canvas mouse position and the panel rect
 * saved when the drag starts. The cursor shows a grab icon while the pointer is over the scale
 * button or dragging it. When either drag ends, the current size becomes the new maximum, and the
 * panel is pulled back so at least minimumDimension units of it stay inside its parent. Resize
 * fits a requested aspect ratio into that maximum and can lock later scale drags to the same
 * ratio.
 */
using System;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using Assert = ModestTree.Assert;

namespace ModestTree.Mellevo.Explorer
{
    public abstract class PlayerUiContentWindowView : ContentWindowView
    {
        CursorManager _cursorManager;

        /// <summary>
        /// Offset of the window's starting position from the parent's left and top edges.
        /// </summary>
        const float startPositionPadding = 60;
        const float minimumDimension = 100;

        /// <summary>
        /// Panel locals captured at drag start; each tick adds the total mouse movement to this,
        /// not to the previous tick, so errors do not build up.
        /// </summary>
        RectLocals? _previousRect;

        /// <summary>
        /// Canvas mouse position at drag start, cleared when a drag ends.
        /// </summary>
        Vector2? _mouseDownPosition = null;

        bool _isMouseOverScale;
        bool _isDraggingScale;
        bool _constrainScaleRatio;


        [Inject]
        public void Construct(CursorManager cursorManager)
        {
            _cursorManager = cursorManager;
        }

        public override void InitializeView()
        {
            base.InitializeView();

            // A top-left pivot makes resizing grow right and down, and the two SetRect calls place
            // the window 60 units in from the parent's left and top.
            RootPanel.RectTransform.pivot = new Vector2(0, 1);
            RootPanel.RectTransform.SetRect(HorzAnchor.Left, HorzEdge.Left, startPositionPadding);
            RootPanel.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, startPositionPadding);

            // OnDragStart ignores drag starts already marked used, which OnScaleDragStart does, so
            // a drag whose start was claimed by the scale button does not also move the window.
            RootPanel.DragSourceStartStream.Subscribe(OnDragStart).AddTo(RootPanel);
            RootPanel.DragSourceTickStream.Subscribe(OnMoveDragTick).AddTo(RootPanel);
            RootPanel.DragSourceEndStream.Subscribe(OnDragEnd).AddTo(RootPanel);

            ScaleButton.DragSourceStartStream.Subscribe(OnScaleDragStart).AddTo(ScaleButton);
            ScaleButton.DragSourceTickStream.Subscribe(OnScaleDragTick).AddTo(ScaleButton);
            ScaleButton.DragSourceEndStream.Subscribe(OnScaleDragEnd).AddTo(ScaleButton);
            ScaleButton.MouseEnterStream.Subscribe(OnScaleMouseEnter).AddTo(ScaleButton);
            ScaleButton.MouseExitStream.Subscribe(OnScaleMouseExit).AddTo(ScaleButton);

            Label.text = string.Empty;
            Content.text = string.Empty;
        }

        void OnScaleMouseEnter(MgMouseEnterArgs args)
        {
            args.Use();

            _isMouseOverScale = true;
            UpdateCursor();
        }

        void UpdateCursor()
        {
            if (_isMouseOverScale || _isDraggingScale)
            {
                _cursorManager.ActiveCursor = CursorManager.CursorTypes.Grab2;
            }
            else
            {
                _cursorManager.ActiveCursor = CursorManager.CursorTypes.Default;
            }
        }

        void OnScaleMouseExit(MgMouseExitArgs args)
        {
            _isMouseOverScale = false;
            UpdateCursor();
        }

        /// <summary>
        /// A resize shares the move's end handling, so it also updates the maximum size and the
        /// screen constraint.
        /// </summary>
        void OnScaleDragEnd(MgDragEndArgs args)
        {
            _isDraggingScale = false;
            UpdateCursor();
            OnDragEnd(args);
        }

        /// <summary>
        /// The size left by the drag becomes _maxWidth and _maxHeight, which Resize fits into next.
        /// </summary>
        void OnDragEnd(MgDragEndArgs args)
        {
            _mouseDownPosition = null;
            _maxWidth = RootPanel.RectTransform.rect.width;
            _maxHeight = RootPanel.RectTransform.rect.height;
            ConstrainToScreen();
        }

        void OnScaleDragTick(MgDragTickArgs args)
        {
            UpdateCursor();

            if (_canvas != null)
            {
                var currentMousePosition = args.TryGetMouseCanvasPosition(_canvas);

                if (currentMousePosition != null)
                {
                    // Adds the total mouse delta to the start size. y is negated because canvas y
                    // grows upward while this top-pivot panel grows downward: a move of 30 right
                    // and 20 down gives (30,-20), which becomes (30,20), so an unlocked 200x150
                    // panel becomes 230x170.
                    var size = _previousRect.Value.SizeDelta;
                    var mouseDelta = currentMousePosition.Value - _mouseDownPosition.Value;
                    mouseDelta.y = -mouseDelta.y;

                    // _aspectRatio is height over width, and the smaller growth is used. With
                    // ratio 0.5 and delta (40,10), 40 < 20 is false, so the size grows by (20,10).
                    if (_constrainScaleRatio)
                    {
                        if (mouseDelta.x < mouseDelta.y / _aspectRatio)
                        {
                            size += new Vector2(mouseDelta.x, mouseDelta.x * _aspectRatio);
                        }
                        else
                        {
                            size += new Vector2(mouseDelta.y / _aspectRatio, mouseDelta.y);
                        }
                    }
                    else
                    {
                        size += mouseDelta;
                    }

                    // With the ratio locked, clamping one side resets the other. With ratio 0.5
                    // and width under 100, width becomes 100 and height 50; the height check then
                    // sets width to 200 and height to 100.
                    if (size.x < minimumDimension)
                    {
                        size.x = minimumDimension;
                        if (_constrainScaleRatio)
                        {
                            size.y = minimumDimension * _aspectRatio;
                        }
                    }

                    if (size.y < minimumDimension)
                    {
                        if (_constrainScaleRatio)
                        {
                            size.x = minimumDimension / _aspectRatio;
                        }
                        size.y = minimumDimension;
                    }

                    // Guarantees both sides are at least 100 after the ratio adjustments above.
                    size.x = Mathf.Max(size.x, minimumDimension);
                    size.y = Mathf.Max(size.y, minimumDimension);

                    RootPanel.RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
                    RootPanel.RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);

                    // _rect is kept in step so that ConstrainToScreen at drag end works on the
                    // resized rect.
                    _rect = RootPanel.RectTransform.GetLocals();
                }
            }
        }

        void OnMoveDragTick(MgDragTickArgs args)
        {
            if (_canvas != null)
            {
                var currentMousePosition = args.TryGetMouseCanvasPosition(_canvas);
                if (currentMousePosition != null)
                {
                    // Moves the panel by the total delta from its start position rather than by
                    // per-tick steps.
                    _rect.AnchoredPosition = _previousRect.Value.AnchoredPosition + (currentMousePosition.Value - _mouseDownPosition.Value);
                    RootPanel.RectTransform.SetLocals(_rect);
                }
            }
        }

        /// <summary>
        /// Lets the panel hang off an edge by all but minimumDimension units. For a panel 300 wide,
        /// minOverlap is 200, so an xMin of -250 is reset to -200 from the left edge, leaving 100
        /// units visible. Each axis gets at most one correction, and the bounds are read once from
        /// _rect.
        /// </summary>
        void ConstrainToScreen()
        {
            var rect = _rect.GetRect();
            var modified = false;
            var minOverlap = rect.width - minimumDimension;
            var minOverlapY = rect.height - minimumDimension;

            if (rect.xMin < -minOverlap)
            {
                modified = true;
                _rect.SetRect(HorzAnchor.Left, HorzEdge.Left, -minOverlap, rect.width);
            }
            else if (rect.xMax > _rect.ParentSize.x + minOverlap)
            {
                modified = true;
                _rect.SetRect(HorzAnchor.Right, HorzEdge.Right, -minOverlap, rect.width);
            }

            if (rect.yMin < -minOverlapY)
            {
                modified = true;
                _rect.SetRect(VertAnchor.Bottom, VertEdge.Bottom, -minOverlapY, rect.height);
            }
            else if (rect.yMax > _rect.ParentSize.y + minOverlapY)
            {
                modified = true;
                _rect.SetRect(VertAnchor.Top, VertEdge.Top, -minOverlapY, rect.height);
            }

            if (modified)
            {
                RootPanel.RectTransform.SetLocals(_rect);
            }
        }

        void OnScaleDragStart(MgDragStartArgs args)
        {
            if (_canvas == null)
            {
                return;
            }

            _mouseDownPosition = args.TryGetMouseCanvasPosition(_canvas);
            if (!_mouseDownPosition.HasValue)
            {
                return;
            }

            args.Use();

            _previousRect = RootPanel.RectTransform.GetLocals();
            _rect = RootPanel.RectTransform.GetLocals();

            _isDraggingScale = true;
            UpdateCursor();
        }

        void OnDragStart(MgDragStartArgs args)
        {
            if (args.IsUsed || _canvas == null)
            {
                return;
            }

            _mouseDownPosition = args.TryGetMouseCanvasPosition(_canvas);
            if (!_mouseDownPosition.HasValue)
            {
                return;
            }

            args.Use();
            _previousRect = RootPanel.RectTransform.GetLocals();
            _rect = RootPanel.RectTransform.GetLocals();
        }

        /// <summary>
        /// Fits the height/width ratio inside _maxWidth by _maxHeight. With a 400x300 maximum
        /// (ratio 0.75) and a 16x9 request (ratio 0.5625), the ratio is not greater, so the size
        /// becomes 400x225. The ratio and lock flag are stored for later scale drags.
        /// </summary>
        public void Resize(float width, float height, bool constrainAspectRatio)
        {
            var screenRatio = _maxHeight / _maxWidth;
            var ratio = height / width;
            _aspectRatio = ratio;
            _constrainScaleRatio = constrainAspectRatio;
            if (ratio > screenRatio)
            {
                height = _maxHeight;
                width = height / ratio;
            }
            else
            {
                width = _maxWidth;
                height = width * ratio;
            }

            var newSize = RootPanel.RectTransform.GetLocals();
            newSize.SizeDelta = new Vector2(width, height);
            RootPanel.RectTransform.SetLocals(newSize);

            // ConstrainToScreen reads _rect, so it is refreshed from the new size first.
            _rect = RootPanel.RectTransform.GetLocals();
            ConstrainToScreen();
        }
    }
}
