/*
 * Base for three-point curves, mirroring CurveCubic3 with f(t) = vA*t^2 + vB*t + vC. Each call
 * re-derives the coefficients from the current _points, and GetFunctionValues prepares forward
 * differences for CurveTesselator3 with every third-order term set to zero.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Util
{
    public abstract class CurveQuadratic3 : Curve3
    {
        public const int NumPoints = 3;
        protected Vector3[] _points = new Vector3[NumPoints];

        // We convert to this representation because it makes the calculations easier:
        // f(t) = vA*t^2 + vB*t + vC
        protected abstract void GetCoefficients(
            out Vector3 vA, out Vector3 vB, out Vector3 vC);

        /// <summary>
        /// Indices outside 0..2 throw from the array.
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

        protected override CurveTesselator3.FunctionValues GetFunctionValues(int res)
        {
            Vector3 vA, vB, vC;
            GetCoefficients(out vA, out vB, out vC);

            float testFreq = 1.0f / (res - 1);
            float testFreqSqr = testFreq * testFreq;

            var fData = new CurveTesselator3.FunctionValues();

            fData.f = vC;
            // With h = 1/(res-1), for example 0.25 when res is 5, the first step fd + fdd_per_2 =
            // vB*h + vA*h^2 equals f(h) - f(0).
            fData.fd = vB * testFreq;
            fData.fdd_per_2 = vA * (testFreqSqr);
            // With no third derivative, Update leaves fdd and fdd_per_2 constant, so the summed
            // steps stay exact for every sample.
            fData.fddd_per_2 = Vector3.zero;
            fData.fddd = Vector3.zero;

            fData.fdd = fData.fdd_per_2 + fData.fdd_per_2;
            fData.fddd_per_6 = Vector3.zero;
            return fData;
        }

        public override Vector3 GetPointAt(float t)
        {
            Vector3 vA, vB, vC;
            GetCoefficients(out vA, out vB, out vC);
            return t * t * vA + t * vB + vC;
        }

        public override Vector3 GetTangentAt(float t)
        {
            Vector3 vA, vB, vC;
            GetCoefficients(out vA, out vB, out vC);
            return vA * 2.0f * t + vB;
        }

        /// <summary>
        /// The second derivative is constant, so t is unused.
        /// </summary>
        public override Vector3 GetInflectionAt(float t)
        {
            Vector3 vA, vB, vC;
            GetCoefficients(out vA, out vB, out vC);
            return vA * 2f;
        }

        /// <summary>
        /// Yields the three control points, not samples along the curve.
        /// </summary>
        public override IEnumerator<Vector3> GetEnumerator()
        {
            return ((IEnumerable<Vector3>)_points).GetEnumerator();
        }
    }
}
