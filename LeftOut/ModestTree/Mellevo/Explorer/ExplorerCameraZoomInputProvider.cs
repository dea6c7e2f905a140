/*
 * Passes mouse-wheel input from whichever viewport the explorer player viewport currently holds to
 * listeners of MouseWheelTriggered. Initialize subscribes to the viewport property. Each new
 * viewport replaces the previous wheel subscription with one on its own wheel stream. Each wheel
 * event is marked used, and its vertical delta is raised.
 */
using System;
using Galmelia.UnityUtil;
using ModestTree.Dalrelor;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UniRx;
using Zenject;
using ModestTree.Util.ReactiveExtensions;
using ModestTree;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerCameraZoomInputProvider : DisposableCollectorBase, CameraMouseWheelZoomState.IInputProvider, IInitializable
    {
        private readonly ExplorerPlayerViewport _explorerPlayerViewport;
        private readonly IMgControl _panel;

        public event Action<float> MouseWheelTriggered = delegate {};

        CompositeDisposable _viewportSubscriptions = new CompositeDisposable();

        public ExplorerCameraZoomInputProvider(
            ExplorerPlayerViewport explorerPlayerViewport)
        {
            _explorerPlayerViewport = explorerPlayerViewport;
        }

        public void Initialize()
        {
            _explorerPlayerViewport.ViewportProperty.Subscribe(OnViewportChanged)
                .AddTo(this);
        }

        public override void Dispose()
        {
            // The per-viewport subscriptions live in their own collection, so they are disposed
            // here next to the base cleanup.
            _viewportSubscriptions.Dispose();
            base.Dispose();
        }

        void OnViewportChanged(MgViewport viewport)
        {
            // Clearing first drops the old viewport's wheel subscription, so only the current
            // viewport feeds events.
            _viewportSubscriptions.Clear();

            viewport.MouseWheelStream.Subscribe(OnMouseWheel)
                .AddTo(_viewportSubscriptions);
        }

        void OnMouseWheel(MgMouseWheelArgs args)
        {
            args.Use();
            MouseWheelTriggered(args.WheelDelta.y);
        }
    }
}
