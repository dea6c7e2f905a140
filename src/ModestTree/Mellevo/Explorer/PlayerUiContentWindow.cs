/*
 * Turns a ContentWindow into one the player can move by dragging its root panel and resize by
 * dragging its scale button, with left-button drags only. Both drags share _lastPosition and
 * TryGetDelta, which turns canvas-space pointer movement into a Y-flipped delta for
 * AddPositionDelta or AddSizeDelta. The resize cursor is pushed on CursorManager while the pointer
 * is over the scale button or a resize drag is running, and popped otherwise and on Dispose.
 * Construct must be injected before InitializeView or Dispose run.
 */
using System;
using UniRx;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerUiContentWindow
        : ContentWindow, ICursorContext
    {
        /// <summary>
        /// Passed to SetPadding when the view is initialized.
        /// </summary>
        const float _startPositionPadding = 10;

        CursorManager _cursorManager;
        /// <summary>
        /// Last canvas-space pointer position seen by the drag in progress; it is reset at each
        /// drag start and advanced by TryGetDelta.
        /// </summary>
        Vector2 _lastPosition;
        bool _isMouseOverScale;
        bool _isDraggingScale;
        bool _isDraggingMove;

        [Inject]
        public void Construct(CursorManager cursorManager)
        {
            _cursorManager = cursorManager;
        }

        public override void InitializeView()
        {
            base.InitializeView();

            // A top-left pivot keeps the window's top-left corner fixed while size deltas make it
            // grow right and down.
            _view.RootPanel.RectTransform.pivot = new Vector2(0, 1);

            SetPadding(_startPositionPadding);

            _view.RootPanel.Events.DragSourceStart.Subscribe(OnDragStart).AddTo(this);
            _view.RootPanel.Events.DragSourceTick.Subscribe(OnMoveDragTick).AddTo(this);
            _view.RootPanel.Events.DragSourceEnd.Subscribe(OnDragEnd).AddTo(this);

            _view.ScaleButton.Events.DragSourceStart.Subscribe(OnScaleDragStart).AddTo(this);
            _view.ScaleButton.Events.DragSourceTick.Subscribe(OnScaleDragTick).AddTo(this);
            _view.ScaleButton.Events.DragSourceEnd.Subscribe(OnScaleDragEnd).AddTo(this);

            _view.ScaleButton.Events.PointerEnter.Subscribe(OnScaleMouseEnter).AddTo(this);
            _view.ScaleButton.Events.PointerExit.Subscribe(OnScaleMouseExit).AddTo(this);
        }

        public override void Dispose()
        {
            _cursorManager.PopCursor(this);
            base.Dispose();
        }

        void OnScaleMouseEnter(IMgPointerEnterArgs args)
        {
            _isMouseOverScale = true;

            UpdateCursor();
        }

        /// <summary>
        /// Reports the same condition UpdateCursor uses to decide between pushing and popping the
        /// resize cursor.
        /// </summary>
        bool ICursorContext.IsActive()
        {
            return _isMouseOverScale || _isDraggingScale;
        }

        /// <summary>
        /// Runs on every scale-button pointer event and every scale drag tick, so PushCursor can be
        /// called many times in a row while the resize cursor is active.
        /// </summary>
        void UpdateCursor()
        {
            if (_isMouseOverScale || _isDraggingScale)
            {
                _cursorManager.PushCursor(this, CursorManager.CursorTypes.ResizeNwse);
            }
            else
            {
                _cursorManager.PopCursor(this);
            }
        }

        void OnScaleMouseExit(IMgPointerExitArgs args)
        {
            _isMouseOverScale = false;

            UpdateCursor();
        }

        void OnScaleDragEnd(IMgDragEndArgs args)
        {
            _isDraggingScale = false;

            UpdateCursor();
        }

        void OnDragEnd(IMgDragEndArgs args)
        {
            _isDraggingMove = false;
        }

        void OnScaleDragTick(IMgDragTickArgs args)
        {
            // Updated before the guards, so the cursor stays correct even when the tick itself is
            // ignored.
            UpdateCursor();

            if (!_isDraggingScale || _canvas == null)
                return;

            var mousePosition = args.TryGetCanvasPosition(_canvas);
            Vector2 delta;

            if (!TryGetDelta(mousePosition, out delta))
                return;

            AddSizeDelta(delta);
        }

        void OnMoveDragTick(IMgDragTickArgs args)
        {
            if (!_isDraggingMove || _canvas == null)
                return;

            var mousePosition = args.TryGetCanvasPosition(_canvas);
            Vector2 delta;

            if (!TryGetDelta(mousePosition, out delta))
                return;

            AddPositionDelta(delta);
        }

        void OnScaleDragStart(IMgDragStartArgs args)
        {
            // Skips events already used by another handler and any button other than left. Calling
            // Use() below marks the event as handled before the resize drag begins.
            if (args.IsUsed || args.Button != MouseButtons.Left)
                return;

            if (_canvas == null)
                return;

            var mousePosition = args.TryGetCanvasPosition(_canvas);

            if (!mousePosition.HasValue)
                return;

            args.Use();

            _lastPosition = mousePosition.Value;
            _isDraggingScale = true;

            UpdateCursor();
        }

        void OnDragStart(IMgDragStartArgs args)
        {
            if (args.IsUsed || args.Button != MouseButtons.Left)
                return;

            if (_canvas == null)
                return;

            var mousePosition = args.TryGetCanvasPosition(_canvas);

            if (!mousePosition.HasValue)
                return;

            _lastPosition = mousePosition.Value;
            _isDraggingMove = true;
            args.Use();
        }

        /// <summary>
        /// Returns false with a zero delta, leaving _lastPosition unchanged, when there is no
        /// canvas or no position. For example, a last position of (100,200) and a current one of
        /// (110,190) give a raw delta of (10,-10). The method returns (10,10) and stores (110,190).
        /// </summary>
        bool TryGetDelta(Vector2? mousePosition, out Vector2 delta)
        {
            delta = Vector2.zero;

            if (_canvas == null || !mousePosition.HasValue)
                return false;

            var currentPosition = mousePosition.Value;

            delta = currentPosition - _lastPosition;
            _lastPosition = currentPosition;

            // Need to invert the delta because unity's mouse coordinate system is weird:
            // 0 = bottom left of screen, Y coordingate is reversed in the transform (up is negative)
            // = so up mouse movements (i.e. where delta.y > 0) means we need to decrease the transform position
            // (while it's reversed for X because 0 is on the right in both cases)
            delta.y = -delta.y;

            return true;
        }

        /// <summary>
        /// Zenject factory taking the canvas and the parent transform.
        /// </summary>
        public class Factory : PlaceholderFactory<MgCanvas, Transform, PlayerUiContentWindow>
        {
        }
    }
}
