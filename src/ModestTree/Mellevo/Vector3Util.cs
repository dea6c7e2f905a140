using UnityEngine;

namespace ModestTree.Mellevo
{
    public static class Vector3Util
    {
        /// <summary>
        /// The angle in degrees that turns from onto to, signed by the sense of the turn about axis.
        /// </summary>
        public static float Angle(Vector3 from, Vector3 to, Vector3 axis)
        {
            return Vector3.SignedAngle(from, to, axis);
        }
    }
}
