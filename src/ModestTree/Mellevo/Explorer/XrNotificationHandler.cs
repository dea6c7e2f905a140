/*
 * Shows player notifications on a canvas that follows the scene camera. Initialize spawns the
 * canvas prefab and builds a notification view on it. It then feeds each PlayerNotificationSignal
 * to the view and subscribes to camera changes. On a camera change the canvas is re-parented under
 * the new camera at the configured offset, or detached and hidden when there is no camera. Dispose
 * releases the view, destroys the canvas and then drops the subscriptions.
 */
using Zenject;
using UnityEngine;
using System;
using ModestTree.Dalrelor;
using UniRx;
using ModestTree.Util;
using ModestTree.Common;

namespace ModestTree.Mellevo.Explorer
{
    public class XrNotificationHandler : DisposableCollectorBase, IInitializable
    {
        private readonly NotificationWindowView.Factory _notificationFactory;
        private readonly SignalBus _signalBus;
        private readonly IInstantiator _instantiator;
        private readonly SceneManager _sceneManager;
        private readonly Settings _settings;

        private NotificationWindowView _view;
        private GameObject _root;

        public XrNotificationHandler(NotificationWindowView.Factory notificationFactory,
            SignalBus signalBus,
            IInstantiator instantiator,
            SceneManager sceneManager,
            Settings settings)
        {
            _notificationFactory = notificationFactory;
            _signalBus = signalBus;
            _instantiator = instantiator;
            _sceneManager = sceneManager;
            _settings = settings;
        }

        public void Initialize()
        {
            _root = _instantiator.InstantiatePrefab(_settings.NotificationCanvasPrefab);
            _root.name = "Notification Hud Parent";
            // This first placement happens before any camera parent exists; OnSceneCameraChanged
            // applies the same offset again relative to the camera.
            _root.transform.localPosition = _settings.NotificationOffset;
            _root.transform.localRotation = Quaternion.Euler(0, 0, 0);

            _view = _notificationFactory.Create(_root.GetComponent<MgCanvas>(), _root.transform);
            // The message text is used when it is non-null, otherwise the title; when both are
            // null, null is passed to the view.
            _signalBus.GetStream<PlayerNotificationSignal>().Subscribe(signal => NotificationRecieved(signal.MessageText ?? signal.TitleText)).AddTo(this);
            _sceneManager.SceneCamera.Subscribe(OnSceneCameraChanged).AddTo(this);
        }

        public override void Dispose()
        {
            if (_view != null)
            {
                _view.Dispose();
                _view = null;
            }

            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
            }

            base.Dispose();
        }

        private void OnSceneCameraChanged(IMtCamera camera)
        {
            // Once _root is null or destroyed there is no canvas to move.
            if (_root == null)
                return;

            if (camera == null)
            {
                // Detaching from the old camera means the canvas is not destroyed along with that
                // camera's object.
                _root.SetActive(false);
                _root.transform.SetParent(null);
            }
            else
            {
                _root.SetActive(true);
                _root.transform.SetParent(camera.GameObject.transform);
                // The offset and zero rotation are applied again after parenting, so the canvas
                // sits in the same place relative to every camera.
                _root.transform.localPosition = _settings.NotificationOffset;
                _root.transform.localRotation = Quaternion.Euler(0, 0, 0);
            }
        }

        private void NotificationRecieved(string message)
        {
            // Signals that arrive after Dispose has cleared the view are dropped.
            if (_view != null)
            {
                _view.SetNotification(message);
            }
        }

        [Serializable]
        public class Settings
        {
            public GameObject NotificationCanvasPrefab;
            public Vector3 NotificationOffset;
        }
    }
}
