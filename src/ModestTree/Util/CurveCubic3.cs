/*
 * Base for four-point curves: subclasses turn the control points into power-form coefficients, and
 * every evaluation calls GetCoefficients again, so indexer writes take effect at once. Points,
 * tangents and second derivatives come straight from the polynomial. GetFunctionValues rescales
 * the same coefficients to a step h = 1/(res-1) for CurveTesselator3, which then walks the curve
 * using additions only.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Util
{
    public abstract class CurveCubic3 : Curve3
    {
        public const int NumPoints = 4;
        protected Vector3[] _points = new Vector3[NumPoints];

        // We convert to this representation because it makes the calculations easier:
        // f(t) = vA*t^3 + vB*t^2 + vC*t + vD
        protected abstract void GetCoefficients(out Vector3 vA, out Vector3 vB, out Vector3 vC, out Vector3 vD);

        /// <summary>
        /// Writes go straight into _points, and indices outside 0..3 throw.
        /// </summary>
        public Vector3 this[int i]
        {
            get
            {
                return _points[i];
            }
            set
            {
                _points[i] = value;
            }
        }

        public override Vector3 GetPointAt(float t)
        {
            Vector3 vA, vB, vC, vD;
            GetCoefficients(out vA, out vB, out vC, out vD);
            return vA * Mathf.Pow(t, 3) + vB * t * t + vC * t + vD;
        }

        public override Vector3 GetTangentAt(float t)
        {
            Vector3 vA, vB, vC, vD;
            GetCoefficients(out vA, out vB, out vC, out vD);
            return vA * 3.0f * t * t + vB * 2.0f * t + vC;
        }

        public override Vector3 GetInflectionAt(float t)
        {
            Vector3 vA, vB, vC, vD;
            GetCoefficients(out vA, out vB, out vC, out vD);
            return vA * 6f * t + vB * 2.0f;
        }

        protected override CurveTesselator3.FunctionValues GetFunctionValues(int res)
        {
            Vector3 vA, vB, vC, vD;
            GetCoefficients(out vA, out vB, out vC, out vD);

            float testFreq = 1.0f / (res - 1);
            float testFreqSqr = testFreq * testFreq;

            var fData = new CurveTesselator3.FunctionValues();

            fData.f = vD;

            // With h = 1/(res-1), for example 0.5 when res is 3, fd + fdd_per_2 + fddd_per_6 =
            // vC*h + vB*h^2 + vA*h^3. That is exactly f(h) - f(0), the tesselator's first step.
            fData.fd = vC * testFreq;
            fData.fdd_per_2 = vB * testFreqSqr;
            fData.fddd_per_2 = vA * 3.0f * testFreqSqr * testFreq;

            // fddd = 6*vA*h^3 and fdd = 2*vB*h^2 are the h-scaled third and second derivatives at
            // t = 0.
            fData.fddd = fData.fddd_per_2 + fData.fddd_per_2;
            fData.fdd = fData.fdd_per_2 + fData.fdd_per_2;
            fData.fddd_per_6 = fData.fddd_per_2 * (1.0f / 3.0f);

            return fData;
        }

        /// <summary>
        /// Yields the control points, not samples along the curve.
        /// </summary>
        public override IEnumerator<Vector3> GetEnumerator()
        {
            return ((IEnumerable<Vector3>)_points).GetEnumerator();
        }
    }
}
