/*
 * Wraps Unity raycasts along an unbounded ray filtered by a layer mask. FindHitInfo returns the
 * nearest hit or null, FindCollider reduces that hit to its collider, and FindAllHitInfo returns
 * every hit. RaycastHitComparer orders hits by distance, so the FindAllHitInfo list can be sorted
 * nearest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ModestTree;

namespace ModestTree.Util
{
    public static class PhysicsUtil
    {
        public static RaycastHit? FindHitInfo(Ray ray, int layerMask)
        {
            RaycastHit hitInfo1;

            if (Physics.Raycast(ray.origin, ray.direction, out hitInfo1, Mathf.Infinity, layerMask))
            {
                return hitInfo1;
            }

            return null;
        }

        public static List<RaycastHit> FindAllHitInfo(Ray ray, int layerMask)
        {
            // RaycastAll hits come in no guaranteed order; sort with RaycastHitComparer.Instance
            // when order matters.
            return Physics.RaycastAll(
                ray.origin, ray.direction, Mathf.Infinity, layerMask).ToList();
        }

        public static Collider FindCollider(Ray ray, int layerMask)
        {
            var hitInfo = FindHitInfo(ray, layerMask);

            if (hitInfo != null)
            {
                return hitInfo.Value.collider;
            }

            return null;
        }

        /// <summary>
        /// Turns the engine's own physics stepping on or off; off, the physics moves only when the
        /// code simulates it.
        /// </summary>
        public static void SetPhysicsAutoSimulateState(bool autoSimulate)
        {
            Physics.autoSimulation = autoSimulate;
        }
    }

    public class RaycastHitComparer : IComparer<RaycastHit>
    {
        public static readonly RaycastHitComparer Instance = new RaycastHitComparer();

        public int Compare(RaycastHit x, RaycastHit y)
        {
            // Returns -1, 0 or 1 from the float difference; distances 2 and 5 give -1.
            return Math.Sign(x.distance - y.distance);
        }
    }
}
