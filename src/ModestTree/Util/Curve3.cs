/*
 * Base for 3D parametric curves: subclasses provide the point and the first and second derivatives
 * at t, plus the starting forward-difference values, and this class builds tesselators, sample
 * lists and curvature from them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Util
{
    // http://en.wikipedia.org/wiki/B%C3%A9zier_curve
    public abstract class Curve3 : IEnumerable<Vector3>
    {
        public abstract IEnumerator<Vector3> GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public abstract Vector3 GetTangentAt(float t);
        public abstract Vector3 GetInflectionAt(float t);
        public abstract Vector3 GetPointAt(float t);
        protected abstract CurveTesselator3.FunctionValues GetFunctionValues(int res);

        public CurveTesselator3 CreateTesselator(int res)
        {
            // A res of 1 would make the subclass step 1/(res-1) divide by zero.
            Assert.That(res >= 2);
            return new CurveTesselator3(res, GetFunctionValues(res));
        }

        public List<Vector3> Tesselate(int res)
        {
            Assert.That(res >= 2);

            var tesselator = CreateTesselator(res);

            var list = new List<Vector3>();

            list.Capacity = res;

            // Current is read before each Advance, so samples run from f(0) to f(1) in res - 1
            // equal steps, giving exactly res points.
            while (!tesselator.IsDone())
            {
                list.Add(tesselator.Current);
                tesselator.Advance();
            }

            Assert.IsEqual(list.Count, res);

            return list;
        }

        /// <summary>
        /// Gives the curvature vector: acceleration over squared speed, minus its part along the
        /// tangent. For example, tangent (1,0,0) with acceleration (1,1,0) gives (0,1,0).
        /// </summary>
        public Vector3 GetCurvatureAt(float t)
        {
            var tan = GetTangentAt(t);
            var acc = GetInflectionAt(t);

            float lenSqred = tan.sqrMagnitude;

            // This is copied from Hicks & West
            return acc / lenSqred - tan * Vector3.Dot(tan, acc) / (lenSqred * lenSqred);
        }
    }
}
