/*
 * Geometry helpers that relate the mouse, read as a viewport position from MgInputManager, to
 * rays, lines and planes in world space. Every mouse-based method returns null when the mouse is
 * outside the camera's viewport. The ray and plane methods also return null when nothing usable is
 * hit, so callers check for null before using the result.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public static class GizmoHandlerUtil
    {
        /// <summary>
        /// Height of the perspective frustum at the point's depth along the camera's forward axis:
        /// 2 · depth · tan(fov / 2). Example: depth 10 and fov 60 give about 11.55. The result is
        /// negative for points behind the camera.
        /// </summary>
        public static float GetFrustumHeightAtPosition(Camera camera, Vector3 position)
        {
            var cameraTransform = camera.transform;
            var cameraDirection = cameraTransform.forward;

            var cameraPosition = cameraTransform.position;
            var directionToTarget = position - cameraPosition;
            var componentInDirectionOfView = Vector3.Dot(cameraDirection, directionToTarget);
            return 2.0f * componentInDirectionOfView
                * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        }

        public static Vector3? TryFindMousePointOnRay(
            MgInputManager inputManager, Camera camera, Vector3 origin, Vector3 direction)
        {
            return TryFindMousePointOnRay(inputManager, camera, new Ray(origin, direction));
        }

        public static float? TryFindMouseDeltaOnRay(
            MgInputManager inputManager, Camera camera, Vector3 origin, Vector3 direction)
        {
            return TryFindMouseDeltaOnRay(
                inputManager, camera, new Ray(origin, direction));
        }

        /// <summary>
        /// Turns the parameter along the ray into a world point.
        /// </summary>
        public static Vector3? TryFindMousePointOnRay(
            MgInputManager inputManager, Camera camera, Ray ray)
        {
            var delta = TryFindMouseDeltaOnRay(inputManager, camera, ray);

            if (delta == null)
            {
                return null;
            }

            return ray.origin + delta.Value * ray.direction;
        }

        /// <summary>
        /// s is the parameter along the mouse ray and t the one along the given ray, at their
        /// closest approach. A negative s puts that point behind the camera, so it is rejected.
        /// </summary>
        public static float? TryFindMouseDeltaOnRay(MgInputManager inputManager, Camera camera, Ray ray)
        {
            var mousePos = inputManager.TryGetMouseViewportPosition(camera);

            if (mousePos == null)
            {
                return null;
            }

            float s;
            float t;
            RayUtil.GetClosestPointsBetweenRays(
                camera.ViewportPointToRay(mousePos.Value), ray, out s, out t);

            if (s < 0)
            {
                return null;
            }

            return t;
        }

        /// <summary>
        /// Projects the point onto the line through origin. The direction need not be unit length.
        /// Example: origin zero, direction (2, 0, 0) and point (3, 4, 0) give (3, 0, 0).
        /// </summary>
        public static Vector3? TryFindPointOnLine(
            Vector3 origin, Vector3 direction, Vector3? point)
        {
            if (!point.HasValue)
            {
                return null;
            }

            return Vector3.Project(point.Value - origin, direction) + origin;
        }

        public static Vector3? TryFindMousePointOnPlane(
            MgInputManager inputManager,
            Camera camera,
            Vector3 normal,
            Vector3 position)
        {
            var mousePosition = inputManager.TryGetMouseViewportPosition(camera);

            if (mousePosition == null)
            {
                return null;
            }

            float distanceOnToPlaneRay;

            var ray = camera.ViewportPointToRay(mousePosition.Value);

            // First try with the given normal
            var plane = new Plane(normal, position);

            // If the ray does not hit the plane, it is retried once with the normal flipped; null
            // is returned only when both attempts fail.
            if (!plane.Raycast(ray, out distanceOnToPlaneRay))
            {
                // Try in the other direction
                plane = new Plane(-normal, position);

                if (!plane.Raycast(ray, out distanceOnToPlaneRay))
                {
                    return null;
                }
            }

            return ray.GetPoint(distanceOnToPlaneRay);
        }

        /// <summary>
        /// Casts from the point toward the plane along -normal, then along +normal with the flipped
        /// plane, so a point on either side gives a positive distance. The result is null when
        /// neither ray hits.
        /// </summary>
        public static float? TryGetDistanceFromPointToPlane(
            Vector3 point, Vector3 normal, Vector3 position)
        {
            float distanceOnToPlaneRay;
            var plane = new Plane(normal, position);
            var ray = new Ray(point, -normal);

            if (!plane.Raycast(ray, out distanceOnToPlaneRay))
            {
                plane = new Plane(-normal, position);
                ray = new Ray(point, normal);

                if (!plane.Raycast(ray, out distanceOnToPlaneRay))
                {
                    return null;
                }
            }

            return distanceOnToPlaneRay;
        }
    }
}
