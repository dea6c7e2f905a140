using UnityEngine;

namespace ModestTree.Util
{
    /// <summary>
    /// Catmull-Rom tutorial: http://devmag.org.za/2011/04/05/bzier-curves-a-tutorial/
    /// Minimum number of points is  4
    /// where the curve will be interpolated between point #1 and point #2,
    /// </summary>
    public class CatmullRomCurve2 : CurveCubic2
    {
        /// <summary>
        /// Power-basis form where D is point 1 and A+B+C+D reduces to point 2, so t from 0 to 1
        /// spans those two; start tangent C is (point 2 − point 0)/2.
        /// </summary>
        protected override void GetCoefficients(
            out Vector2 vA, out Vector2 vB, out Vector2 vC, out Vector2 vD)
        {
            vA = ( -this._points[0]        +  this._points[1] * 3f -     3f * this._points[2] +     1f * this._points[3] ) * 0.5f;
            vB = (  this._points[0] * 2f   -  this._points[1] * 5f +     4f * this._points[2] -     1f * this._points[3] ) * 0.5f;
            vC = ( -this._points[0]        +  this._points[2] ) * 0.5f;
            vD = this._points[1];
        }
    }
}
