/*
 * Keeps every registered camera in one list sorted by depth, highest first. The list is re-sorted
 * on each Add, so readers always see the current order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MgCameraRegistry
    {
        readonly List<Camera> _cameras = new List<Camera>();

        // Ordered from highest depth to lowest
        public IReadOnlyList<Camera> Cameras
        {
            get
            {
                return _cameras;
            }
        }

        public void Add(Camera camera)
        {
            Assert.That(!_cameras.Contains(camera));
            _cameras.Add(camera);
            // Example: cameras with depths 0, -1 and 2 are stored as 2, 0, -1.
            _cameras.Sort(CompareCameras);
        }

        int CompareCameras(Camera left, Camera right)
        {
            // Reversing the arguments makes the sort descending.
            return right.depth.CompareTo(left.depth);
        }

        public void Remove(Camera camera)
        {
            _cameras.RemoveWithConfirm(camera);
        }
    }
}
