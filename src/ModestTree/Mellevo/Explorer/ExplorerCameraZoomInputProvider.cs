/*
 * Turns scroll-wheel input from whichever viewport ExplorerViewport currently holds into
 * MouseWheelTriggered events carrying the vertical scroll delta. Each viewport change drops the
 * previous scroll subscription before subscribing again, and each scroll event is marked used
 * before it is raised.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Input;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerCameraZoomInputProvider : DisposableCollectorBase, ModestTree.Util.IMouseWheelInputProvider, IInitializable
    {
        /// <summary>
        /// Starts with an empty delegate, so raising the event never needs a null check.
        /// </summary>
        public event Action<float> MouseWheelTriggered = delegate { };

        readonly ExplorerViewport _explorerPlayerViewport;
        readonly IMgControl _panel;

        CompositeDisposable _viewportSubscriptions = new CompositeDisposable();

        public ExplorerCameraZoomInputProvider(ExplorerViewport explorerPlayerViewport)
        {
            _explorerPlayerViewport = explorerPlayerViewport;
        }

        public void Initialize()
        {
            _explorerPlayerViewport.ViewportProperty.Subscribe(OnViewportChanged).AddTo(this);
        }

        public override void Dispose()
        {
            _viewportSubscriptions.Dispose();
            base.Dispose();
        }

        void OnViewportChanged(IMgViewport viewport)
        {
            // Clear disposes the old viewport's subscription but keeps the collection usable for
            // the new one, unlike Dispose.
            _viewportSubscriptions.Clear();

            viewport.Events.ScrollEvent.Subscribe(OnMouseWheel).AddTo(_viewportSubscriptions);
        }

        void OnMouseWheel(IMgScrollArgs args)
        {
            args.Use();
            MouseWheelTriggered(args.ScrollDelta.y);
        }
    }
}
