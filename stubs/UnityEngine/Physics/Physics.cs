// Stand-in of the game engine's physics queries and colliders: colliders keep their shape, and
// Physics.Raycast and friends test rays against the enabled box, sphere, capsule and mesh
// colliders of active objects. Nothing moves under forces.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        /// <summary>
        /// Never filled in this stub, so it stays zero, while Unity gives the hit's texture
        /// coordinate for mesh colliders.
        /// </summary>
        public Vector2 textureCoord { get; set; }
        public Collider collider { get; set; }
        public int colliderInstanceID => collider != null ? collider.GetInstanceID() : 0;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        static readonly List<Collider> s_All = new List<Collider>();

        public Collider() { s_All.Add(this); }

        internal static List<Collider> Active
        {
            get
            {
                s_All.RemoveAll(c => c == null);
                return s_All;
            }
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Bounds bounds
        {
            get
            {
                var local = LocalBounds();
                var m = transform.localToWorldMatrix;
                var result = new Bounds(m.MultiplyPoint(local.center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                {
                    var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    result.Encapsulate(m.MultiplyPoint(corner));
                }
                return result;
            }
        }

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The ray in this collider's local space; the hit is turned back into world space.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!enabled || !gameObject.activeInHierarchy) return false;
            var toLocal = transform.worldToLocalMatrix;
            var origin = toLocal.MultiplyPoint(ray.origin);
            var direction = toLocal.MultiplyVector(ray.direction);
            if (!LocalRaycast(origin, direction, out var t, out var localNormal)) return false;
            var toWorld = transform.localToWorldMatrix;
            var point = toWorld.MultiplyPoint(origin + direction * t);
            var distance = Vector3.Distance(ray.origin, point);
            if (distance > maxDistance) return false;
            hitInfo = new RaycastHit
            {
                point = point,
                normal = toLocal.transpose.MultiplyVector(localNormal).normalized,
                distance = distance,
                collider = this,
            };
            return true;
        }

        internal virtual bool LocalRaycast(Vector3 origin, Vector3 direction, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            return false;
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            // The point is clamped to the local bounding box, so spheres, capsules and meshes give
            // a point on their box here, not on their real shape as in Unity.
            var local = transform.worldToLocalMatrix.MultiplyPoint(position);
            var b = LocalBounds();
            var clamped = new Vector3(Mathf.Clamp(local.x, b.min.x, b.max.x), Mathf.Clamp(local.y, b.min.y, b.max.y), Mathf.Clamp(local.z, b.min.z, b.max.z));
            return transform.localToWorldMatrix.MultiplyPoint(clamped);
        }

        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        internal static bool RayBox(Vector3 origin, Vector3 direction, Bounds box, out float t, out Vector3 normal)
        {
            var tMin = float.NegativeInfinity;
            var tMax = float.PositiveInfinity;
            normal = Vector3.zero;
            t = 0f;
            for (var axis = 0; axis < 3; axis++)
            {
                var o = origin[axis];
                var d = direction[axis];
                var min = box.min[axis];
                var max = box.max[axis];
                if (Mathf.Abs(d) < 1e-8f)
                {
                    if (o < min || o > max) return false;
                    continue;
                }
                var t1 = (min - o) / d;
                var t2 = (max - o) / d;
                var sign = -1f;
                if (t1 > t2) { var tmp = t1; t1 = t2; t2 = tmp; sign = 1f; }
                if (t1 > tMin)
                {
                    tMin = t1;
                    normal = Vector3.zero;
                    normal[axis] = sign;
                }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            if (tMax < 0f) return false;
            // A ray starting inside the box hits it at distance 0 in this stub, while Unity does
            // not report colliders that contain the ray's origin.
            t = Mathf.Max(tMin, 0f);
            return true;
        }

        internal static bool RaySphere(Vector3 origin, Vector3 direction, Vector3 center, float radius, out float t, out Vector3 normal)
        {
            var oc = origin - center;
            var a = Vector3.Dot(direction, direction);
            var b = 2f * Vector3.Dot(oc, direction);
            var c = Vector3.Dot(oc, oc) - radius * radius;
            var disc = b * b - 4f * a * c;
            t = 0f;
            normal = Vector3.zero;
            if (disc < 0f || a == 0f) return false;
            var sq = Mathf.Sqrt(disc);
            t = (-b - sq) / (2f * a);
            // From inside the sphere, the exit point counts as a hit in this stub, while Unity
            // ignores colliders that contain the origin.
            if (t < 0f) t = (-b + sq) / (2f * a);
            if (t < 0f) return false;
            normal = (origin + direction * t - center).normalized;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBounds() => new Bounds(center, size);

        internal override bool LocalRaycast(Vector3 origin, Vector3 direction, out float t, out Vector3 normal) =>
            RayBox(origin, direction, LocalBounds(), out t, out normal);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * radius * 2f);

        internal override bool LocalRaycast(Vector3 origin, Vector3 direction, out float t, out Vector3 normal) =>
            RaySphere(origin, direction, center, radius, out t, out normal);
    }

    /// <summary>Ray tests treat the capsule as its bounding box.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds()
        {
            var size = Vector3.one * radius * 2f;
            size[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, size);
        }

        internal override bool LocalRaycast(Vector3 origin, Vector3 direction, out float t, out Vector3 normal) =>
            RayBox(origin, direction, LocalBounds(), out t, out normal);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; }

        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>Nearest triangle that the ray crosses (both faces count).</summary>
        internal override bool LocalRaycast(Vector3 origin, Vector3 direction, out float t, out Vector3 normal)
        {
            // Back faces are hit too, while Unity ignores them as long as
            // Physics.queriesHitBackfaces is false, its default; convex plays no part here.
            t = float.PositiveInfinity;
            normal = Vector3.zero;
            if (sharedMesh == null) return false;
            var v = sharedMesh.vertices;
            var tris = sharedMesh.triangles;
            for (var i = 0; i + 2 < tris.Length; i += 3)
            {
                var a = v[tris[i]];
                var e1 = v[tris[i + 1]] - a;
                var e2 = v[tris[i + 2]] - a;
                var p = Vector3.Cross(direction, e2);
                var det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-9f) continue;
                var inv = 1f / det;
                var s = origin - a;
                var u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                var q = Vector3.Cross(s, e1);
                var w = Vector3.Dot(direction, q) * inv;
                if (w < 0f || u + w > 1f) continue;
                var dist = Vector3.Dot(e2, q) * inv;
                if (dist < 0f || dist >= t) continue;
                t = dist;
                normal = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(normal, direction) > 0f) normal = -normal;
            }
            return !float.IsPositiveInfinity(t);
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;

        static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            var direction = ray.direction.normalized;
            var normalized = new Ray(ray.origin, direction);
            foreach (var collider in Collider.Active.ToArray())
            {
                if (((1 << collider.gameObject.layer) & layerMask) == 0) continue;
                if (collider.Raycast(normalized, out var hit, maxDistance)) hits.Add(hit);
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray, out hitInfo, maxDistance, DefaultRaycastLayers);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            var hits = Cast(ray, maxDistance, layerMask);
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) => Raycast(new Ray(origin, direction), out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => Cast(ray, maxDistance, layerMask).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            RaycastAll(new Ray(origin, direction), maxDistance, layerMask);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask)
        {
            var hits = Cast(ray, maxDistance, layerMask);
            var count = Math.Min(hits.Count, results.Length);
            for (var i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }

        /// <summary>Colliders whose world bounds touch the box's world bounds.</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation)
        {
            var box = new Bounds(center, Vector3.zero);
            for (var i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * Vector3.Scale(halfExtents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            var count = 0;
            foreach (var collider in Collider.Active.ToArray())
            {
                if (count >= results.Length) break;
                if (!collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                if (collider.bounds.Intersects(box)) results[count++] = collider;
            }
            return count;
        }

        // Whether the engine steps the physics by itself each fixed frame (kept; nothing is simulated).
        public static bool autoSimulation { get; set; } = true;
    }
}
