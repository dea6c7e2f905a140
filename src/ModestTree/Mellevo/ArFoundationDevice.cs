/*
 * Owns the AR Foundation session lifecycle and exposes tracking, raycasting and origin alignment
 * on top of it. Initialize starts the XR loader and subsystems. It instantiates the session and
 * session-origin prefabs under the AR root and hands their camera to the camera manager. It also
 * gathers the raycast, plane and tracked-image managers and checks AR availability in the
 * background. BeginStartDevice and StopDevice enable and disable the session and camera together.
 * Image trackers register each texture once in a runtime reference library. SetOrigin and Raycast
 * share _originAnchor, so poses are expressed relative to the chosen anchor. Dispose tears
 * everything down in reverse.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using UnityEngine.XR.Management;
using Zenject;
using Log = ModestTree.Log;

namespace ModestTree.Mellevo
{
    public class ArFoundationDevice : IArDevice, IDisposable, IInitializable
    {
        public event Action IsArSupportedChanged;

        readonly Transform _arRoot;
        readonly Settings _settings;
        readonly IInstantiator _instantiator;
        readonly AsyncProcessor _asyncProcessor;
        readonly ArFoundationCameraManager _cameraManager;
        readonly ArFoundationPlaneTracker.Factory _planeTrackerFactory;
        readonly ArFoundationImageTracker.Factory _imageTrackerFactory;

        /// <summary>
        /// True between a successful BeginStartDevice and the next StopDevice. It guards against
        /// double start and double stop.
        /// </summary>
        bool _isArEnabled;
        bool _mutableLibrarySupported;

        /// <summary>
        /// Stays null until the availability check completes, so IsArSupported reads false while
        /// checking.
        /// </summary>
        bool? _isArSupported;
        bool? _isPlaneTrackingSupported = false;
        bool? _isImageTrackingSupported = false;

        ARSession _session;
        ARSessionOrigin _sessionOrigin;
        Transform _originAnchor;
        ARPlaneManager _planeManager;
        GameObject _sessionGameObject;
        ARRaycastManager _raycastManager;
        GameObject _sessionOriginGameObject;
        ARTrackedImageManager _trackedImageManager;
        IReferenceImageLibrary _referenceImageLibrary;
        /// <summary>
        /// Maps each registered texture to the GUID name it was added under. A texture is therefore
        /// added to the reference library only once.
        /// </summary>
        Dictionary<Texture2D, string> _trackableImageDatabase;

        public ArFoundationDevice(
            // We require all runtime UI to be added to a single root
            // object under the AR Canvas, and all of it (and whatever it contains)
            // will be the only thing to move with the alignAnchor, or be resized to match
            // the physical object heights.
            [Inject(Id = "ARRoot")]
            Transform root,
            Settings settings,
            IInstantiator instantiator,
            AsyncProcessor asyncProcessor,
            ArFoundationCameraManager cameraManager,
            ArFoundationPlaneTracker.Factory planeTrackerFactory,
            ArFoundationImageTracker.Factory imageTrackerFactory)
        {
            _arRoot = root;
            _settings = settings;
            _instantiator = instantiator;
            _asyncProcessor = asyncProcessor;
            _cameraManager = cameraManager;
            _planeTrackerFactory = planeTrackerFactory;
            _imageTrackerFactory = imageTrackerFactory;
            _trackableImageDatabase = new Dictionary<Texture2D, string>();
        }

        public IArCameraManager CameraManager => _cameraManager;

        public bool IsArSupported => _isArSupported ?? false;

        public bool IsPlaneTrackingSupported => _isPlaneTrackingSupported ?? false;
        public bool IsImageTrackingSupported => _isImageTrackingSupported ?? false;

        /// <summary>
        /// Static buffer reused by every Raycast call, and cleared at the start of each one.
        /// </summary>
        static List<ARRaycastHit> _raycastHitResults = new List<ARRaycastHit>();

        public void Initialize()
        {
            CreateArSession();
        }

        /// <summary>
        /// Plane tracking needs both the raycast and plane managers. Image tracking needs the image
        /// manager plus a mutable library, which CreateArSession detected. The awaited
        /// ARSession.CheckAvailability then decides _isArSupported. States after
        /// CheckingAvailability count as supported, and None or Unsupported do not. Listeners are
        /// notified once the result is known.
        /// </summary>
        async Task<bool> GetArAvailability()
        {
            if (_isArSupported == null)
            {
                if (_session != null && _sessionOrigin != null)
                {
                    if (_raycastManager != null && _planeManager != null)
                    {
                        _isPlaneTrackingSupported = true;
                    }
                    else
                    {
                        Log.Error("AR: Cannot enable plane tracker, missing raycast or plane manager");
                    }

                    if (_trackedImageManager != null && _mutableLibrarySupported)
                    {
                        _isImageTrackingSupported = true;
                    }
                    else
                    {
                        Log.Error("AR: Cannot enable image tracker, missing image manager or mutable library support");
                    }

                    if (!_isImageTrackingSupported.Value && !_isPlaneTrackingSupported.Value)
                    {
                        _isArSupported = false;
                    }

                    await ARSession.CheckAvailability();
                    _isArSupported = ARSession.state > ARSessionState.CheckingAvailability;
                    IsArSupportedChanged?.Invoke();
                }
                else
                {
                    Log.Error("AR: Cannot enable AR, missing AR session or AR session origin");
                }
            }

            Log.Info($"AR: Support status: {ARSession.state}");
            return _isArSupported.Value;
        }

        void CreateArSession()
        {
            // With no loaders configured, no session objects are created and all component fields
            // stay null.
            XRManagerSettings xrManager = XRGeneralSettings.Instance.Manager;
            if (xrManager.loaders.Count == 0)
            {
                Log.Error("AR: No AR SDKs found to open a session");
                return;
            }

            xrManager.InitializeLoaderSync();
            xrManager.StartSubsystems();

            _sessionGameObject = _instantiator.InstantiatePrefab(_settings.ArSessionPrefab, _arRoot);
            _sessionOriginGameObject = _instantiator.InstantiatePrefab(_settings.ArSessionOriginPrefab, _arRoot);
            // The camera is searched in the origin prefab's children and starts disabled, as
            // SetCamera requires.
            _cameraManager.SetCamera(_sessionOriginGameObject.GetComponentInChildren<Camera>());

            _session = _sessionGameObject.GetComponent<ARSession>();
            _sessionOrigin = _sessionOriginGameObject.GetComponent<ARSessionOrigin>();
            _raycastManager = _sessionOriginGameObject.GetComponent<ARRaycastManager>();
            _planeManager = _sessionOriginGameObject.GetComponent<ARPlaneManager>();
            _trackedImageManager = _sessionOriginGameObject.GetComponent<ARTrackedImageManager>();

            // Only a subsystem that supports mutable libraries can take images added at runtime.
            // Without one, CreateTracker with an image cannot register textures.
            if (_trackedImageManager != null && _trackedImageManager.descriptor.supportsMutableLibrary)
            {
                _referenceImageLibrary = _trackedImageManager.CreateRuntimeLibrary();
                _trackedImageManager.referenceLibrary = _referenceImageLibrary;
                _mutableLibrarySupported = true;
            }
            else
            {
                Log.Error("AR: Missing mutable reference library support");
            }

            if (_session != null)
            {
                // The session is kept off until BeginStartDevice. Availability is checked while it
                // is disabled.
                _session.enabled = false;
                _asyncProcessor.Process(GetArAvailability()); // Begin plane tracking check with Unity AR session

                Log.Info("AR: Opened a new AR session");
            }
            else
            {
                // Marks AR unsupported at once, so BeginStartDevice refuses to start.
                _isArSupported = false;
                Log.Error("AR: No session component found");
            }
        }

        public Task BeginStartDevice()
        {
            // Starting needs a finished, positive availability check and a session that is not
            // already running. Otherwise only an error is logged, and EndStartDevice reports
            // false.
            if (IsArSupported && !_isArEnabled)
            {
                _isArEnabled = true;

                if (!_session.enabled)
                    _session.enabled = true;

                _cameraManager.SetCameraEnabled(true);
                Log.Info("AR: Session started");
            }
            else
            {
                Log.Error(
                    "AR: BeginStartDevice is called when ArSupported:{0}, ArEnabled:{1}.",
                    IsArSupported,
                    _isArEnabled);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Start completes synchronously, so the result is just whether BeginStartDevice enabled
        /// AR.
        /// </summary>
        public Task<bool> EndStartDevice()
        {
            return Task.FromResult(_isArEnabled);
        }

        public void StopDevice()
        {
            if (_isArEnabled)
            {
                _isArEnabled = false;
                _session.enabled = false;
                _cameraManager.SetCameraEnabled(false);
                Log.Info("AR: Session stopped");
            }
        }

        /// <summary>
        /// Waits frame by frame until the image subsystem runs before validating arguments. A null
        /// image therefore throws only after that wait. Any mode other than Image falls through to
        /// a plane tracker.
        /// </summary>
        public async Task<IArTracker> CreateTracker(ArTrackingMode mode, Texture2D image, float widthInMeters)
        {
            while (!_trackedImageManager.subsystem.running)
            {
                await Awaiters.NextFrame;
            }

            if (image == null)
            {
                throw Assert.CreateException("AR: Cannot create tracker for null image");
            }

            if (mode != ArTrackingMode.Image)
            {
                Log.Warn(
                    "AR: CreateTracker with image arguments is not intended to be used with tracking modes other than the ArTrackingMode.Image, use CreateTracker(ArTrackingMode) instead.");

                return await CreateTracker(mode);
            }

            // The first request for a texture registers it under a fresh GUID. Later requests
            // reuse the stored name, so several trackers can share one library entry.
            if (!_trackableImageDatabase.ContainsKey(image))
            {
                string guid = Guid.NewGuid().ToString();
                Assert.That(_referenceImageLibrary != null, "Reference image library cannot be null");
                await AddImageToTrackableDatabaseAsync(guid, image, widthInMeters);
            }

            ArFoundationImageTracker artrack = _imageTrackerFactory.Create(_trackedImageManager,
                _trackableImageDatabase[image]);
            artrack.Start();
            return artrack;
        }

        public Task<IArTracker> CreateTracker(ArTrackingMode mode)
        {
            IArTracker tracker = _planeTrackerFactory.Create(_planeManager, mode);
            tracker.Start();
            return Task.FromResult<IArTracker>(tracker);
        }

        /// <summary>
        /// The name goes into the dictionary only when the job reports Success. On failure it
        /// throws, and a later call retries with a new GUID.
        /// </summary>
        async Task AddImageToTrackableDatabaseAsync(string name, Texture2D image, float widthInMeters)
        {
            if (!_trackedImageManager.subsystem.running)
            {
                await Awaiters.NextFrame;
            }

            if (_referenceImageLibrary is MutableRuntimeReferenceImageLibrary mutableLibrary)
            {
                AddReferenceImageJobState addImageJobState =
                    mutableLibrary.ScheduleAddImageWithValidationJob(image, name, widthInMeters);

                if (addImageJobState.jobHandle.IsCompleted)
                {
                    await Awaiters.NextFrame;
                }

                // Complete blocks until the validation job finishes. Its status can be read safely
                // only after that.
                addImageJobState.jobHandle.Complete(); // it's probably completed by now, but call this just in case

                if (addImageJobState.status != AddReferenceImageJobStatus.Success)
                {
                    throw ModestTree.Assert.CreateException(
                        "AR: The job to add the image to the reference image database failed with status: {0}",
                        addImageJobState.status);
                }
                else
                {
                    _trackableImageDatabase[image] = name;
                }
            }
        }

        /// <summary>
        /// A null anchor clears the alignment and resets the AR root to the world origin. A real
        /// anchor moves the root to its own pose seen from the anchor. The offsets are then applied
        /// in both cases. The root is shifted by positionOffset, then rotated about that point
        /// around world X, Y and Z by the offset's Euler angles. For example, offset (0,0,1) with
        /// Euler (0,90,0) moves the root 1 unit along Z and then turns it 90 degrees about the
        /// vertical axis through (0,0,1).
        /// </summary>
        public void SetOrigin(Transform anchor, Vector3 positionOffset, Quaternion rotationOffset)
        {
            // no alignment anchor, this implies that the alignment was made by adjusting
            // the devicesUserOrigin.
            if (anchor == null)
            {
                _originAnchor = null;
                _arRoot.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            }
            else
            {
                _originAnchor = anchor;
                /*
                 * What we need to do for an algorithmic alignment (using a FeatureAnchor) when an ARPlaneTracker is available is
                 this:
                 *
                 * var ray = new Ray(position, forward); if (plane.Raycast(ray, out var hit)); var offset =
                 transform.position - hit.point; worldOrigin.transform.localPosition = -offset; // similar to roll and
                 pitch rotation.
                 *
                 To accomplish this we do the following:
                 *
                 * a) we'll set the ar root to the inverse of the anchor transform.  This puts the ar root at the global
                 origin in the context of the anchor.  Literally, zeroing the ar root at this point.
                 * b) When the anchors are tracked in 3d space, we will convert the anchor global position to
                 anchorLocalPosition.  This works as long as ARPlaneTracker tracks to the same location or near the
                 original scanned location of the anchor, and all attached content to that anchor must in turn be
                 offset by that anchorLocalPosition any time it changes.
                 */
                Pose anchorPose = AnchorPoseToGlobalOriginPose(new Pose(_arRoot.position, _arRoot.rotation));
                _arRoot.SetPositionAndRotation(anchorPose.position, anchorPose.rotation);
            }

            _arRoot.position += positionOffset;
            _arRoot.transform.RotateAround(positionOffset, Vector3.right, rotationOffset.eulerAngles.x);
            _arRoot.transform.RotateAround(positionOffset, Vector3.up, rotationOffset.eulerAngles.y);
            _arRoot.transform.RotateAround(positionOffset, Vector3.forward, rotationOffset.eulerAngles.z);
        }

        /// <summary>
        /// Only the first hit whose trackable is an ARPlane is used. Hits on other trackables are
        /// skipped, and false is returned if none is a plane. The hit pose is converted into the
        /// anchor's frame before being returned.
        /// </summary>
        public bool Raycast(Vector2 raycastScreenPosition, out Pose result, TrackableType trackableType)
        {
            _raycastHitResults.Clear();
            result = default;
            if (_raycastManager.Raycast(raycastScreenPosition, _raycastHitResults, trackableType))
            {
                if (_raycastHitResults.Count == 0)
                {
                    return false;
                }

                foreach (ARRaycastHit arRaycastHit in _raycastHitResults)
                {
                    if (arRaycastHit.trackable is ARPlane)
                    {
                        var anchoredHit = arRaycastHit;
                        result = AnchorPoseToGlobalOriginPose(anchoredHit.pose);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Expresses a world pose in the frame of _originAnchor by applying the inverse of the
        /// anchor's TRS matrix, and returns poses unchanged when no anchor is set. For example, an
        /// anchor at (2,0,0) with identity rotation maps a pose at (3,0,1) to (1,0,1). The rotation
        /// is unchanged because the inverse's forward and up columns are the world axes.
        /// </summary>
        Pose AnchorPoseToGlobalOriginPose(Pose anchorPose)
        {
            if (_originAnchor == null)
            {
                return anchorPose;
            }

            var m = Matrix4x4
                .TRS(_originAnchor.position, _originAnchor.rotation, Vector3.one)
                .inverse;

            var position = m.MultiplyPoint(anchorPose.position);
            // Rebuilds the inverse rotation from the matrix's forward and up columns, then applies
            // it on the left of the pose rotation.
            var rotation = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1)) * anchorPose.rotation;

            return new Pose(position, rotation);
        }

#region Utility

        /// <summary>
        /// The session prefab must carry an ARSession. The origin prefab must carry an
        /// ARSessionOrigin, the raycast, plane and tracked-image managers, and a child Camera for
        /// the features that use them.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public GameObject ArSessionPrefab;
            public GameObject ArSessionOriginPrefab;
        }

        /// <summary>
        /// Destroys the instantiated session objects before stopping the XR subsystems and
        /// deinitializing the loader that CreateArSession started.
        /// </summary>
        public void Dispose()
        {
            Log.Info("AR: Closed the AR Session");

            UnityEngine.Object.Destroy(_sessionGameObject);
            UnityEngine.Object.Destroy(_sessionOriginGameObject);

            UnloadARFoundation();
        }

        void UnloadARFoundation()
        {
            XRManagerSettings xrManager = XRGeneralSettings.Instance.Manager;
            xrManager.StopSubsystems();
            xrManager.DeinitializeLoader();
        }
#endregion
    }
}
