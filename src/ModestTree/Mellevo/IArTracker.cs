#if UNITY_EDITOR || UNITY_ANDROID || UNITY_IOS

using System;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public interface IArTracker : IDisposable
    {
        event Action IsFoundChanged;
        event Action IsTrackingChanged;
        event Action TrackedAnchorTransformChanged;
        bool IsFound { get; }
        bool IsTracking { get; }
        bool IsVisible { get; set; }
        Transform TrackingAnchor { get; }
        bool BeginTracking();
        void StopTracking();
        void Start();
        void Stop();
    }
}

#endif
