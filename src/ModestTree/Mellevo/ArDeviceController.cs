#if UNITY_EDITOR || UNITY_ANDROID || UNITY_IOS

using ModestTree.Util;
using UniRx;
using System;
using Zenject;
using UnityEngine;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace ModestTree.Mellevo
{
    public class ArDeviceController : IInitializable, IDisposable
    {
        readonly ArTrackerController.Factory _arTrackerControllerFactory;
        readonly IArDevice _arDevice;
        readonly IArCameraManager _arCameraManager;
        readonly ReactiveProperty<bool> _isArSupported = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isImageTrackingSupported = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isPlaneTrackingSupported = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isArEnabled = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _initialized = new ReactiveProperty<bool>();
        // IArDevice tracks images and planes only; no device here tracks 3-D objects.
        readonly ReactiveProperty<bool> _isObjectTrackingSupported = new ReactiveProperty<bool>();
        // IArDevice reports no loss of tracking, so nothing is sent here.
        readonly Subject<string> _arTrackingLostMessageStream = new Subject<string>();
        readonly ReactiveProperty<Vector3> _cameraPosition = new ReactiveProperty<Vector3>();
        readonly ReactiveProperty<Quaternion> _cameraRotation = new ReactiveProperty<Quaternion>();
        List<ArTrackerController> _trackers = new List<ArTrackerController>();
        bool _startDeviceInProgress;

        public ArDeviceController(
            ArTrackerController.Factory arTrackerControllerFactory, 
            IArDevice device, IArCameraManager cameraManager)
        {
            _arTrackerControllerFactory = arTrackerControllerFactory;
            _arDevice = device;
            _arCameraManager = cameraManager;
        }

        public IReadOnlyReactiveProperty<bool> IsArSupported
        {
            get { return _isArSupported; }
        }

        public IReadOnlyReactiveProperty<bool> IsPlaneTrackingSupported
        {
            get { return _isPlaneTrackingSupported; }
        }

        public IReadOnlyReactiveProperty<bool> IsImageTrackingSupported
        {
            get { return _isImageTrackingSupported; }
        }

        public IReadOnlyReactiveProperty<bool> IsArEnabled
        {
            get { return _isArEnabled; }
        }

        public IReadOnlyReactiveProperty<bool> Initialized => _initialized;
        public IReadOnlyReactiveProperty<bool> IsObjectTrackingSupported => _isObjectTrackingSupported;
        public IObservableRx<string> ArTrackingLostMessageStream => _arTrackingLostMessageStream;

        public IReadOnlyReactiveProperty<Vector3> CameraPosition
        {
            get { return _cameraPosition; }
        }

        public IReadOnlyReactiveProperty<Quaternion> CameraRotation
        {
            get { return _cameraRotation; }
        }

        public IMtCamera Camera
        {
            get { return _arCameraManager.Camera; }
        }

        public IReadOnlyList<ArTrackerController> Trackers
        {
            get { return _trackers; }
        }

        public void Initialize()
        {
            _arCameraManager.CameraEnabledChanged += OnCameraEnabledChanged;
            _arCameraManager.CameraTransformChanged += OnCameraTransformChanged;

            _arDevice.IsArSupportedChanged += ArSupportedValueChanged;
            ArSupportedValueChanged();
            _initialized.Value = true;
        }

        void ArSupportedValueChanged()
        {
            _isImageTrackingSupported.Value = _arDevice.IsImageTrackingSupported;
            _isPlaneTrackingSupported.Value = _arDevice.IsPlaneTrackingSupported;
            _isArSupported.Value = _arDevice.IsArSupported;
        }

        public void Dispose()
        {
            _arCameraManager.CameraEnabledChanged -= OnCameraEnabledChanged;
            _arCameraManager.CameraTransformChanged -= OnCameraTransformChanged;

            _arDevice.IsArSupportedChanged -= ArSupportedValueChanged;
        }

        void OnCameraEnabledChanged()
        {
            _isArEnabled.Value = _arCameraManager.IsCameraEnabled;
        }

        void OnCameraTransformChanged()
        {
            _cameraPosition.Value = _arCameraManager.CameraTransform.position;
            _cameraRotation.Value = _arCameraManager.CameraTransform.rotation;
        }

        public void SetOrigin(
            Transform anchor, Vector3 positionOffset, Quaternion rotationOffset)
        {
            _arDevice.SetOrigin(anchor, positionOffset, rotationOffset);
        }

        /// <summary>
        /// True when the device supports AR, so that trackers can be made before the start ends.
        /// </summary>
        public async Task<bool> BeginStartDeviceAsync()
        {
            _startDeviceInProgress = true;
            await _arDevice.BeginStartDevice();
            return _arDevice.IsArSupported;
        }

        public Task<bool> EndStartDeviceAsync()
        {
            Assert.That(_startDeviceInProgress, "AR: StartDeviceBeginAsync() has not been called");
            _startDeviceInProgress = false;

            return _arDevice.EndStartDevice();
        }

        public void StopDevice()
        {
            _arDevice.StopDevice();
        }

        public async Task<ArTrackerController> CreateTracker(ArTrackingMode mode)
        {
            var tracker = _arTrackerControllerFactory.Create(
                await _arDevice.CreateTracker(mode));
            tracker.Disposed.Subscribe(RemoveTracker).AddTo(tracker);
            _trackers.Add(tracker);
            return tracker;
        }

        public async Task<ArTrackerController> CreateTracker(
            ArTrackingMode mode, Texture2D image, float widthInMeters)
        {
            var tracker = _arTrackerControllerFactory.Create(
                await _arDevice.CreateTracker(mode, image, widthInMeters));
            tracker.Disposed.Subscribe(RemoveTracker).AddTo(tracker);
            _trackers.Add(tracker);
            return tracker;
        }

        /// <summary>
        /// A 3-D object tracker from its scan file: IArDevice makes none (IsObjectTrackingSupported
        /// is false), so this fails and the caller reports that the object cannot be tracked.
        /// </summary>
        public Task<ArTrackerController> CreateTracker(ArTrackingMode mode, string filePath)
        {
            return Task.FromException<ArTrackerController>(
                new NotSupportedException($"AR: no device here tracks '{mode}' from '{filePath}'"));
        }

        void RemoveTracker(ArTrackerController tracker)
        {
            _trackers.Remove(tracker);
        }
    }
}

#endif
