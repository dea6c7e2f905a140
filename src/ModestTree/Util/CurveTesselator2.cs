using UnityEngine;

namespace ModestTree.Util
{
    // This keeps track of the iteration state of a curve2
    public class CurveTesselator2
    {
        /// <summary>
        /// Read by Update as a Taylor step, so fd, fdd and fddd are taken as the derivatives times
        /// the step h to their order. The _per_2 and _per_6 fields are those divided by 2 or 6, and
        /// fdd_per_2 must stay half of fdd.
        /// </summary>
        public struct FunctionValues
        {
            public Vector2 f;
            public Vector2 fd;
            public Vector2 fdd;
            public Vector2 fddd;
            public Vector2 fddd_per_6;
            public Vector2 fdd_per_2;
            public Vector2 fddd_per_2;
        }

        int _interpCount;
        readonly int _res;
        FunctionValues _fData;

        public CurveTesselator2(int res, FunctionValues fData)
        {
            _res = res;
            _fData = fData;
            _interpCount = 0;
        }

        public int GetRes()
        {
            return _res;
        }

        public int GetCount()
        {
            return _interpCount;
        }

        void Update()
        {
            // The order matters: f must read the old fd and fdd_per_2, and fd the old fdd, before
            // those are advanced.
            _fData.f = _fData.f + _fData.fd + _fData.fdd_per_2 + _fData.fddd_per_6;
            _fData.fd = _fData.fd + _fData.fdd + _fData.fddd_per_2;
            _fData.fdd = _fData.fdd + _fData.fddd;
            _fData.fdd_per_2 = _fData.fdd_per_2 + _fData.fddd_per_2;
        }

        public bool IsDone()
        {
            // True after res advances. Current then lies one step past the last sample.
            return _interpCount >= _res;
        }

        public Vector2 Current
        {
            get
            {
                return _fData.f;
            }
        }

        // Note: First and second derivative sizes will vary depending on where we are along the curve
        // To normalize this, we can use this function
        public Vector2 Curvature
        {
            get
            {
                var d1 = _fData.fd;
                var d2 = _fData.fdd;

                // With fd scaled by h and fdd by h², the h factors cancel. A zero fd divides by
                // zero, giving infinite or NaN components.
                float lenSqred = d1.sqrMagnitude;

                // This is copied from Hicks & West
                return d2 / lenSqred - d1 * Vector2.Dot(d1, d2) / (lenSqred * lenSqred);
            }
        }

        public void Advance()
        {
            Assert.That(_interpCount < _res);

            Update();
            ++_interpCount;
        }
    }
}
