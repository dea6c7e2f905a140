using UnityEngine;

namespace ModestTree.Mellevo
{
    public static class RayUtil
    {
        /// <summary>
        /// s and t are the distances along rayA and rayB to the points where the two lines come
        /// closest; both are 0 when the rays are parallel.
        /// </summary>
        public static void GetClosestPointsBetweenRays(Ray rayA, Ray rayB, out float s, out float t)
        {
            var a = rayA.direction;
            var b = rayB.direction;
            var r = rayA.origin - rayB.origin;

            var aa = Vector3.Dot(a, a);
            var ab = Vector3.Dot(a, b);
            var bb = Vector3.Dot(b, b);
            var ar = Vector3.Dot(a, r);
            var br = Vector3.Dot(b, r);

            var denominator = aa * bb - ab * ab;

            if (Mathf.Abs(denominator) < 1e-6f)
            {
                s = 0;
                t = 0;
                return;
            }

            s = (ab * br - bb * ar) / denominator;
            t = (aa * br - ab * ar) / denominator;
        }
    }
}
