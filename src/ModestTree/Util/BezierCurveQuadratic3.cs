/*
 * Converts a quadratic Bezier's three control points into power-form coefficients for the base
 * class; f(0) is point 0 and vA + vB + vC equals point 2.
 */
using UnityEngine;

namespace ModestTree.Util
{
    public class BezierCurveQuadratic3 : CurveQuadratic3
    {
        protected override void GetCoefficients(
            out Vector3 vA, out Vector3 vB, out Vector3 vC)
        {
            vA = _points[0] - _points[1] * 2.0f + _points[2];
            vB = -_points[0] * 2.0f + _points[1] * 2.0f;
            vC = _points[0];
        }
    }
}
