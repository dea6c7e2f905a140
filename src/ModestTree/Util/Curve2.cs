/*
 * Abstract base for 2D parametric curves. Subclasses supply the point, first and second derivative
 * at t, plus the starting values a CurveTesselator2 steps through. This class turns those into a
 * tesselator, a list of sampled points and a curvature vector.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Util
{
    public abstract class Curve2 : IEnumerable<Vector2>
    {
        public abstract IEnumerator<Vector2> GetEnumerator();
        public abstract Vector2 GetTangentAt(float t);
        public abstract Vector2 GetInflectionAt(float t);
        public abstract Vector2 GetPointAt(float t);
        protected abstract CurveTesselator2.FunctionValues GetFunctionValues(int res);

        public CurveTesselator2 CreateTesselator(int res)
        {
            // res counts output points including both ends, and subclasses step by 1/(res-1), so
            // fewer than 2 is rejected.
            Assert.That(res >= 2);
            return new CurveTesselator2(res, GetFunctionValues(res));
        }

        public List<Vector2> Tesselate(int res)
        {
            Assert.That(res >= 2);
            var tesselator = CreateTesselator(res);
            var res_values = new List<Vector2>();
            res_values.Capacity = res;

            while (!tesselator.IsDone())
            {
                res_values.Add(tesselator.Current);
                tesselator.Advance();
            }

            // The tesselator must stop after exactly res points, or this check fails.
            Assert.IsEqual(res_values.Count, res);

            return res_values;
        }

        public Vector2 GetCurvatureAt(float t)
        {
            var derivative = GetTangentAt(t);
            var inflection = GetInflectionAt(t);
            float norm = derivative.sqrMagnitude;
            // Takes the second derivative, removes its component along the tangent, and divides by
            // the squared tangent length. A zero tangent makes norm 0, and the division gives
            // non-finite components.
            return inflection/norm - derivative*Vector2.Dot(derivative, inflection)/(norm*norm);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
