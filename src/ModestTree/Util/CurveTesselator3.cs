using UnityEngine;

namespace ModestTree.Util
{
    // This keeps track of the iteration state of a curve3
    public class CurveTesselator3
    {
        /// <summary>
        /// These are the derivatives at the current sample, each times h to its order (fd = f'·h,
        /// fdd = f''·h², fddd = f'''·h³). The _per_2 and _per_6 fields are those divided by 2 or 6.
        /// </summary>
        public struct FunctionValues
        {
            public Vector3 f;
            public Vector3 fd;
            public Vector3 fdd;
            public Vector3 fddd;
            public Vector3 fddd_per_6;
            public Vector3 fdd_per_2;
            public Vector3 fddd_per_2;
        }

        int _interpCount;
        readonly int _res;
        FunctionValues _fData;

        public CurveTesselator3(int res, FunctionValues fData)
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
            // This Taylor step is exact up to cubics. Order matters: f reads the old fd and
            // fdd_per_2, and fd reads the old fdd, before they change.
            _fData.f = _fData.f + _fData.fd + _fData.fdd_per_2 + _fData.fddd_per_6;
            _fData.fd = _fData.fd + _fData.fdd + _fData.fddd_per_2;
            _fData.fdd = _fData.fdd + _fData.fddd;
            _fData.fdd_per_2 = _fData.fdd_per_2 + _fData.fddd_per_2;
        }

        public bool IsDone()
        {
            // True after res advances. Current then lies one step beyond t=1.
            return _interpCount >= _res;
        }

        public Vector3 Current
        {
            get
            {
                return _fData.f;
            }
        }

        // Note: First and second derivative sizes will vary depending on where we are along the curve
        // To normalize this, we can use this function
        public Vector3 Curvature
        {
            get
            {
                var d1 = _fData.fd;
                var d2 = _fData.fdd;

                // fd carries h and fdd carries h², so the h factors cancel and the result does not
                // depend on res. A zero fd divides by zero.
                float lenSqred = d1.sqrMagnitude;

                // This is copied from Hicks & West
                return d2 / lenSqred - d1 * Vector3.Dot(d1, d2) / (lenSqred * lenSqred);
            }
        }

        public void Advance()
        {
            // Calling this once IsDone is true fails the assert.
            Assert.That(_interpCount < _res);

            Update();
            ++_interpCount;
        }
    }
}
