using System;

namespace ModestTree.Util
{
    /// <summary>
    /// The mouse wheel zoom's tuning: how close the camera may come to its focal point and how far
    /// one wheel step moves it, from the nearest to the farthest distance.
    /// </summary>
    public class CameraMouseWheelZoomState
    {
        [Serializable]
        public class Settings
        {
            public float MinZoomDistance = 0.05f;
            public float MaxZoomDistancePercent = 100;

            public float MinZoomJump = 0.01f;
            public float MaxZoomJump = 15;
        }
    }
}
