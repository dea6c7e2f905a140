/*
 * Manages the explorer scene's presentation mode (none, PC, VR, AR). In AR it also manages the
 * device trackers and the anchoring that places content in the camera view. Reinitialize reads
 * publish data to choose the input source, camera type, player-setting defaults and AR options,
 * then picks VR or PC from the project scene settings and works out which AR tracking kinds are
 * available. Every mode switch goes through SetMode or ReloadMode, which queue SetModeAsync on the
 * AsyncProcessor; that method tears down the old mode, starts the new one and falls back when
 * starting fails. In AR, trackers are created between the start and the end of the device
 * start-up. Anchoring to a found tracker sets the device origin and copies the AR camera pose onto
 * the base camera, while other code reads the state through the read-only reactive properties.
 */
using System;
using System.Threading.Tasks;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Lifetime is Initialize, then Reinitialize per publish, then Dispose. Subscriptions added
    /// with AddTo(this) live until Dispose, while per-anchor camera subscriptions live in
    /// _trackingSubscriptions.
    /// </summary>
    public class ExplorerSceneController : DisposableCollectorBase, IInitializable
    {
        #region Constants

        /// <summary>
        /// None, Pc and Vr get identical setup in SetModeAsync (base camera on, all renderers on);
        /// only Ar starts the device and trackers.
        /// </summary>
        public enum SceneMode
        {
            None,
            Pc,
            Vr,
            Ar
        }

        /// <summary>
        /// Decides which tracker StartArMode requires to exist and which tracker
        /// UpdateTrackersVisibility shows before anchoring.
        /// </summary>
        public enum TrackingMode
        {
            Surface,
            Image
        }

        #endregion

        #region Constructors

        readonly DevicePermissionManager _devicePermissionManager;
        readonly PlayerNotificationSignal _notificationSignal;
        readonly PlayerSettingsModel _playerSettingsModel;
        readonly ArDeviceController _arDeviceController;
        readonly MaterialCache _materialCache;
        readonly IAssetManager _assetManager;
        readonly SceneManager _sceneManager;
        readonly StateManager _stateManager;
        readonly AsyncProcessor _asyncProcessor;
        readonly ExplorerClient _explorerClient;
        /// <summary>
        /// Backing fields for the read-only properties below; only this class writes their values.
        /// </summary>
        readonly ReactiveProperty<IMtCamera> _camera = new ReactiveProperty<IMtCamera>();
        readonly ReactiveProperty<SceneMode> _activeSceneMode = new ReactiveProperty<SceneMode>();
        readonly ReactiveProperty<TrackingMode> _activeTrackingMode = new ReactiveProperty<TrackingMode>();
        readonly ReactiveProperty<bool> _isAnchored = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isImageTrackerTracked = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isSurfaceTrackerTracked = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isImageTrackingEnabled = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isSurfaceTrackingEnabled = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isArSupported = new ReactiveProperty<bool>();
        readonly ReactiveProperty<CameraSettingsData.CameraType> _activeCameraType = new ReactiveProperty<CameraSettingsData.CameraType>();
        readonly ReactiveProperty<CameraSettingsData.InputType> _activeInputSource = new ReactiveProperty<CameraSettingsData.InputType>();
        readonly ReactiveProperty<ArData.SurfaceTrackingType> _surfaceTrackingType = new ReactiveProperty<ArData.SurfaceTrackingType>();
        readonly ReactiveProperty<Guid> _imageTrackerFileId = new ReactiveProperty<Guid>();
        
        public ExplorerSceneController(
            DevicePermissionManager devicePermissionManager,
            PlayerNotificationSignal notificationSignal,
            PlayerSettingsModel playerSettingsModel,
            ArDeviceController arDeviceController,
            AsyncProcessor asyncProcessor,
            ExplorerClient explorerClient,
            MaterialCache materialCache,
            IAssetManager assetManager,
            SceneManager sceneManager,
            StateManager stateManager,
            IMtCamera baseCamera)
        {
            _devicePermissionManager = devicePermissionManager;
            _notificationSignal = notificationSignal;
            _playerSettingsModel = playerSettingsModel;
            _arDeviceController = arDeviceController;
            _asyncProcessor = asyncProcessor;
            _explorerClient = explorerClient;
            _materialCache = materialCache;
            _assetManager = assetManager;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _baseCamera = baseCamera;

            // Combines anchoring and the device's AR-enabled flag into one Unit stream, so
            // listeners can re-read IsArSearching when either changes.
            ArAnchorStatusChanged = ObservableEx.ParameterlessMerge(_isAnchored, _arDeviceController.IsArEnabled);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Holds only the camera pose subscriptions made by the anchor methods; RemoveAnchor and
        /// every mode cleanup clear it, unlike the controller-lifetime subscriptions added to this.
        /// </summary>
        CompositeDisposable _trackingSubscriptions = new CompositeDisposable();

        readonly IMtCamera _baseCamera;
        CameraSettingsData.CameraType _previousCameraType;
        ArTrackerController _surfaceTracker;
        ArTrackerController _imageTracker;
        /// <summary>
        /// Either the image or the surface tracker, or null; the anchor methods set it together
        /// with _isAnchored and RemoveAnchor clears both together.
        /// </summary>
        ArTrackerController _anchoredTracker;
        AssetHandle<Texture2D> _textureHandle;
        SceneObjectView _arRootView;
        PublishData _publishData;
        ArData _arData;
        /// <summary>
        /// Gates SetRendersEnabled and UpdateRenderers: render toggling is skipped while false,
        /// that is before Reinitialize reaches its end or after Stop.
        /// </summary>
        bool _initialized;

        public IReadOnlyReactiveProperty<IMtCamera> Camera { get { return _camera; } }
        public IReadOnlyReactiveProperty<SceneMode> ActiveSceneMode { get { return _activeSceneMode; } }
        public IReadOnlyReactiveProperty<TrackingMode> ActiveTrackingMode { get { return _activeTrackingMode; } }

        public IReadOnlyReactiveProperty<bool> IsAnchored { get { return _isAnchored; } }
        public IReadOnlyReactiveProperty<bool> IsImageTrackerTracked { get { return _isImageTrackerTracked; } }
        public IReadOnlyReactiveProperty<bool> IsSurfaceTrackerTracked { get { return _isSurfaceTrackerTracked; } }
        public IReadOnlyReactiveProperty<bool> IsImageTrackingEnabled { get { return _isImageTrackingEnabled; } }
        public IReadOnlyReactiveProperty<bool> IsSurfaceTrackingEnabled { get { return _isSurfaceTrackingEnabled; } }
        public IReadOnlyReactiveProperty<bool> IsArSupported { get { return _isArSupported; } }
        public IReadOnlyReactiveProperty<bool> IsArEnabled { get { return _arDeviceController.IsArEnabled; } }
        public IReadOnlyReactiveProperty<CameraSettingsData.CameraType> ActiveCameraType { get { return _activeCameraType; } }
        public IReadOnlyReactiveProperty<CameraSettingsData.InputType> ActiveInputSource { get { return _activeInputSource; } }
        public IReadOnlyReactiveProperty<ArData.SurfaceTrackingType> SurfaceTrackingType { get { return _surfaceTrackingType; } }
        public IReadOnlyReactiveProperty<Guid> ImageTrackerFileId { get { return _imageTrackerFileId; } }
        /// <summary>
        /// True only while the device has AR enabled and nothing is anchored; for example enabled
        /// true and anchored false gives true, anchored true gives false.
        /// </summary>
        public bool IsArSearching
        {
            get { return _arDeviceController.IsArEnabled.Value && !_isAnchored.Value; }
        }
        public IObservableRx<Unit> ArAnchorStatusChanged { get; private set; }

        #endregion

        #region PublicMethods

        /// <summary>
        /// Each state change unloads unused materials. Because _activeSceneMode starts at None, the
        /// enum's default value, SetMode(None) here returns at its equality check and queues
        /// nothing.
        /// </summary>
        public void Initialize()
        {
            _stateManager.ActiveStateChangedStream.Subscribe(OnStateChanged).AddTo(this);

            SetMode(SceneMode.None);
        }

        /// <summary>
        /// AR is stopped first so the anchor, device and trackers are released while the
        /// subscriptions collected by the base class are still in place.
        /// </summary>
        public override void Dispose()
        {
            if (_activeSceneMode.Value == SceneMode.Ar)
            {
                StopArMode();
            }

            base.Dispose();
        }

        void OnStateChanged()
        {
            _materialCache.UnloadUnusedMaterials();
        }

        /// <summary>
        /// Steps run in order: input source, camera type and player defaults, AR data, scene mode,
        /// then AR capability flags. When the client is online with player settings, only the input
        /// source is set and the camera type and player defaults are left as they are.
        /// </summary>
        public void Reinitialize(PublishData publishData)
        {
            _publishData = publishData;

            if (_explorerClient != null && _explorerClient.IsOnline && _explorerClient.PlayerSettings != null)
            {
                if (_publishData != null)
                {
                    // May still yield MouseKeyboard, for example when publish data asks for Touch
                    // on a device without touch support.
                    _activeInputSource.Value = GetCurrentInputType();
                }
                else
                {
                    _activeInputSource.Value = CameraSettingsData.InputType.MouseKeyboard;
                }
            }
            else
            {
                if (_publishData != null)
                {
                    _activeInputSource.Value = GetCurrentInputType();
                    // GetCurrentCameraType reads _activeInputSource, so the input source must be
                    // assigned on the line before this one.
                    SetActiveCameraType(GetCurrentCameraType());
                }
                else
                {
                    _activeInputSource.Value = CameraSettingsData.InputType.MouseKeyboard;
                    SetActiveCameraType(CameraSettingsData.Defaults.DefaultCameraMode);
                }

                // Each camera default falls back separately; a publish with DefaultCameraMode null
                // but DefaultTouchCameraMode set passes the built-in mouse default plus the
                // published touch default.
                if (_publishData != null && _publishData.CameraData != null)
                {
                    _playerSettingsModel.SetDefaults(
                        _publishData.CameraData.DefaultCameraMode ?? CameraSettingsData.Defaults.DefaultCameraMode,
                        _publishData.CameraData.DefaultTouchCameraMode ?? CameraSettingsData.Defaults.DefaultTouchCameraMode);
                }
                else
                {
                    _playerSettingsModel.SetDefaults(CameraSettingsData.Defaults.DefaultCameraMode, CameraSettingsData.Defaults.DefaultTouchCameraMode);
                }
            }

            // The enable flags are not set in this branch; UpdateArSupportedStatus at the end of
            // this method computes them from the AR data and the device capabilities.
            if (_publishData != null && _publishData.ArData != null)
            {
                _arData = publishData.ArData;

                // A RootId picks that scene object view as the AR root; without one the scene's
                // root view is used, and UpdateRenderers splits views by this root.
                if (_arData.RootId.HasValue)
                {
                    _arRootView = _sceneManager.GetSceneObjectView(_arData.RootId.Value);
                }
                else
                {
                    _arRootView = _sceneManager.RootView.Value;
                }

                if (_arData.SurfaceTrackingMode.HasValue)
                {
                    _surfaceTrackingType.Value = _arData.SurfaceTrackingMode.Value;
                }
                else
                {
                    _surfaceTrackingType.Value = ArData.Defaults.SurfaceTrackingMode;
                }

                if (_arData.ImageTrackerAssetKey.HasValue)
                {
                    _imageTrackerFileId.Value = _arData.ImageTrackerAssetKey.Value;
                }
                else
                {
                    _imageTrackerFileId.Value = ArData.Defaults.ImageTrackerAssetKey;
                }
            }
            else
            {
                // The flags set here are provisional: UpdateArSupportedStatus below recomputes
                // them and forces them to false when the device lacks that tracking kind.
                _arData = null;
                _arRootView = _sceneManager.RootView.Value;
                _isImageTrackingEnabled.Value = ArData.Defaults.IsImageTrackingEnabled;
                _isSurfaceTrackingEnabled.Value = ArData.Defaults.IsSurfaceTrackingEnabled;
                _surfaceTrackingType.Value = ArData.Defaults.SurfaceTrackingMode;
                _imageTrackerFileId.Value = ArData.Defaults.ImageTrackerAssetKey;
            }

            // Reinitialize never selects AR itself; only VR or PC is chosen here, and AR has to be
            // requested separately through SetMode.
            if ((ProductSceneSettings.GetSceneSettings()).Project.IsVrSelected)
            {
                SetMode(SceneMode.Vr);
            }
            else
            {
                SetMode(SceneMode.Pc);
            }

            // Recomputes the tracking flags whenever image, plane or general AR support changes on
            // the device.
            ObservableEx.ParameterlessMerge(
                _arDeviceController.IsImageTrackingSupported,
                _arDeviceController.IsPlaneTrackingSupported,
                _arDeviceController.IsArSupported
            ).Subscribe(UpdateArSupportedStatus).AddTo(this);

            // Computes the flags now from the current capability values, so they hold before any
            // capability change arrives.
            UpdateArSupportedStatus();

            _initialized = true;
        }
            
        /// <summary>
        /// For each tracking kind: unsupported on the device gives false, otherwise the published
        /// value, otherwise the default. Example: AR and planes supported, images unsupported,
        /// published IsSurfaceTrackingEnabled false, so both flags are false and IsArSupported
        /// becomes false.
        /// </summary>
        void UpdateArSupportedStatus()
        {
            if (_arDeviceController.IsImageTrackingSupported.Value == false)
            {
                _isImageTrackingEnabled.Value = false;
            }
            else if (_arData?.IsImageTrackingEnabled != null)
            {
                _isImageTrackingEnabled.Value = _arData.IsImageTrackingEnabled.Value;
            }
            else
            {
                _isImageTrackingEnabled.Value = ArData.Defaults.IsImageTrackingEnabled;
            }

            if (_arDeviceController.IsPlaneTrackingSupported.Value == false)
            {
                _isSurfaceTrackingEnabled.Value = false;
            }
            else if (_arData?.IsSurfaceTrackingEnabled != null)
            {
                _isSurfaceTrackingEnabled.Value = _arData.IsSurfaceTrackingEnabled.Value;
            }
            else
            {
                _isSurfaceTrackingEnabled.Value = ArData.Defaults.IsSurfaceTrackingEnabled;
            }

            _isArSupported.Value = _arDeviceController.IsArSupported.Value && (_isSurfaceTrackingEnabled.Value || _isImageTrackingEnabled.Value);
        }

        /// <summary>
        /// Only stops render toggling; it does not leave AR mode, stop the device or dispose
        /// anything.
        /// </summary>
        public void Stop()
        {
            _initialized = false;
        }

        /// <summary>
        /// Driven by the tracker's IsFound stream; a missing tracker counts as not tracked.
        /// </summary>
        void OnImageTrackerTrackedChanged()
        {
            if (_imageTracker == null || !_imageTracker.IsFound.Value)
            {
                _isImageTrackerTracked.Value = false;
            }
            else
            {
                // If this is true then the camera is tracking as normal
                _isImageTrackerTracked.Value = true;
            }
        }

        /// <summary>
        /// Mirror of OnImageTrackerTrackedChanged for the surface tracker.
        /// </summary>
        void OnSurfaceTrackerTrackedChanged()
        {
            if (_surfaceTracker == null || !_surfaceTracker.IsFound.Value)
            {
                _isSurfaceTrackerTracked.Value = false;
            }
            else
            {
                // If this is true then the camera is tracking as normal
                _isSurfaceTrackerTracked.Value = true;
            }
        }

        /// <summary>
        /// Stores the value only; nothing in this class switches the camera in response.
        /// </summary>
        public void SetActiveCameraType(CameraSettingsData.CameraType newType)
        {
            _activeCameraType.Value = newType;
        }

        /// <summary>
        /// Skips SetMode's equality check so the current mode is torn down and rebuilt, which
        /// recreates AR trackers with new parameters.
        /// </summary>
        public void ReloadMode()
        {
            _asyncProcessor.Process(SetModeAsync(_activeSceneMode.Value));
        }

        /// <summary>
        /// _activeSceneMode changes only after the queued switch succeeds, so a request repeated
        /// before that completes is queued again rather than ignored.
        /// </summary>
        public void SetMode(SceneMode desiredMode)
        {
            if (desiredMode == _activeSceneMode.Value)
            {
                return;
            }

            _asyncProcessor.Process(SetModeAsync(desiredMode));
        }

        /// <summary>
        /// Creates no tracker; it changes which tracker is shown and which one StartArMode demands
        /// on the next start.
        /// </summary>
        public void SetActiveTrackingMode(TrackingMode newMode)
        {
            _activeTrackingMode.Value = newMode;
            UpdateTrackersVisibility();
        }

        /// <summary>
        /// When AR is not enabled, the new type is only stored and TryCreateSurfaceTracker uses it
        /// on the next AR start.
        /// </summary>
        public void SetSurfaceTrackingType(ArData.SurfaceTrackingType mode)
        {
            if (_surfaceTrackingType.Value == mode)
            {
                return;
            }

            _surfaceTrackingType.Value = mode;

            if (_arDeviceController.IsArEnabled.Value)
            {
                ReloadMode();
            }
        }

        /// <summary>
        /// Same pattern as SetSurfaceTrackingType; an empty Guid later makes TryCreateImageTracker
        /// log an error and create no image tracker.
        /// </summary>
        public void SetImageTrackerFileId(Guid fileId)
        {
            if (_imageTrackerFileId.Value == fileId)
            {
                return;
            }

            _imageTrackerFileId.Value = fileId;

            if (_arDeviceController.IsArEnabled.Value)
            {
                ReloadMode();
            }
        }

        /// <summary>
        /// A tracker is shown only while nothing is anchored and its kind matches the tracking
        /// mode; for example Surface mode unanchored shows the surface tracker and hides the image
        /// one, and once anchored both are hidden.
        /// </summary>
        void UpdateTrackersVisibility()
        {
            if (_imageTracker != null)
            {
                _imageTracker.IsVisible = !_isAnchored.Value && _activeTrackingMode.Value == TrackingMode.Image;
            }

            if (_surfaceTracker != null)
            {
                _surfaceTracker.IsVisible = !_isAnchored.Value && _activeTrackingMode.Value == TrackingMode.Surface;
            }
        }

        /// <summary>
        /// Cleanup of the old mode runs before the new one starts. The fallback recursion ends
        /// because the None branch cannot fail.
        /// </summary>
        async Task SetModeAsync(SceneMode desiredMode)
        {
            var success = false;
            var previousMode = _activeSceneMode.Value;

            CleanupCurrentMode(previousMode);

            switch (desiredMode)
            {
                // None, Pc and Vr restore the base camera as the active camera and turn all scene
                // renderers back on.
                case SceneMode.None:

                    {
                        success = true;

                        _camera.Value = _baseCamera;

                        // In case AR mode was true before, It's important to make sure that this is a clean slate
                        _baseCamera.Enable();

                        SetRendersEnabled(true);
                        break;
                    }

                case SceneMode.Pc:

                    {
                        success = true;

                        _camera.Value = _baseCamera;

                        // In case AR mode was true before, It's important to make sure that this is a clean slate
                        _baseCamera.Enable();

                        SetRendersEnabled(true);
                        break;
                    }

                case SceneMode.Vr:

                    {
                        success = true;

                        _camera.Value = _baseCamera;

                        // In case AR mode was true before, It's important to make sure that this is a clean slate
                        _baseCamera.Enable();

                        SetRendersEnabled(true);
                        break;
                    }

                case SceneMode.Ar:

                    {
                        try
                        {
                            // Exceptions from StartArMode, including a tracker image load failure,
                            // are logged and turned into a failed switch instead of leaving this
                            // method.
                            success = await StartArMode();
                        }
                        catch (Exception e)
                        {
                            ModestTree.Log.Error(e.Message);
                            success = false;
                        }
                        break;
                    }

                default:
                    {
                        // An unknown mode throws after cleanup already ran, and no fallback is
                        // attempted.
                        throw Assert.CreateException("No support added for mode: '{0}'.", desiredMode);
                    }
            }

            // On failure the controller re-enters previousMode. If previousMode is the mode that
            // just failed, it falls back to None instead of retrying. _activeSceneMode
            // changes only after a mode succeeds, so a failed switch leaves the old value in
            // place.
            if (!success)
            {
                // From a non-AR mode, cleanup did not stop AR, so the partly started device and
                // trackers are released here. Trace Pc to Ar failing: StopArMode, then
                // SetModeAsync(Pc) succeeds. Trace Ar reload failing: the recursive call sees Ar
                // still active, its cleanup stops AR, and None is entered.
                if (desiredMode == SceneMode.Ar && previousMode != SceneMode.Ar)
                {
                    StopArMode();
                }

                // Fall back to the previous mode
                await SetModeAsync(previousMode == desiredMode ? SceneMode.None : previousMode);
                return;
            }

            _activeSceneMode.Value = desiredMode;
        }

        /// <summary>
        /// Order: camera permission, begin device start, create trackers, end device start, check
        /// the required tracker, refresh visibility, swap cameras. A denied permission returns
        /// false before the device is touched.
        /// </summary>
        async Task<bool> StartArMode()
        {
            // Ensure we have permission before starting camera
            if (!await _devicePermissionManager.RequestCamera(null))
            {
                Log.Info("No permission to camera, unable to start AR");
                return false;
            }
            
            await _arDeviceController.BeginStartDeviceAsync();

            // Start tracking with the native plugin
            await TryCreateSurfaceTracker();
            await TryCreateImageTracker();

            // Wait until plugin has finished starting
            var arEnabled = await _arDeviceController.EndStartDeviceAsync();

            //Right now if the ar tracker is null then 
            //either image tracking is turned off or image setup fails. Either way
            //we need to turn AR off as it's not setup properly.
			if ((ActiveTrackingMode.Value == TrackingMode.Image && _imageTracker == null) || (ActiveTrackingMode.Value == TrackingMode.Surface && _surfaceTracker == null))
			{
                return false;
			}

			// Re-applying the current mode refreshes visibility for the trackers that were just
			// created.
			SetActiveTrackingMode(ActiveTrackingMode.Value);

            // Then update camera so that it matches the tracking
            _camera.Value = _arDeviceController.Camera;
            // The base camera stays disabled in AR but still receives the AR pose through
            // OnCameraPositionChanged and OnCameraRotationChanged after anchoring.
            _baseCamera.Disable();

            // All scene views stay hidden until an anchor succeeds and UpdateRenderers re-enables
            // the AR content.
            SetRendersEnabled(false);
            // If every step before this succeeded but the device still did not start, the camera
            // swap has already happened. The false result then triggers the fallback, which
            // stops the device.
            return arEnabled;
        }

        /// <summary>
        /// Does nothing when surface tracking is disabled, leaving _surfaceTracker null, which
        /// fails StartArMode only when Surface is the active tracking mode.
        /// </summary>
        async Task TryCreateSurfaceTracker()
        {
            if (!_isSurfaceTrackingEnabled.Value)
            {
                return;
            }

            // A surface type not matched by the switch below keeps this Horizontal value.
            var trackingMode = ArTrackingMode.Horizontal;

            switch (_surfaceTrackingType.Value)
            {
                case ArData.SurfaceTrackingType.Horizontal:
                {
                    trackingMode = ArTrackingMode.Horizontal;
                    break;
                }

                case ArData.SurfaceTrackingType.Vertical:
                {
                    trackingMode = ArTrackingMode.Vertical;
                    break;
                }

                case ArData.SurfaceTrackingType.Both:
                {
                    trackingMode = ArTrackingMode.Both;
                    break;
                }
                case ArData.SurfaceTrackingType.Feature:
                {
                    trackingMode = ArTrackingMode.Feature;
                    break;
                }
            }

            _surfaceTracker = await _arDeviceController.CreateTracker(trackingMode);
            // Feeds _isSurfaceTrackerTracked from the tracker's found state.
            _surfaceTracker.IsFound.Subscribe(OnSurfaceTrackerTrackedChanged).AddTo(this);
        }

        /// <summary>
        /// Skips when image tracking is disabled or no image file is set. Otherwise it loads the
        /// image as a texture, waits for it, throws on a load error and creates the tracker with
        /// the published physical size or 0.1.
        /// </summary>
        async Task TryCreateImageTracker()
        {
            if (!_isImageTrackingEnabled.Value)
            {
                return;
            }

            if (_imageTrackerFileId.Value == Guid.Empty)
            {
                ModestTree.Log.Error("Ar Image Tracker missing!");
                return;
            }
            
            _textureHandle = _assetManager.Load<Texture2D>(_imageTrackerFileId.Value);
        
            // Wait for the tracker image to download
            await _asyncProcessor.ProcessAsync(() => !_textureHandle.IsLoading.Value);

            // A load failure is thrown rather than caught here, so it propagates out of
            // StartArMode and SetModeAsync catches it and falls back to the previous mode.
            if (_textureHandle.LoadException.Value != null)
            {
                throw Assert.CreateException(
                    _textureHandle.LoadException.Value,
                    "Unable to generate skybox: {0}", _textureHandle.LoadException.Value.Message);
            }

            try
            {
                _imageTracker = await _arDeviceController.CreateTracker(ArTrackingMode.Image, _textureHandle.Content.Value, _arData?.Size != null ? _arData.Size.Value : 0.1f); // default to 10cm
                _imageTracker.IsFound.Subscribe(OnImageTrackerTrackedChanged).AddTo(this);
            }
            catch (System.Exception e)
            {
                _notificationSignal.Fire("The image in the lesson cannot be used for tracking");
                ModestTree.Log.Error(e.Message);
                // Tracker creation failures are handled here instead: the user is notified and
                // image tracking is turned off, so StartArMode fails if Image is the active
                // tracking mode. UpdateArSupportedStatus can turn the flag back on when it runs
                // again.
                _isImageTrackingEnabled.Value = false;
            }
        }

        /// <summary>
        /// The anchor is removed while the device is still running, so tracking stops and the
        /// origin resets before StopDevice. The trackers are then disposed and nulled, and a
        /// tracker that was never created is skipped.
        /// </summary>
        void StopArMode()
        {
            if (_anchoredTracker != null)
            {
                RemoveAnchor();
            }

            _arDeviceController.StopDevice();

            _surfaceTracker?.Dispose();
            _imageTracker?.Dispose();
            _surfaceTracker = null;
            _imageTracker = null;
        }

        /// <summary>
        /// The anchor pose subscriptions are dropped for every mode; only leaving AR needs further
        /// teardown.
        /// </summary>
        void CleanupCurrentMode(SceneMode previousMode)
        {
            _trackingSubscriptions.Clear();

            switch (previousMode)
            {
                case SceneMode.None:
                    {
                        break;
                    }
                case SceneMode.Pc:
                    {
                        break;
                    }
                case SceneMode.Vr:
                    {
                        break;
                    }
                case SceneMode.Ar:
                    {
                        StopArMode();
                        break;
                    }
                default:
                    {
                        return;
                    }
            }
        }

        /// <summary>
        /// Requires an image tracker. Any existing anchor is removed first, so a failed attempt
        /// still leaves nothing anchored. Success needs the tracker found and BeginTracking to
        /// return true. The origin then uses the published position and rotation, or zero and
        /// identity.
        /// </summary>
        public bool TryAnchorImage()
        {
            Assert.That(_imageTracker != null, "Ar Image Tracker not created.");

            if (_anchoredTracker != null)
            {
                RemoveAnchor();
            }

            if (_imageTracker.IsFound.Value && _imageTracker.BeginTracking())
            {
                _anchoredTracker = _imageTracker;
                _isAnchored.Value = true;
                _arDeviceController.SetOrigin(_anchoredTracker.Anchor, _arData?.Position != null ? _arData.Position.Value : Vector3.zero, _arData?.Rotation != null ? _arData.Rotation.Value : Quaternion.identity);

                _arDeviceController.CameraPosition.Subscribe(OnCameraPositionChanged).AddTo(_trackingSubscriptions);
                _arDeviceController.CameraRotation.Subscribe(OnCameraRotationChanged).AddTo(_trackingSubscriptions);

                UpdateTrackersVisibility();
                UpdateRenderers();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Surface counterpart of TryAnchorImage, with the same precondition, replacement of an
        /// existing anchor and origin offsets.
        /// </summary>
        public bool TryAnchorSurface()
        {
            Assert.That(_surfaceTracker != null, "Ar Surface Tracker not created.");

            if (_anchoredTracker != null)
            {
                RemoveAnchor();
            }

            if (_surfaceTracker.IsFound.Value && _surfaceTracker.BeginTracking())
            {
                _anchoredTracker = _surfaceTracker;
                _isAnchored.Value = true;
                _arDeviceController.SetOrigin(_anchoredTracker.Anchor, _arData?.Position != null ? _arData.Position.Value : Vector3.zero, _arData?.Rotation != null ? _arData.Rotation.Value : Quaternion.identity);

                _arDeviceController.CameraPosition.Subscribe(OnCameraPositionChanged).AddTo(_trackingSubscriptions);
                _arDeviceController.CameraRotation.Subscribe(OnCameraRotationChanged).AddTo(_trackingSubscriptions);

                UpdateTrackersVisibility();
                UpdateRenderers();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires an active anchor. Pose mirroring stops, the device origin is cleared, and every
        /// scene view is hidden so content disappears while the user searches again.
        /// </summary>
        public void RemoveAnchor()
        {
            Assert.That(_anchoredTracker != null, "No anchor to remove.");

            _trackingSubscriptions.Clear();
            _anchoredTracker.StopTracking();
            _anchoredTracker = null;
            _isAnchored.Value = false;
            _arDeviceController.SetOrigin(null, Vector3.zero, Quaternion.identity);

            UpdateTrackersVisibility();
            SetRendersEnabled(false);
        }

        /// <summary>
        /// Copies the AR device pose onto the base camera while anchored.
        /// </summary>
        void OnCameraPositionChanged(Vector3 position)
        {
            _baseCamera.Position = position;
        }

        void OnCameraRotationChanged(Quaternion rotation)
        {
            _baseCamera.Rotation = rotation;
        }

        /// <summary>
        /// Acts only when initialized and in Ar mode. Views under the AR root, or the root itself,
        /// get Enabled as not (AR enabled and not anchored); every other view gets Enabled as not
        /// AR enabled. Example: AR enabled and anchored shows the AR content and hides the rest.
        /// </summary>
        void UpdateRenderers()
        {
            if (!_initialized)
            {
                return;
            }

	        if (ActiveSceneMode.Value == SceneMode.Ar)
	        {
	            foreach (var sceneObjectView in _sceneManager.SceneObjectViews)
	            {
		            if (sceneObjectView.HasViewAsParent(_arRootView) || sceneObjectView == _arRootView)
		            {
                        bool isVisible = _arDeviceController.IsArEnabled.Value && !_isAnchored.Value;
                        sceneObjectView.Enabled = !isVisible;
                    }
		            else
		            {
				        sceneObjectView.Enabled = !_arDeviceController.IsArEnabled.Value;
		            }
				}
	        }
        }

        /// <summary>
        /// Applies one value to every scene object view, ignoring the AR root split used by
        /// UpdateRenderers.
        /// </summary>
        void SetRendersEnabled(bool isVisible)
        {
            if (!_initialized)
            {
                return;
            }

            foreach (var sceneObjectView in _sceneManager.SceneObjectViews)
            {
                sceneObjectView.Enabled = isVisible;
            }
        }

        #endregion

        #region PrivateMethods

        /// <summary>
        /// The requested type comes from publish data or the default. MouseKeyboard is accepted as
        /// is, Touch only when the device supports touch and otherwise becomes MouseKeyboard. Any
        /// other requested type throws.
        /// </summary>
        CameraSettingsData.InputType GetCurrentInputType()
        {
            var sceneInputType = CameraSettingsData.Defaults.DefaultInputType;
            
            if (_publishData?.CameraData?.DefaultInputType != null)
            {
                sceneInputType = _publishData.CameraData.DefaultInputType.Value;
            }

            var targetInputType = CameraSettingsData.InputType.MouseKeyboard;
            var supportsUserTouch = Input.touchSupported;
            var supportsInputSource = false;

            supportsInputSource = true;

            switch (sceneInputType)
            {
                case CameraSettingsData.InputType.MouseKeyboard:
                    {
                        if (supportsInputSource)
                        {
                            targetInputType = sceneInputType;
                        }

                        break;
                    }
                case CameraSettingsData.InputType.Touch:
                    {
                        if (supportsUserTouch)
                        {
                            targetInputType = sceneInputType;
                        }

                        break;
                    }
                default:
                    {
                        throw new NotImplementedException("Input method '{0}' not yet implemented".Fmt(sceneInputType));
                    }
            }

            return targetInputType;
        }

        /// <summary>
        /// Picks the camera default that matches the active input source, with publish data first
        /// and the built-in default second. Example: Touch input with no published touch mode gives
        /// Defaults.DefaultTouchCameraMode.
        /// </summary>
        CameraSettingsData.CameraType GetCurrentCameraType()
        {
            var inputType = _activeInputSource.Value;
            
            switch(inputType)
            {
                case CameraSettingsData.InputType.MouseKeyboard:
                    {
                        if (_publishData?.CameraData?.DefaultCameraMode != null)
                        {
                            return _publishData.CameraData.DefaultCameraMode.Value;
                        }
                        return CameraSettingsData.Defaults.DefaultCameraMode;
                    }
                case CameraSettingsData.InputType.Touch:
                    {
                        if (_publishData?.CameraData?.DefaultTouchCameraMode != null)
                        {
                            return _publishData.CameraData.DefaultTouchCameraMode.Value; 
                        }
                        return CameraSettingsData.Defaults.DefaultTouchCameraMode;
                    }
                default:
                    {
                        throw new NotImplementedException("Input method '{0}' not yet implemented".Fmt(_activeInputSource.Value));
                    }
            }
        }

        #endregion #PrivateMethods
    }
}
