/*
 * Places objects on surfaces: each surface turns a normalized 2D coordinate, a ray or a nearby
 * point into a world position plus a rotation facing into the surface, and reports whether that
 * result counts as valid. The Set helpers and the Align methods apply the result to an
 * ITeakTransform only on success, while CreateAlignToAnimation builds an animation toward it.
 * PlaneImpl models a bounded rectangle with optional back-face hits, and ColliderImpl queries a
 * single Unity collider. Callers pass the lockToDepth bool and depth float together as a nullable
 * float, where null means the point keeps its own distance from the surface.
 */
using System;
using ModestTree;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public abstract class TeakSurface
    {
        /// <summary>
        /// Implementations must assign both outputs even when returning false; PlaneImpl still
        /// fills in a usable off-rectangle position in that case.
        /// </summary>
        public abstract bool EvaluateNormalized(Vector2 normalized, bool lockToExtents, float? lockToDepth, out Vector3 position, out Quaternion rotation);
        public abstract bool EvaluateRaycast(Ray ray, bool lockToExtents, float? lockToDepth, out Vector3 position, out Quaternion rotation);
        public abstract bool EvaluateClosestPoint(Vector3 toPosition, bool lockToExtents, float? lockToDepth, out Vector3 position, out Quaternion rotation);

        /// <summary>
        /// The target moves only when evaluation succeeds, so an out-of-range coordinate with
        /// lockToExtents false leaves it in place; on a ColliderImpl the call throws
        /// NotSupportedException.
        /// </summary>
        [TeakIgnore]
        public void SetNormalized(ITeakTransform target, Vector2 normalizedPosition, bool lockToExtents, float? lockToDepth)
        {
            Vector3 worldPosition;
            Quaternion worldRotation;
            if ( EvaluateNormalized(normalizedPosition, lockToExtents, lockToDepth, out worldPosition, out worldRotation) )
            {
                target.SetWorld( worldPosition, worldRotation );
            }
        }

        /// <summary>
        /// With a null lockToDepth, a plane keeps the point's signed distance, but a collider puts
        /// the result on its surface.
        /// </summary>
        [TeakIgnore]
        public void SetClosestPoint(ITeakTransform target, Vector3 worldPosition, bool lockToExtents, float? lockToDepth)
        {
            Vector3 outWorldPosition;
            Quaternion outWorldRotation;
            if ( EvaluateClosestPoint(worldPosition, lockToExtents, lockToDepth, out outWorldPosition, out outWorldRotation) )
            {
                target.SetWorld( outWorldPosition, outWorldRotation );
            }
        }

        /// <summary>
        /// A miss, a hit behind the ray origin, or a back-side hit while UseBackFace is off leaves
        /// the target unchanged.
        /// </summary>
        [TeakIgnore]
        public void SetRaycast(ITeakTransform target, Ray ray, bool lockToExtents, float? lockToDepth)
        {
            Vector3 worldPosition;
            Quaternion worldRotation;
            if ( EvaluateRaycast(ray, lockToExtents, lockToDepth, out worldPosition, out worldRotation) )
            {
                target.SetWorld( worldPosition, worldRotation );
            }
        }

        /// <summary>
        /// A rectangle centred on PlaneOrigin whose local X and Y run from minus to plus
        /// PlaneExtents; its front normal is PlaneRotation * forward.
        /// </summary>
        [TeakIgnore]
        public class PlaneImpl : TeakSurface
        {
            public Vector3 PlaneOrigin;
            public Quaternion PlaneRotation;
            /// <summary>
            /// These are half-sizes, so extents (1,1) describe a 2 by 2 rectangle.
            /// </summary>
            public Vector2 PlaneExtents;
            public Vector3 UpDirection;
            /// <summary>
            /// When true, points on the side opposite the normal still count as success instead of
            /// failing.
            /// </summary>
            public bool UseBackFace;

            public override bool EvaluateNormalized(Vector2 normalized, bool lockToExtents, float? lockToDepth, out Vector3 position, out Quaternion rotation)
            {
                bool success = true;
                // A null depth becomes 0, which places the result on the plane; a positive depth
                // moves it along the front normal.
                lockToDepth = lockToDepth ?? 0f;
                if (lockToExtents)
                {
                    normalized.x = Mathf.Clamp01(normalized.x);
                    normalized.y = Mathf.Clamp01(normalized.y);
                }
                else
                {
                    // Without locking, an out-of-range coordinate still produces a position past
                    // the edge, but the method reports false.
                    success = normalized.x >= 0f && normalized.x <= 1f && normalized.y >= 0f && normalized.y <= 1f;
                }
                // Maps [0,1] to [-1,1] before scaling by the half-extents, so 0.5 is the origin
                // and 0 or 1 are the edges; with extents (2,1), normalized (0.75,0) gives local
                // (1,-1). The plane rotation is applied to this offset as well as to the depth.
                position = normalized * 2f - Vector2.one;
                position.x *= PlaneExtents.x;
                position.y *= PlaneExtents.y;
                position = (PlaneRotation * position) + PlaneOrigin;
                position = position + (PlaneRotation * new Vector3(0f, 0f, lockToDepth.Value));
                // The rotation looks into the plane, with forward along the negative normal, and
                // UpDirection serves as the up hint.
                rotation = Quaternion.LookRotation(PlaneRotation * Vector3.back, UpDirection);
                return success;
            }

            public override bool EvaluateRaycast(Ray ray, bool lockToExtents, float? lockToDepth, out Vector3 position, out Quaternion rotation)
            {
                Plane plane = new Plane(PlaneRotation * Vector3.forward, PlaneOrigin);
                bool isFrontFace;
                float raycastDistance;
                // Plane.Raycast returns false both for a ray pointing away and for one parallel to
                // the plane; for a ray pointing away it reports a negative distance, a point
                // behind the origin, which never counts as a hit.
                isFrontFace = plane.Raycast(ray, out raycastDistance);
                Vector3 hitPosition = ray.GetPoint(raycastDistance);
                // The distance check rejects hits behind the ray origin even when UseBackFace lets
                // SolveHit succeed.
                return SolveHit(isFrontFace, hitPosition, plane, lockToExtents, lockToDepth, out position, out rotation) && raycastDistance >= 0f;
            }

            public override bool EvaluateClosestPoint(Vector3 toPosition, bool lockToExtents, float? lockToDepth, out Vector3 position, out Quaternion rotation)
            {
                Plane plane = new Plane(PlaneRotation * Vector3.forward, PlaneOrigin);
                // GetSide is true on the side the normal points to, which is the side this class
                // treats as the front face.
                bool isFrontFace = plane.GetSide(toPosition);
                Vector3 hitPosition = plane.ClosestPointOnPlane(toPosition);
                // For example, with lockToDepth null, a target 3 units in front of the plane is
                // projected onto the rectangle and then pushed back out 3 units.
                return SolveHit(isFrontFace, hitPosition, plane, lockToExtents, lockToDepth ?? plane.GetDistanceToPoint(toPosition), out position, out rotation);
            }

            /// <summary>
            /// Shared by the ray and closest-point queries. It converts the hit into plane-local
            /// X/Y, checks that against the extents, clamps it or fails, and then offsets the point
            /// along the normal.
            /// </summary>
            bool SolveHit(bool isFrontFace, Vector3 hitPosition, Plane plane, bool lockToExtents, float? lockToDepth, out Vector3 position, out Quaternion rotation)
            {
                Vector3 projectedPosition = Vector3.ProjectOnPlane(hitPosition - PlaneOrigin, plane.normal);
                // Undoing the plane rotation puts the offset in local axes, so its X and Y compare
                // directly with PlaneExtents.
                Vector3 denormalizedOffset = Quaternion.Inverse( PlaneRotation ) * projectedPosition;
                bool success = isFrontFace || UseBackFace;
                // Without a locked depth, the hit's own signed distance to the plane is kept; for a
                // ray hit this distance is about zero. Closest-point alignment passes the target's
                // own distance instead, so the object keeps how far it sat off the surface.
                if (!lockToDepth.HasValue)
                {
                    lockToDepth = plane.GetDistanceToPoint(hitPosition);
                }
                // With extents (1,1) and local offset (1.5, 0.2), locking clamps the offset to (1,
                // 0.2) and rebuilds the hit from it; without locking, the result is false and the
                // unclamped point is kept.
                if (Mathf.Abs(denormalizedOffset.x) > PlaneExtents.x || Mathf.Abs(denormalizedOffset.y) > PlaneExtents.y)
                {
                    if (lockToExtents)
                    {
                        denormalizedOffset.x = Mathf.Clamp(denormalizedOffset.x, -PlaneExtents.x, PlaneExtents.x);
                        denormalizedOffset.y = Mathf.Clamp(denormalizedOffset.y, -PlaneExtents.y, PlaneExtents.y);
                        hitPosition = PlaneOrigin + (PlaneRotation * denormalizedOffset);
                    }
                    else
                    {
                        success = false;
                    }
                }
                // The depth is applied along the plane normal after any clamping, so the output
                // always lies on the line through the final surface point along that normal.
                position = hitPosition + (plane.normal * lockToDepth.Value);
                rotation = Quaternion.LookRotation(-plane.normal, UpDirection);
                return success;
            }
        }

        /// <summary>
        /// Queries one Unity collider and ignores lockToExtents; the rotation comes from the
        /// surface normal at the hit.
        /// </summary>
        [TeakIgnore]
        public class ColliderImpl : TeakSurface
        {
            public Collider Collider;
            public Vector3 UpDirection;
            /// <summary>
            /// Limits both the cursor raycast and the ray that closest-point queries cast toward
            /// the surface.
            /// </summary>
            public float MaxRaycastDistance;

            public override bool EvaluateNormalized(Vector2 normalized, bool lockToExtents, float? lockToDepth, out Vector3 position, out Quaternion rotation)
            {
                throw new NotSupportedException();
            }

            public override bool EvaluateRaycast(Ray ray, bool lockToExtents, float? lockToDepth, out Vector3 position, out Quaternion rotation)
            {
                // Unlike the plane, a null depth does not keep the query's own distance; the
                // result lies on the surface.
                lockToDepth = lockToDepth ?? 0f;
                RaycastHit hit;
                // Collider.Raycast tests only this collider, so other colliders in the scene
                // cannot block or catch the ray.
                if ( Collider.Raycast(ray, out hit, MaxRaycastDistance))
                {
                    position = hit.point + (hit.normal * lockToDepth.Value);
                    rotation = Quaternion.LookRotation(-hit.normal, UpDirection);
                    return true;
                }
                else
                {
                    // These placeholder outputs come with false, which the Set helpers ignore.
                    position = Vector3.zero;
                    rotation = Quaternion.identity;
                    return false;
                }
            }

            public override bool EvaluateClosestPoint(Vector3 toPosition, bool lockToExtents, float? lockToDepth, out Vector3 position, out Quaternion rotation)
            {
                lockToDepth = lockToDepth ?? 0f;
                // ClosestPoint gives no surface normal, so a ray from the query point toward that
                // point is cast to obtain one.
                Vector3 closestPt = Collider.ClosestPoint(toPosition);
                RaycastHit hit;
                if (Collider.Raycast(new Ray(toPosition, (closestPt - toPosition)), out hit, MaxRaycastDistance))
                {
                    position = hit.point + (hit.normal * lockToDepth.Value);
                    rotation = Quaternion.LookRotation(-hit.normal, UpDirection);
                    return true;
                }
                else
                {
                    position = Vector3.zero;
                    rotation = Quaternion.identity;
                    return false;
                }
            }
        }

        /// <summary>
        /// Values are used as world-space values directly; the defaults give a 2 by 2 plane at the
        /// origin whose front faces +Z.
        /// </summary>
        [TeakAttribute("Decorator", "Gizmos")]
        public static TeakSurface CreateWorldPlane(
            [TeakAttribute("Position")] [TeakHint("Default", "Vector3.zero")] Vector3 position,
            [TeakAttribute("Rotation")] [TeakHint("Default", "Quaternion.identity")] Quaternion rotation,
            [TeakHint("Default", "Vector3.up")] Vector3 up,
            [TeakHint("Default", "Vector2.one")] Vector2 extents,
            [TeakHint("Default", "true")] bool useBackFace
            )
        {
            return CreatePlaneImpl(position, rotation, up, extents, useBackFace);
        }

        [TeakAttribute("Decorator", "Gizmos")]
        [TeakHint("LocalToWorld", "TeakUtil.GetLocalToWorld(relativeTo, space)")]
        public static TeakSurface CreateRelativePlane(ITeakTransform relativeTo,
            [TeakAttribute("GizmoRefreshRequired")] [TeakHint("Default", "TeakSpaces.GlobalDelta")] TeakSpaces space,
            [TeakAttribute("Position")] [TeakHint("Default", "TeakUtil.GetDefaultPosition(relativeTo, space)")] Vector3 position,
            [TeakAttribute("Rotation")] [TeakHint("Default", "TeakUtil.GetDefaultRotation(relativeTo, space)")] Quaternion rotation,
            [TeakHint("Default", "Vector3.up")] Vector3 up,
            [TeakHint("Default", "Vector2.one")] Vector2 extents,
            [TeakHint("Default", "true")] bool useBackFace)
        {
            // Position and rotation are read in the chosen space relative to relativeTo and
            // converted to world space, while up and extents are passed through unchanged.
            Matrix4x4 localToWorld = TeakUtil.GetLocalToWorld(relativeTo, space);
            position = localToWorld.MultiplyPoint(position);
            rotation = localToWorld.rotation * TeakUtil.ValidateQuaternion(rotation);
            return CreatePlaneImpl(position, rotation, up, extents, useBackFace);
        }

        static TeakSurface CreatePlaneImpl(Vector3 position, Quaternion rotation, Vector3 up, Vector2 extents, bool useBackFace)
        {
            return new PlaneImpl()
            {
                PlaneOrigin = position,
                PlaneRotation = rotation,
                UpDirection = up,
                PlaneExtents = extents,
                UseBackFace = useBackFace
            };
        }

        /// <summary>
        /// GetComponent returns the first Collider on the model's view object; the assertion fires
        /// when there is none.
        /// </summary>
        public static TeakSurface CreateFromCollider(TeakModel model, [TeakHint("Default", "Vector3.up")] Vector3 up,
            [TeakHint("Default", "10f")] float maxRaycastDistance)
        {
            var collider = model.UnityView.GetComponent<Collider>();
            Assert.That(collider != null, "provided model does not have a collider");
            return new ColliderImpl()
            {
                Collider = collider,
                MaxRaycastDistance = maxRaycastDistance,
                UpDirection = up
            };
        }

        /// <summary>
        /// Nothing happens when no mouse ray is available. When lockToDepth is false, a plane keeps
        /// the hit's own near-zero distance and a collider uses 0.
        /// </summary>
        public void AlignObjectToCursor(ITeakTransform target,
            [TeakHint("Default", "true")] bool lockToExtents,
            [TeakHint("Default", "true")] bool lockToDepth,
            [TeakHint("Default", "0f")] float depth)
        {
            var ray = TeakStaticHelper.Instance.TryGetMouseRay();
            if (ray.HasValue)
            {
                SetRaycast(target, ray.Value, lockToExtents, lockToDepth ? depth : (float?)null);
            }
        }

        [TeakAttribute("Decorator", "Gizmos")]
        [TeakHint("LocalToWorld", "TeakUtil.GetLocalToWorld(target, space)")]
        public void AlignObjectToSurface(
            ITeakTransform target,
            [TeakAttribute("GizmoRefreshRequired")] [TeakHint("Default", "TeakSpaces.GlobalAbsolute")] TeakSpaces space,
            [TeakAttribute("Position")] [TeakHint("Default", "target.Position")] Vector3 position,
            [TeakHint("Default", "true")] bool lockToExtents,
            [TeakHint("Default", "true")] bool lockToDepth,
            [TeakHint("Default", "0f")] float depth)
        {
            // The position is converted to world space first, because the surface queries work
            // only in world coordinates.
            Matrix4x4 localToWorld = TeakUtil.GetLocalToWorld(target, space);
            position = localToWorld.MultiplyPoint(position);
            // When lockToDepth is false, a plane surface keeps the target's current distance from
            // it instead of using depth.
            SetClosestPoint(target, position, lockToExtents, lockToDepth ? depth : (float?)null);
        }

        [TeakAttribute("Decorator", "Gizmos")]
        [TeakHint("LocalToWorld", "TeakUtil.GetLocalToWorld(target, space)")]
        public TeakAnimation CreateAlignToAnimation(
            ITeakTransform target,
            [TeakAttribute("GizmoRefreshRequired")] [TeakHint("Default", "TeakSpaces.GlobalAbsolute")] TeakSpaces space,
            [TeakAttribute("Position")] [TeakHint("Default", "target.Position")] Vector3 position,
            [TeakHint("Default", "true")] bool lockToExtents,
            [TeakHint("Default", "true")] bool lockToDepth,
            [TeakHint("Default", "0f")] float depth)
        {
            Matrix4x4 localToWorld = TeakUtil.GetLocalToWorld(target, space);
            position = localToWorld.MultiplyPoint(position);
            Vector3 outWorldPosition;
            Quaternion outWorldRotation;
            // The success flag is not checked, so a failed evaluation still yields an animation
            // toward the returned values, which for a collider miss are the origin and the
            // identity rotation.
            EvaluateClosestPoint(position, lockToExtents, lockToDepth ? depth : (float?)null, out outWorldPosition, out outWorldRotation);
            // GlobalAbsolute matches the outputs, which are already world-space position and
            // rotation.
            return TeakAnimation.Create(target, TeakSpaces.GlobalAbsolute, outWorldPosition, outWorldRotation);
        }
    }
}
