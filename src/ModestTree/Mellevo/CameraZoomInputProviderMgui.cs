/*
 * Turns mouse wheel events from an Mgui panel into zoom input. Initialize subscribes to the
 * panel's wheel stream; each event is marked used and its vertical wheel delta is raised through
 * MouseWheelTriggered.
 */
using System;
using ModestTree;
using Zenject;
using UniRx;
using ModestTree.Util;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo
{
    public class CameraZoomInputProviderMgui : DisposableCollectorBase, IMouseWheelInputProvider, IInitializable
    {
        readonly IMgControl _panel;

        /// <summary>
        /// Starts with an empty delegate, so raising it with no subscribers needs no null check.
        /// </summary>
        public event Action<float> MouseWheelTriggered = delegate { };

        public CameraZoomInputProviderMgui(
            IMgControl panel)
        {
            _panel = panel;
        }

        public void Initialize()
        {
            // The subscription is registered with this collector through AddTo(this).
            _panel.MouseWheelStream.Subscribe(OnMouseWheel).AddTo(this);
        }

        void OnMouseWheel(MgMouseWheelArgs args)
        {
            args.Use();

            // Only the y component is forwarded; horizontal wheel movement is dropped.
            MouseWheelTriggered(args.WheelDelta.y);
        }
    }
}
