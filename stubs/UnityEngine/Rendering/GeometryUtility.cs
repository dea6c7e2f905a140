// Stand-in of the game engine's GeometryUtility: the six frustum planes of a camera, worked out from
// its projection and view matrices (left, right, bottom, top, near, far; normals point inwards).
namespace UnityEngine
{
    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var m = camera.projectionMatrix * camera.worldToCameraMatrix;
            var w = m.GetRow(3);
            return new[]
            {
                FromRow(w + m.GetRow(0)),
                FromRow(w - m.GetRow(0)),
                FromRow(w + m.GetRow(1)),
                FromRow(w - m.GetRow(1)),
                FromRow(w + m.GetRow(2)),
                FromRow(w - m.GetRow(2)),
            };
        }

        static Plane FromRow(Vector4 row)
        {
            var normal = new Vector3(row.x, row.y, row.z);
            var length = normal.magnitude;
            return new Plane(normal, row.w / length);
        }
    }
}
