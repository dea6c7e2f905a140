#if UNITY_EDITOR || UNITY_ANDROID || UNITY_IOS

using ModestTree.Util;
using UniRx;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public enum ArTrackingMode
    {
        None,
        Image,
        Floor,
        Walls,
        FloorAndWalls
    }
}

#endif
