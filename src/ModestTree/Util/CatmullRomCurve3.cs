/*
 * Builds power-form coefficients for a Catmull-Rom segment running from point 1 at t = 0 to point
 * 2 at t = 1.
 */
using UnityEngine;

namespace ModestTree.Util
{
    public class CatmullRomCurve3 : CurveCubic3
    {
        protected override void GetCoefficients(
            out Vector3 vA, out Vector3 vB, out Vector3 vC, out Vector3 vD)
        {
            vA = (-_points[0] + _points[1] * 3.0f - _points[2] * 3.0f + _points[3]) * 0.5f;
            vB = (_points[0] * 2.0f - _points[1] * 5.0f + _points[2] * 4.0f - _points[3]) * 0.5f;
            // The start tangent is (point 2 - point 0) / 2.
            vC = (-_points[0] + _points[2]) * 0.5f;
            vD = _points[1];
        }
    }
}
