/*
 * Static helpers that cast physics rays from a camera through a screen position and report what
 * they hit, plus utilities for camera framing and copying. Overloads without a layer mask forward
 * to the masked versions, using either the camera's cullingMask or a fixed mask constant.
 * Single-hit queries go through GetHitAtScreenPos, which returns null on a miss, while the "All"
 * variants collect every hit along an unbounded ray. CalculateFocusPoint and CopySettings do not
 * use the raycasts.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;
using System.Linq;

namespace ModestTree.Util
{
    public static class CameraUtil
    {
        public static void CalculateFocusPoint(
            Vector3 lookDirection, float fov, Bounds bounds, float boundsFocusScaleFactor, out float focusDistance, out Vector3 focusPosition)
        {
            // Bounds are scaled before framing, so a factor above 1 leaves a margin around the
            // object; only the largest scaled half-extent matters.
            var extraBounds = bounds.extents * boundsFocusScaleFactor;
            float maxExtent = Mathf.Max(extraBounds.x, Mathf.Max(extraBounds.y, extraBounds.z));

            // Get the distance to the camera such that the entire bound area fits exactly into the screen
            focusDistance = maxExtent / Mathf.Sin(fov * Mathf.Deg2Rad / 2.0f);
            // With extents (1, 2, 0.5) and factor 2, the largest scaled extent is 4; a 60 degree
            // fov gives sin 30° = 0.5, so focusDistance is 8. The camera then sits 8 units back
            // from the center along the negated lookDirection, provided lookDirection has unit
            // length.
            focusPosition = bounds.center - lookDirection * focusDistance;
        }

        public static List<Collider> GetAllCollidersAtScreenPos(Camera cam, Vector2 screenPos)
        {
            return GetAllCollidersAtScreenPos(cam, screenPos, cam.cullingMask);
        }

        public static List<Collider> GetAllCollidersAtScreenPos(Camera cam, Vector2 screenPos, int layerMask)
        {
            var ray = cam.ScreenPointToRay(screenPos);
            // Hits are kept in the order RaycastAll returns them, with no distance sort applied
            // here; an empty array yields an empty list.
            var hits = Physics.RaycastAll(ray.origin, ray.direction, float.PositiveInfinity, layerMask);

            var colliders = new List<Collider>();

            foreach (var hit in hits)
            {
                colliders.Add(hit.collider);
            }

            return colliders;
        }

        public static List<RaycastHit> GetAllHitsAtScreenPos(Camera cam, Vector2 screenPos)
        {
            return GetAllHitsAtScreenPos(cam, screenPos, cam.cullingMask);
        }

        public static List<RaycastHit> GetAllHitsAtScreenPos(Camera cam, Vector2 screenPos, int layerMask)
        {
            var ray = cam.ScreenPointToRay(screenPos);
            return Physics.RaycastAll(ray.origin, ray.direction, float.PositiveInfinity, layerMask).ToList();
        }

        public static Collider GetColliderAtScreenPos(Camera cam, Vector2 screenPos)
        {
            return GetColliderAtScreenPos(cam, screenPos, cam.cullingMask);
        }

        public static bool HasColliderAtScreenPosOnLayer(
            Camera cam, Vector2 screenPos, Collider collider, int layer)
        {
            // The layer index is turned into a single-layer raycast mask.
            var hits = Physics.RaycastAll(cam.ScreenPointToRay(screenPos), float.PositiveInfinity, 1 << layer);

            // The target counts as hit if any collider on its game object or its children is among
            // the hits, so compound objects built from child colliders match too; layer 8, for
            // example, gives mask 256.
            var colliders = collider.gameObject.GetComponentsInChildren<Collider>();

            foreach (var hit in hits)
            {
                foreach (var c in colliders)
                {
                    if (c == hit.collider)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static Collider GetAnyColliderAtScreenPos(Camera cam, Vector2 screenPos)
        {
            return GetColliderAtScreenPos(cam, screenPos, 268435455);
        }

        public static Collider GetColliderAtScreenPos(Camera cam, Vector2 screenPos, int layerMask)
        {
            // Yields only the collider of the nearest hit, or null when the ray hits nothing in
            // the mask.
            var hit = GetHitAtScreenPos(cam, screenPos, layerMask);

            if (hit.HasValue)
            {
                return hit.Value.collider;
            }

            return null;
        }

        public static RaycastHit? GetHitAtScreenPos(Camera cam, Vector2 screenPos)
        {
            return GetHitAtScreenPos(cam, screenPos, 268435455);
        }

        public static RaycastHit? GetHitAtScreenPos(Camera cam, Vector2 screenPos, int layerMask)
        {
            var ray = cam.ScreenPointToRay(screenPos);

            RaycastHit hitInfo;

            // Physics.Raycast reports the closest hit; a miss returns null rather than a default
            // RaycastHit, so callers can tell the two apart.
            if (Physics.Raycast(ray.origin, ray.direction, out hitInfo, float.PositiveInfinity, layerMask))
            {
                return hitInfo;
            }
            else
            {
                return null;
            }
        }

        // necessary to convert the mouse to 3d for the isometric camera, although it also works
        // fine for perspective cameras
        public static Vector3 GetMousePos3d(Camera camera, Vector2 screenPos)
        {
            // The ray origin lies on the camera's near clip plane under the screen point; no scene
            // geometry is consulted.
            Ray mouseRay = camera.ScreenPointToRay(screenPos);
            return mouseRay.origin;
        }

        // note: does not include event systems, flares, GUILayer, etc.
        // Just transform and camera settings
        public static void CopySettings(Camera copyFromCam, Camera copyToCam)
        {
            // Camera
            copyToCam.fieldOfView = copyFromCam.fieldOfView;

            // Transform
            copyToCam.transform.position = copyFromCam.transform.position;
            copyToCam.transform.rotation = copyFromCam.transform.rotation;

            // Matching depth puts the copy at the same place in the camera draw order as the
            // source.
            copyToCam.depth = copyFromCam.depth;
            copyToCam.cullingMask = copyFromCam.cullingMask;
            copyToCam.backgroundColor = copyFromCam.backgroundColor;
            copyToCam.nearClipPlane = copyFromCam.nearClipPlane;
            copyToCam.farClipPlane = copyFromCam.farClipPlane;
        }
    }
}
