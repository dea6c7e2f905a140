/*
 * Holds the AR camera and tells listeners when it is switched on or off and when it moves.
 * SetCamera wraps the given Unity camera, parents it under the injected AR root and leaves it
 * disabled. A device turns it on later through SetCameraEnabled. Each Tick compares the camera's
 * local pose with the last one seen.
 */
using System;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class ArFoundationCameraManager : IArCameraManager, ITickable
    {
        readonly Transform _parent;
        Vector3 _previousCameraPosition;
        Quaternion _previousCameraRotation;

        ArCamera _camera;

        public ArFoundationCameraManager(
            [Inject(Id = "ARRoot")]
            Transform parent)
        {
            _parent = parent;
        }

        bool _cameraEnabled = true;

        public bool IsCameraEnabled => _cameraEnabled;

        public Transform CameraTransform => _camera.UnityCamera.transform;

        public IMtCamera Camera => _camera;

        public event Action CameraEnabledChanged;

        public event Action CameraTransformChanged;

        /// <summary>
        /// The wrapper is created even for a null camera, but parenting is skipped then. Tick later
        /// bails out on the null UnityCamera.
        /// </summary>
        public void SetCamera(Camera camera)
        {
            _camera = new ArCamera(camera);

            if (camera != null)
                SetParent(_parent);

            // Ends disabled so Tick reports no motion until the device explicitly starts the
            // session.
            SetCameraEnabled(false);
        }

        public void SetCameraEnabled(bool enabled)
        {
            _cameraEnabled = enabled;
            CameraEnabledChanged?.Invoke();
        }

        public void SetParent(Transform parent)
        {
            _camera.UnityCamera.transform.parent = parent;
        }

        /// <summary>
        /// The stored pose starts at default values. So the first enabled tick whose pose differs
        /// raises CameraTransformChanged. After that, the event fires only on frames where local
        /// position or rotation changed.
        /// </summary>
        public void Tick()
        {
            if (_camera == null || _camera.UnityCamera == null || !_cameraEnabled)
                return;

            if (_previousCameraPosition != CameraTransform.localPosition
                || _previousCameraRotation != CameraTransform.localRotation)
            {
                _previousCameraPosition = CameraTransform.localPosition;
                _previousCameraRotation = CameraTransform.localRotation;
                CameraTransformChanged?.Invoke();
            }
        }
    }
}
