#if UNITY_EDITOR || UNITY_ANDROID || UNITY_IOS

using ModestTree.Mellevo;
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public interface IArDevice
    {
        IArCameraManager CameraManager { get; }
        bool IsArSupported { get; }
        bool IsPlaneTrackingSupported { get; }
        bool IsImageTrackingSupported { get; }
        event Action IsArSupportedChanged;
        Task BeginStartDevice();
        Task<bool> EndStartDevice();
        void StopDevice();
        void SetOrigin(Transform anchor, Vector3 positionOffset, Quaternion rotationOffset);
        Task<IArTracker> CreateTracker(ArTrackingMode mode);
        Task<IArTracker> CreateTracker(ArTrackingMode mode, Texture2D image, float widthInMeters);
    }
}

#endif
