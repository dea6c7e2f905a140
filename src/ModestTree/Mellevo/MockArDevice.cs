#if UNITY_EDITOR || UNITY_ANDROID || UNITY_IOS

using UniRx;
using System;
using Zenject;
using UnityEngine;
using System.Threading.Tasks;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class MockArDevice : IArDevice
    {
        public IArCameraManager CameraManager
        {
            get { return new MockArCameraManager(); }
        }

        public bool IsArSupported
        {
            get { return false; }
        }

        public bool IsPlaneTrackingSupported
        {
            get { return false; }
        }

        public bool IsImageTrackingSupported
        {
            get { return false; }
        }

        public event Action CameraEnabledChanged;
        public event Action CameraTransformChanged;
        public event Action IsArSupportedChanged;

        public Task BeginStartDevice()
        {
            throw new NotImplementedException();
        }

        public Task<IArTracker> CreateTracker(ArTrackingMode mode)
        {
            throw new NotImplementedException();
        }

        public Task<IArTracker> CreateTracker(ArTrackingMode mode, Texture2D image, float widthInMeters)
        {
            throw new NotImplementedException();
        }

        public Task<bool> EndStartDevice()
        {
            throw new NotImplementedException();
        }

        public void SetOrigin(Transform anchor, Vector3 positionOffset, Quaternion rotationOffset)
        {
            throw new NotImplementedException();
        }

        public void StopDevice()
        {
            throw new NotImplementedException();
        }
    }
}

#endif
