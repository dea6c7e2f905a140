#if UNITY_EDITOR || UNITY_ANDROID || UNITY_IOS

using ModestTree.Util;
using System;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class MockArCameraManager : IArCameraManager
    {
        public bool IsCameraEnabled
        {
            get { return false; }
        }

        public Transform CameraTransform
        {
            get { throw new NotImplementedException(); }
        }

        public IMtCamera Camera
        {
            get { throw new NotImplementedException(); }
        }

        public event Action CameraEnabledChanged;
        public event Action CameraTransformChanged;

        public void SetCamera(Camera camera)
        {
            throw new NotImplementedException();
        }
    }
}

#endif
