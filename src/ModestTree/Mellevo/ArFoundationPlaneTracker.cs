/*
 * Reports whether AR Foundation has detected any plane. On request, it places a standalone anchor
 * object where a ray from the screen centre hits a plane or feature point. Tick is registered in
 * the constructor; it watches the plane count while the subsystem runs and toggles IsFound.
 * BeginTracking needs IsFound and a raycast hit, and the anchor it creates is never moved
 * afterwards, so TrackedAnchorTransformChanged is raised only when tracking begins or ends.
 */
using System;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using Zenject;
using ModestTree;

namespace ModestTree.Mellevo
{
    /**
     * Wrapper for the AR Foundation plane tracker so it can be used in combination
     * with the IArTracker interface
     */
    public class ArFoundationPlaneTracker : IArTracker, IDisposable, ITickable
    {
        readonly ArFoundationPlaneTracker.Settings _settings;
        readonly ArFoundationDevice _arDevice;
        readonly ARPlaneManager _planeManager;
        readonly TickableManager _tickableManager;

        /// <summary>
        /// Last value given to IsVisible; the constructor does not apply it to the manager.
        /// </summary>
        bool _isVisible;

        bool _isFound;
        bool _isTracking;
        /// <summary>
        /// Plain GameObject created by BeginTracking and not parented to any plane, so it keeps its
        /// pose when planes are lost; null whenever no session is active.
        /// </summary>
        GameObject _phonyAnchor;

        public event Action TrackedAnchorTransformChanged;
        public event Action IsFoundChanged;
        public event Action IsTrackingChanged;

        public ArFoundationPlaneTracker(Settings settings, ArFoundationDevice arDevice, ArTrackingMode trackingMode, ARPlaneManager planeManager, TickableManager tickableManager)
        {
            _settings = settings;
            _arDevice = arDevice;
            _planeManager = planeManager;
            _tickableManager = tickableManager;

            // The manager spawns ArPlanePrefab for each detected plane and detects only the
            // orientations chosen by the tracking mode.
            _planeManager.planePrefab = settings.ArPlanePrefab;
            _planeManager.requestedDetectionMode = GetPlaneDetectionMode(trackingMode);
            Assert.That(_planeManager != null, "Cannot create plane tracker with a null plane manager");
            _tickableManager.Add(this);
        }

        public bool IsFound
        {
            get
            {
                return _isFound;
            }
        }

        public bool IsTracking
        {
            get
            {
                return _isTracking;
            }
        }

        public bool IsVisible
        {
            get
            {
                return _isVisible;
            }
            set
            {
                _isVisible = value;
                _planeManager.enabled = value;
                _planeManager.SetTrackablesActive(value);
            }
        }

        public Transform TrackingAnchor
        {
            get
            {
                return _phonyAnchor.transform;
            }
        }

        public bool BeginTracking()
        {
            if (IsFound)
            {
                // The old anchor is destroyed before the raycast, so repeated calls never leave
                // more than one anchor.
                RemoveAnchor();
                // The ray starts at the screen centre; on a 1080 by 2340 screen that is pixel
                // (540, 1170).
                if (_arDevice.Raycast(new Vector2(Screen.width, Screen.height) / 2, out Pose hitPose, TrackableType.PlaneWithinPolygon | TrackableType.FeaturePoint))
                {
                    // IsTrackingChanged fires here, before the new anchor exists;
                    // TrackedAnchorTransformChanged is raised only after the anchor is placed.
                    SetIsTracking(true);

                    var cameraDirection = (-_arDevice.CameraManager.Camera.UnityCamera.transform.forward);
                    // Flattening the reversed camera forward keeps the anchor upright and facing
                    // the viewer: camera forward (0, -0.6, 0.8) gives (0, 0.6, -0.8), then (0, 0,
                    // -1).
                    var forward = new Vector3(cameraDirection.x, 0, cameraDirection.z).normalized;

                    _phonyAnchor = new GameObject("Anchor");
                    _phonyAnchor.transform.SetPositionAndRotation(hitPose.position, Quaternion.LookRotation(forward));

                    TrackedAnchorTransformChanged?.Invoke();
                }
                else
                {
                    StopTracking();
                }
            }

            // If the raycast misses, any earlier anchor is already gone and tracking ends.
            return IsTracking;
        }

        private void RemoveAnchor()
        {
            if (_phonyAnchor != null)
            {
                UnityEngine.Object.Destroy(_phonyAnchor);
                _phonyAnchor = null;
            }
        }

        public void StopTracking()
        {
            if (IsTracking)
            {
                SetIsTracking(false);
                // By the time the event fires, _phonyAnchor is already null.
                RemoveAnchor();
                TrackedAnchorTransformChanged?.Invoke();
            }
        }

        protected void SetIsTracking(bool tracking)
        {
            _isTracking = tracking;
            IsTrackingChanged?.Invoke();
        }

        protected void SetIsFound(bool found)
        {
            _isFound = found;
            IsFoundChanged?.Invoke();
        }

        public void Dispose()
        {
            _tickableManager.Remove(this);
            _planeManager.enabled = false;
        }

        public void Start()
        {
            _planeManager.enabled = true;
        }

        public void Stop()
        {
            // Ending tracking first destroys the anchor and raises its events, and only then is
            // detection switched off.
            StopTracking();
            _planeManager.enabled = false;
        }

        public void Tick()
        {
            // Gated on the subsystem running, not on the manager's enabled flag.
            if (!_planeManager.subsystem.running)
            {
                return;
            }
            
            if (!IsFound)
            {
                if (_planeManager.trackables.count > 0)
                {
                    SetIsFound(true);
                    // Returning right after the transition means the loss check waits until the
                    // next tick.
                    return;
                }
            }

            if (IsFound)
            {
                // Losing every plane clears IsFound but leaves an active session and its anchor in
                // place.
                if (_planeManager.trackables.count == 0)
                {
                    SetIsFound(false);
                }
            }
        }

        PlaneDetectionMode GetPlaneDetectionMode(ArTrackingMode trackingMode)
        {
            switch (trackingMode)
            {
                // PlaneWithinInfinity requests both orientations, while any mode not listed here
                // requests no plane detection.
                case ArTrackingMode.PlaneWithinBounds:
                    return PlaneDetectionMode.Horizontal;
                case ArTrackingMode.PlaneWithinPolygon:
                    return PlaneDetectionMode.Vertical;
                case ArTrackingMode.PlaneWithinInfinity:
                    return PlaneDetectionMode.Horizontal | PlaneDetectionMode.Vertical;
                default:
                    return PlaneDetectionMode.None;
            }
        }

        [Serializable]
        public class Settings
        {
            public GameObject ArPlanePrefab;
        }

        /// <summary>
        /// The plane manager and tracking mode are the runtime arguments; Settings, the device and
        /// TickableManager are injected from the container.
        /// </summary>
        public class Factory : PlaceholderFactory<ARPlaneManager, ArTrackingMode, ArFoundationPlaneTracker>
        {
        }
    }
}
