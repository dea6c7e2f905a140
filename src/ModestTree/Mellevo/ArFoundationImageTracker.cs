/*
 * Watches an AR Foundation tracked-image manager for one reference image, chosen by name, and
 * turns what it sees into IArTracker found and tracking state and events. Tick is registered with
 * the TickableManager in the constructor and removed in Dispose. It first picks out the matching
 * trackable, then raises IsFoundChanged once that image is in the Tracking state and spawns two
 * marker objects that follow it each frame. BeginTracking takes effect only after that: it
 * snapshots the image pose, and Tick then raises TrackedAnchorTransformChanged whenever the live
 * pose moves away from that snapshot. IsVisible, Start and Stop switch the manager on and off, and
 * Tick does nothing while it is off.
 */
using System;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using Zenject;
using ModestTree;

namespace ModestTree.Mellevo
{
    public class ArFoundationImageTracker : IArTracker, IDisposable, ITickable
    {
        readonly Settings _settings;
        /// <summary>
        /// Compared with each trackable's referenceImage.name; the first trackable whose name
        /// matches is the one followed.
        /// </summary>
        readonly string _trackedImageName;
        readonly TickableManager _tickableManager;
        readonly ARTrackedImageManager _trackedImageManager;

        /// <summary>
        /// Holds only the last value given to IsVisible; it starts false, but the constructor does
        /// not apply it to the manager or the markers.
        /// </summary>
        bool _isVisible;

        bool _isFound;
        bool _isTracking;
        /// <summary>
        /// Pose snapshot taken in BeginTracking and refreshed by Tick;
        /// TrackedAnchorTransformChanged is raised when the live image pose differs from it.
        /// </summary>
        Vector3 _anchorPosition;
        Quaternion _anchorRotation;

        /// <summary>
        /// Set only by Tick once a matching trackable appears; TrackingAnchor and BeginTracking's
        /// snapshot both read it.
        /// </summary>
        ARTrackedImage _trackedImage;
        GameObject _imageVisualizer;
        GameObject _imageBoundaryVisualizer;

        public event Action TrackedAnchorTransformChanged;
        public event Action IsFoundChanged;
        public event Action IsTrackingChanged;

        public ArFoundationImageTracker(
            Settings settings
            , string trackedImageName
            , TickableManager tickableManager
            , ARTrackedImageManager trackedImageManager)
        {
            _settings = settings;
            _trackedImageName = trackedImageName;
            _tickableManager = tickableManager;
            _trackedImageManager = trackedImageManager;
            Assert.That(_trackedImageManager != null, "Cannot create image tracker with a null image manager");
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
            // Hiding disables the manager, so Tick returns early and the found state and marker
            // poses stay frozen until it is shown again or Start is called.
            set {
                _isVisible = value;
                _trackedImageManager.enabled = value;
                _trackedImageManager.SetTrackablesActive(value);
                if (_imageVisualizer != null)
                {
                    _imageVisualizer.gameObject.SetActive(value);
                }
                if (_imageBoundaryVisualizer != null)
                {
                    _imageBoundaryVisualizer.gameObject.SetActive(value);
                }
            }
        }

        public Transform TrackingAnchor
        {
            get
            {
                return _trackedImage.transform;
            }
        }

        public bool BeginTracking()
        {
            // Calling this again while already tracking raises IsTrackingChanged again and takes a
            // fresh snapshot.
            if (IsFound)
            {
                SetIsTracking(true);

                // Taking the snapshot here keeps the next Tick from seeing a difference and
                // raising TrackedAnchorTransformChanged a second time.
                var transform = _trackedImage.transform;
                _anchorPosition = transform.position;
                _anchorRotation = transform.rotation;
                TrackedAnchorTransformChanged?.Invoke();
            }
            else if (IsTracking)
            {
                // After the image is lost, a further BeginTracking ends an active session instead
                // of leaving it running.
                StopTracking();
            }

            return IsTracking;
        }

        /// <summary>
        /// Both setters raise their event even when the value does not change, so StopTracking and
        /// Tick check the current state before calling them.
        /// </summary>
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

        public void StopTracking()
        {
            if (IsTracking)
            {
                SetIsTracking(false);
                // Raised after IsTracking is already false, so listeners can tell an ended session
                // from a moved anchor.
                TrackedAnchorTransformChanged?.Invoke();
            }
        }

        /// <summary>
        /// The found and tracking flags are left as they are; only the tick registration, the
        /// manager and the markers are released.
        /// </summary>
        public void Dispose()
        {
            _tickableManager.Remove(this);
            _trackedImageManager.enabled = false;
            DestoryVisualizer();
        }

        public void Start()
        {
            _trackedImageManager.enabled = true;
        }

