/*
 * Expands the four control points of a cubic Bezier curve into the power-basis coefficients A..D
 * that CurveCubic2 evaluates. At t = 0 the polynomial is P0. At t = 1 the weights of P0..P2 cancel
 * (for example -1+3-3+1 = 0), leaving P3.
 */
using UnityEngine;

namespace ModestTree.Util
{
    // http://devmag.org.za/2011/04/05/bzier-curves-a-tutorial/
    public class BezierCurveCubic2 : CurveCubic2
    {
        protected override void GetCoefficients(
            out Vector2 vA, out Vector2 vB, out Vector2 vC, out Vector2 vD)
        {
            vA = -this._points[0] +     3f * this._points[1] -     3f * this._points[2] + this._points[3];
            vB =  3f * this._points[0] - 6f * this._points[1] +     3f * this._points[2];
            vC = -3f * this._points[0] + 3f * this._points[1];
            vD =  1f * this._points[0];
        }
    }
}
