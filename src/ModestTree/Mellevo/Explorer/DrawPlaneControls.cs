using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Unit = UniRx.Unit;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// On-screen handles of the drawing plane: dragging them moves or turns the plane, the accept
    /// button ends the placement. The handles sit at a viewport position given by the draw
    /// handler and report the screen positions of the drag in pixels. The handles are built from
    /// their layout under the player's viewport when first shown.
    /// </summary>
    public class DrawPlaneControls : IDisposable
    {
        readonly IUiFactory _uiFactory;
        readonly ExplorerViewport _viewport;
        readonly CompositeDisposable _viewSubscriptions = new CompositeDisposable();
        View _view;

        readonly Subject<float> _moveDragStream = new Subject<float>();
        readonly Subject<float> _rotateXStream = new Subject<float>();
        readonly Subject<float> _rotateYStream = new Subject<float>();
        readonly Subject<Unit> _dragStartStream = new Subject<Unit>();
        readonly Subject<Unit> _dragEndStream = new Subject<Unit>();
        readonly Subject<Unit> _acceptedClickedStream = new Subject<Unit>();

        public DrawPlaneControls(IUiFactory uiFactory, ExplorerViewport viewport)
        {
            _uiFactory = uiFactory;
            _viewport = viewport;
        }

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
            if (show && _view == null)
            {
                CreateView();
            }
            _view?.Root.gameObject.SetActive(show);
            if (!show)
            {
                MouseDownPosition = null;
                CurrentMousePos = null;
            }
        }

        public void SetPosition(Vector3 viewportPosition)
        {
            Position = viewportPosition;
            if (_view != null)
            {
                // Anchored at the viewport point, so the handles' centre stands over it.
                var rect = _view.Root.RectTransform;
                rect.anchorMin = rect.anchorMax = new Vector2(viewportPosition.x, viewportPosition.y);
                rect.anchoredPosition = -rect.sizeDelta / 2f;
            }
        }

        void CreateView()
        {
            _view = new View();
            _uiFactory.Create(_viewport.Viewport.RectTransform).PopulateView(_view);
            // Move and the turn about the plane's right axis follow the vertical drag, the turn
            // about world up the horizontal one; each gives the drag so far in pixels.
            SubscribeHandle(_view.MoveHandle, _moveDragStream, drag => drag.y);
            SubscribeHandle(_view.RotateXHandle, _rotateXStream, drag => drag.y);
            SubscribeHandle(_view.RotateYHandle, _rotateYStream, drag => drag.x);
            _view.AcceptButton.Events.ControlPress.Subscribe(_ => _acceptedClickedStream.OnNext(Unit.Default)).AddTo(_viewSubscriptions);
            SetPosition(Position);
        }

        void SubscribeHandle(IMgControl handle, Subject<float> stream, Func<Vector2, float> distance)
        {
            handle.Events.DragSourceStart.Subscribe(args =>
            {
                args.Use();
                MouseDownPosition = CurrentMousePos = args.PointerScreenPosition;
                _dragStartStream.OnNext(Unit.Default);
            }).AddTo(_viewSubscriptions);
            handle.Events.DragSourceTick.Subscribe(args =>
            {
                CurrentMousePos = args.PointerScreenPosition;
                stream.OnNext(distance(args.PointerScreenPosition - MouseDownPosition.Value));
            }).AddTo(_viewSubscriptions);
            handle.Events.DragSourceEnd.Subscribe(_ =>
            {
                _dragEndStream.OnNext(Unit.Default);
                MouseDownPosition = null;
                CurrentMousePos = null;
            }).AddTo(_viewSubscriptions);
        }

        public void Dispose()
        {
            _viewSubscriptions.Dispose();
            if (_view != null)
            {
                _uiFactory.DespawnView(_view);
            }
            _moveDragStream.Dispose();
            _rotateXStream.Dispose();
            _rotateYStream.Dispose();
            _dragStartStream.Dispose();
            _dragEndStream.Dispose();
            _acceptedClickedStream.Dispose();
        }

        class View
        {
            [UiTagRoot]
            public IMgControl Root { get; private set; }

            [UiTag("AcceptButton")]
            public IMgButton AcceptButton { get; private set; }

            [UiTag("MoveHandle")]
            public IMgControl MoveHandle { get; private set; }

            [UiTag("RotateXHandle")]
            public IMgControl RotateXHandle { get; private set; }

            [UiTag("RotateYHandle")]
            public IMgControl RotateYHandle { get; private set; }

            [UiTagRegistry]
            public IUiRegistry Registry { get; private set; }
        }
    }
}
