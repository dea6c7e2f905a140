/*
 * Shows player notification messages in VR on a canvas that follows the camera. Initialize renames
 * the configured canvas, parents it to the camera at the configured offset with no rotation, and
 * creates the single notification view on it. Only after that does it subscribe to the
 * notification signal, so every received message is passed to that view.
 */
using System;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    public class VrOverlayMessageHandler : DisposableCollectorBase, IInitializable
    {
        private readonly Settings _settings;
        private readonly IMtCamera _camera;
        private readonly MgCanvas _notifCanvas;
        private readonly NotificationWindowView.Factory _notificationFactory;
        private readonly PlayerNotificationSignal _playerNotificationSignal;

        public VrOverlayMessageHandler(
            Settings settings,
            IMtCamera camera,
            NotificationWindowView.Factory notificationFactory,
            PlayerNotificationSignal playerNotificationSignal)
        {
            _settings = settings;

            _camera = camera;
            // The canvas comes from serialized settings, not from injection, so NotificationCanvas
            // must be assigned.
            _notifCanvas = _settings.NotificationCanvas;
            _notificationFactory = notificationFactory;

            _playerNotificationSignal = playerNotificationSignal;

        }

        public void Initialize()
        {
            _notifCanvas.gameObject.name = "Notification Hud Parent";
            _notifCanvas.transform.SetParent(_camera.GameObject.transform);
            // Local values are applied after parenting, so the offset and the zero rotation are
            // relative to the camera.
            _notifCanvas.transform.localPosition = _settings.NotificationOffset;

            _notifCanvas.transform.localRotation = Quaternion.Euler(0, 0, 0);

            NotificationPreview = _notificationFactory.Create(
                _notifCanvas, _notifCanvas.Transform);

            _playerNotificationSignal.AsObservable.Subscribe(
                NotificationRecieved).AddTo(this);
        }

        public NotificationWindowView NotificationPreview { get; private set; }

        private void NotificationRecieved(string message)
        {
            // Guards against the factory having returned null; in that case the message is
            // dropped.
            if (NotificationPreview != null)
            {
                NotificationPreview.SetNotification(message);
            }
        }

        [Serializable]
        public class Settings
        {
            public MgCanvas NotificationCanvas;
            public Vector3 NotificationOffset;
        }
    }
}
