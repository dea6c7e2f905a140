/*
 * A cubic curve stored as four control points. Each subclass maps the points to coefficients A..D
 * of A t^3 + B t^2 + C t + D, and this class evaluates the point, tangent and second derivative
 * from that polynomial. Coefficients are recomputed on every call, so edits through the indexer
 * take effect at once. The same coefficients seed the forward-difference values used for
 * tesselation.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Util
{
    public abstract class CurveCubic2 : Curve2
    {
        public const int NumPoints = 4;

        /// <summary>
        /// Written through the indexer; an index outside 0..3 throws.
        /// </summary>
        protected Vector2[] _points = new Vector2[NumPoints];

        public Vector2 this[int i]
        {
            get { return _points[i]; }
            set { _points[i] = value; }
        }

        protected abstract void GetCoefficients(
            out Vector2 vA, out Vector2 vB, out Vector2 vC, out Vector2 vD);

        public override Vector2 GetPointAt(float t)
        {
            Vector2 vA, vB, vC, vD;
            GetCoefficients(out vA, out vB, out vC, out vD);

            return vA*Mathf.Pow(t, 3) + vB*t*t + vC*t + vD;
        }

        public override Vector2 GetTangentAt(float t)
        {
            Vector2 vA, vB, vC, vD;
            GetCoefficients(out vA, out vB, out vC, out vD);

            return 3*vA*t*t + 2*vB*t + vC;
        }

        public override Vector2 GetInflectionAt(float t)
        {
            Vector2 vA, vB, vC, vD;
            GetCoefficients(out vA, out vB, out vC, out vD);

            return 6*vA*t + 2*vB;
        }

        // See http://www.idav.ucdavis.edu/education/CAGDNotes/Forward-Differencing-Cubic-and-Quintic-Bezier
        protected override CurveTesselator2.FunctionValues GetFunctionValues(int res)
        {
            Vector2 vA, vB, vC, vD;
            GetCoefficients(out vA, out vB, out vC, out vD);

            // The step between samples, so that res points span t = 0 to 1; res = 5 gives h =
            // 0.25.
            float h = 1.0f/(res - 1);
            float h2 = h*h;

            var funcValues = new CurveTesselator2.FunctionValues();

            // Start at t = 0, where the polynomial equals D. Each following value is a derivative
            // at t = 0 scaled by a power of h: fd = f'(0)h = C h and fddd_per_2 = f'''h^3/2 = 3A
            // h^3.
            funcValues.f = vD;
            funcValues.fd = h*vC;
            funcValues.fdd_per_2 = h2*vB;
            funcValues.fddd_per_2 = 3*h2*h*vA;

            // The derived values are fddd = 6A h^3, fdd = 2B h^2 and fddd_per_6 = A h^3.
            funcValues.fddd = funcValues.fddd_per_2 + funcValues.fddd_per_2;
            funcValues.fdd = funcValues.fdd_per_2 + funcValues.fdd_per_2;
            funcValues.fddd_per_6 = funcValues.fddd_per_2 * (1.0f/3.0f);

            return funcValues;
        }

        public override IEnumerator<Vector2> GetEnumerator()
        {
            // Yields the four control points, not points sampled on the curve.
            return ((IEnumerable<Vector2>)_points).GetEnumerator();
        }
    }
}
