using System;
using UniRx;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Camera input from the on-screen (soft) controls of touch devices: the camera states read
    /// the move speeds and look deltas each frame, show the controls while they are active and
    /// hide them when they leave. With no touch on the controls every speed and delta is zero.
    /// </summary>
    public class SoftControllerCameraInputProvider : IDisposable
    {
        readonly Subject<bool> _controlsTouchedStream = new Subject<bool>();

        public SoftControllerCameraInputProvider(Settings settings)
        {
        }

        /// <summary>
        /// True when a touch on the controls begins, false when it ends.
        /// </summary>
        public IObservableRx<bool> ControlsTouchedStream => _controlsTouchedStream;

        public bool IsShown { get; private set; }

        public float ForwardBackSpeed { get; private set; }
        public float RightLeftSpeed { get; private set; }
        public float UpDownSpeed { get; private set; }

        public void Show()
        {
            IsShown = true;
        }

        public void Hide()
        {
            IsShown = false;
            ForwardBackSpeed = 0;
            RightLeftSpeed = 0;
            UpDownSpeed = 0;
        }

        public Vector2 GetMouseDelta()
        {
            return Vector2.zero;
        }

        public Vector2 GetMouseScrollDelta()
        {
            return Vector2.zero;
        }

        public void Dispose()
        {
            _controlsTouchedStream.Dispose();
        }

        [Serializable]
        public class Settings
        {
        }
    }
}
