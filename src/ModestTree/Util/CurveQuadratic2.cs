/*
 * A quadratic curve stored as three control points. Subclasses map them to coefficients A, B, C of
 * A t^2 + B t + C. The point, tangent and constant second derivative are computed from these on
 * each call, so indexer edits apply immediately. The coefficients also seed the forward-difference
 * values used to tesselate.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Util
{
    public abstract class CurveQuadratic2 : Curve2
    {
        public const int NumPoints = 3;

        /// <summary>
        /// Written through the indexer; an index outside 0..2 throws.
        /// </summary>
        protected Vector2[] _points = new Vector2[NumPoints];

        public Vector2 this[int i]
        {
            get { return _points[i]; }
            set { _points[i] = value; }
        }

        protected abstract void GetCoefficients(out Vector2 vA, out Vector2 vB, out Vector2 vC);

        // See http://www.idav.ucdavis.edu/education/CAGDNotes/Forward-Differencing-Cubic-and-Quintic-Bezier
        protected override CurveTesselator2.FunctionValues GetFunctionValues(int res)
        {
            Vector2 vA, vB, vC;
            GetCoefficients(out vA, out vB, out vC);

            // With res = 3, h = 0.5, giving samples at t = 0, 0.5 and 1.
            float h = 1.0f/(res - 1);
            float h2 = h*h;

            var funcValues = new CurveTesselator2.FunctionValues();

            // Values at t = 0: f = C, fd = f'(0)h = B h, and fdd_per_2 = f''h^2/2 = A h^2. With h
            // = 0.5 this gives fd = 0.5B and fdd = 0.5A.
            funcValues.f = vC;
            funcValues.fd = h*vB;
            funcValues.fdd_per_2 = h2*vA;
            // There is no cubic term, so every third-derivative value is zero.
            funcValues.fddd_per_2 = Vector2.zero;

            funcValues.fddd = Vector2.zero;
            funcValues.fdd = funcValues.fdd_per_2 + funcValues.fdd_per_2;
            funcValues.fddd_per_6 = Vector2.zero;

            return funcValues;
        }

        public override Vector2 GetPointAt(float t)
        {
            Vector2 vA, vB, vC;
            GetCoefficients(out vA, out vB, out vC);

            return t * t * vA + t * vB + vC;
        }

        public override Vector2 GetTangentAt(float t)
        {
            Vector2 vA, vB, vC;
            GetCoefficients(out vA, out vB, out vC);

            return 2 * vA * t + vB;
        }

        public override Vector2 GetInflectionAt(float t)
        {
            Vector2 vA, vB, vC;
            GetCoefficients(out vA, out vB, out vC);

            // This is constant for a quadratic, so t is unused.
            return 2 * vA;
        }

        public override IEnumerator<Vector2> GetEnumerator()
        {
            // Yields the three control points, not points sampled on the curve.
            return ((IEnumerable<Vector2>)_points).GetEnumerator();
        }
    }
}
