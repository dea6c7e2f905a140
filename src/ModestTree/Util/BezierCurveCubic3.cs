/*
 * Converts a cubic Bezier's four control points into power-form coefficients for the base class;
 * f(0) is point 0 and the four coefficients sum to point 3, the end of the curve.
 */
using UnityEngine;

namespace ModestTree.Util
{
    public class BezierCurveCubic3 : CurveCubic3
    {
        protected override void GetCoefficients(
            out Vector3 vA, out Vector3 vB, out Vector3 vC, out Vector3 vD)
        {
            vA = -_points[0] + _points[1] * 3.0f - _points[2] * 3.0f + _points[3];
            vB = _points[0] * 3.0f - _points[1] * 6.0f + _points[2] * 3.0f;
            vC = -_points[0] * 3.0f + _points[1] * 3.0f;
            vD = _points[0];
        }
    }
}
