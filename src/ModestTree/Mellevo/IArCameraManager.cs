#if UNITY_EDITOR || UNITY_ANDROID || UNITY_IOS

using ModestTree.Util;
using System;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public interface IArCameraManager
    {
        bool IsCameraEnabled { get; }
        Transform CameraTransform { get; }
        IMtCamera Camera { get; }
        event Action CameraEnabledChanged;
        event Action CameraTransformChanged;
        void SetCamera(Camera camera);
    }
}

#endif
