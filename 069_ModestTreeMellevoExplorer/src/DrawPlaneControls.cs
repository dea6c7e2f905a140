using System;
using UniRx;
using UnityEngine;
using Unit = UniRx.Unit;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// On-screen handles of the drawing plane: dragging them moves or turns the plane, the accept
    /// button ends the placement. The handles sit at a viewport position given by the draw
    /// handler and report the screen positions of the drag in pixels.
    /// </summary>
    public class DrawPlaneControls : IDisposable
    {
        readonly Subject<float> _moveDragStream = new Subject<float>();
        readonly Subject<float> _rotateXStream = new Subject<float>();
        readonly Subject<float> _rotateYStream = new Subject<float>();
        readonly Subject<Unit> _dragStartStream = new Subject<Unit>();
        readonly Subject<Unit> _dragEndStream = new Subject<Unit>();
        readonly Subject<Unit> _acceptedClickedStream = new Subject<Unit>();

        public IObservableRx<float> MoveDragStream => _moveDragStream;
        public IObservableRx<float> RotateXStream => _rotateXStream;
        public IObservableRx<float> RotateYStream => _rotateYStream;
        public IObservableRx<Unit> DragStartStream => _dragStartStream;
        public IObservableRx<Unit> DragEndStream => _dragEndStream;
        public IObservableRx<Unit> AcceptedClickedStream => _acceptedClickedStream;

        /// <summary>
        /// Screen position where the current drag began; null when no drag is running.
        /// </summary>
        public Vector2? MouseDownPosition { get; private set; }

        /// <summary>
        /// Screen position the current drag has reached; null when no drag is running.
        /// </summary>
        public Vector2? CurrentMousePos { get; private set; }

        public bool IsShown { get; private set; }

        /// <summary>
        /// Viewport position of the handles (x and y in 0..1, z the distance from the camera).
        /// </summary>
        public Vector3 Position { get; private set; }

        public void ShowControls(bool show)
        {
            IsShown = show;
            if (!show)
            {
                MouseDownPosition = null;
                CurrentMousePos = null;
            }
        }

        public void SetPosition(Vector3 viewportPosition)
        {
            Position = viewportPosition;
        }

        public void Dispose()
        {
            _moveDragStream.Dispose();
            _rotateXStream.Dispose();
            _rotateYStream.Dispose();
            _dragStartStream.Dispose();
            _dragEndStream.Dispose();
            _acceptedClickedStream.Dispose();
        }
    }
}
