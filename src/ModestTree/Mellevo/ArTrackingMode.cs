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
        FloorAndWalls,
        // The AR Foundation plane tracker's modes: bounds finds floors, polygon walls, infinity both.
        PlaneWithinBounds,
        PlaneWithinPolygon,
        PlaneWithinInfinity,
        // The player's surface kinds (ground, wall, ceiling, any plane) and its 3-D object tracking.
        Horizontal,
        Vertical,
        Under,
        Any,
        ThreeDee
    }
}

#endif