        /// <summary>
        /// Only disables the manager; an active tracking session is not ended here, unlike Stop on
        /// the plane tracker.
        /// </summary>
        public void Stop()
        {
            _trackedImageManager.enabled = false;
        }

        public void Tick()
        {
            if (!_trackedImageManager.enabled)
            {
                return;
            }
            
            if (_trackedImageManager.trackables.count > 0)
            {
                if (_trackedImage == null)
                {
                    // The name search runs only while no image is held, and IsFound is not set on
                    // the tick that finds the image but on a later one.
                    foreach (var image in _trackedImageManager.trackables)
                    {
                        if (image.referenceImage.name == this._trackedImageName)
                        {
                            _trackedImage = image;
                            break;
                        }
                    }
                }
                else if (!IsFound && _trackedImage != null && _trackedImage.trackingState == UnityEngine.XR.ARSubsystems.TrackingState.Tracking)
                {
                    // Markers are created only on the transition to found and only in the Tracking
                    // state; while the image is Limited or None they stay where they were last
                    // placed and IsFound stays true.
                    SetIsFound(true);
                    _imageVisualizer = GameObject.Instantiate(_settings.ArImageTrackerPrefab);
                    _imageBoundaryVisualizer = GameObject.Instantiate(_settings.ArImageBoundaryPrefab);
                    UpdateImageVisualizer();
                }
                else if (_trackedImage != null && _trackedImage.trackingState == UnityEngine.XR.ARSubsystems.TrackingState.Tracking)
                {
                    UpdateImageVisualizer();
                }
            }
            else if (IsFound)
            {
                if (_trackedImageManager.trackables.count == 0)
                {
                    // Loss is detected only when the manager has no trackables at all; the markers
                    // are destroyed here and created again on the next find.
                    SetIsFound(false);
                    DestoryVisualizer();
                }
            }

            if (IsTracking && _trackedImage != null)
            {
                // Unity's Vector3 and Quaternion inequality is approximate, so very small pose
                // jitter does not raise the event; this check runs whether or not IsFound is true.
                if (_anchorPosition != _trackedImage.transform.position || _anchorRotation != _trackedImage.transform.rotation)
                {
                    _anchorPosition = _trackedImage.transform.position;
                    _anchorRotation = _trackedImage.transform.rotation;
                    TrackedAnchorTransformChanged?.Invoke();
                }
            }
        }

        private void DestoryVisualizer()
        {
            if (_imageVisualizer != null)
            {
                GameObject.Destroy(_imageVisualizer);
                // Clearing the fields lets IsVisible and UpdateImageVisualizer skip the destroyed
                // markers.
                _imageVisualizer = null;
            }

            if (_imageBoundaryVisualizer != null)
            {
                GameObject.Destroy(_imageBoundaryVisualizer);
                _imageBoundaryVisualizer = null;
            }
        }

        private void UpdateImageVisualizer()
        {
            // Has no effect until both markers exist, for example before the first find or after
            // loss.
            if (_imageVisualizer == null || _imageBoundaryVisualizer == null)
            {
                return; 
            }

            // The image marker gets a fixed uniform scale of 0.05 whatever the image size.
            _imageVisualizer.transform.localScale = new Vector3(0.05f, 0.05f, 0.05f);
            _imageVisualizer.transform.rotation = _trackedImage.transform.rotation;
            _imageVisualizer.transform.position = _trackedImage.transform.position;
            // Rotate works in local space by default, so this 90 degree turn about X is applied on
            // top of the copied image rotation, not about the world X axis.
            _imageVisualizer.transform.Rotate(Vector3.right, 90);
            
            Vector2 size = _trackedImage.size;
            // Vector2 converts to Vector3 with z set to 0, so an image measured at 0.2 by 0.1
            // meters gives a boundary scale of (0.2, 0.1, 0).
            _imageBoundaryVisualizer.transform.localScale = size;
            _imageBoundaryVisualizer.transform.rotation = _trackedImage.transform.rotation;
            _imageBoundaryVisualizer.transform.position = _trackedImage.transform.position;
            _imageBoundaryVisualizer.transform.Rotate(Vector3.right, 90);
        }

        [Serializable]
        public class Settings
        {
            public GameObject ArImageTrackerPrefab;
            public GameObject ArImageBoundaryPrefab;
        }

        /// <summary>
        /// The tracked-image manager and the name are the runtime arguments; Zenject matches them
        /// to the constructor parameters by type and injects Settings and TickableManager from the
        /// container.
        /// </summary>
        public class Factory : PlaceholderFactory<ARTrackedImageManager, string, ArFoundationImageTracker>
        {
        }
    }
}
