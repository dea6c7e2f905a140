/*
 * Turns three control points of a quadratic Bezier curve into the coefficients that
 * CurveQuadratic2 evaluates. At t = 1 the weights of P0 (1-2+1) and P1 (-2+2) cancel, leaving P2.
 */
using UnityEngine;

namespace ModestTree.Util
{
    // http://devmag.org.za/2011/04/05/bzier-curves-a-tutorial/
    public class BezierCurveQuadratic2 : CurveQuadratic2
    {
        protected override void GetCoefficients(out Vector2 vA, out Vector2 vB, out Vector2 vC)
        {
            vA = this._points[0] - 2f * this._points[1] + this._points[2];
            vB = -2f * this._points[0] + 2f * this._points[1];
            vC = 1f * this._points[0];
        }
    }
}
