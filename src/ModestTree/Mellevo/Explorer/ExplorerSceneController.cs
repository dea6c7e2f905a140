#if UNITY_EDITOR || UNITY_STANDALONE_WIN || UNITY_STANDALONE_OSX || UNITY_IOS || UNITY_ANDROID
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor.Input;
using ModestTree.Common;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerSceneController : DisposableCollectorBase, IInitializable
    {
        readonly IArResourceMediator _arResourceMediator;
        readonly DevicePermissionManager _devicePermissionManager;
        readonly ArDeviceController _arDeviceController;
        readonly AsyncProcessor _asyncProcessor;
        readonly NavMeshManager _navMeshManager;
        readonly MaterialCache _materialCache;
        readonly IAssetManager _assetManager;
        readonly ReactiveProperty<TrackingMode> _activeTrackingMode = new ReactiveProperty<TrackingMode>();
        readonly ReactiveProperty<bool> _isAnchored = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isImageTrackerTracked = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isObjectTrackerTracked = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isSurfaceTrackerTracked = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isImageTrackingEnabled = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isObjectTrackingEnabled = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isSurfaceTrackingEnabled = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isArSupported = new ReactiveProperty<bool>();
        readonly ReactiveProperty<CameraSettingsData.CameraType> _activeCameraType = new ReactiveProperty<CameraSettingsData.CameraType>();
        readonly ReactiveProperty<CameraSettingsData.InputType> _activeInputSource = new ReactiveProperty<CameraSettingsData.InputType>();
        readonly ReactiveProperty<ArData.SurfaceTrackingType> _surfaceTrackingType = new ReactiveProperty<ArData.SurfaceTrackingType>();
        readonly ReactiveProperty<Guid> _imageTrackerFileId = new ReactiveProperty<Guid>();
        readonly CompositeDisposable _trackingSubscriptions = new CompositeDisposable();
        readonly ReactiveProperty<Guid> _objectTrackerFileId = new ReactiveProperty<Guid>();
        readonly SemaphoreSlim _setSceneModeSemaphore = new SemaphoreSlim(1, 1);
        readonly IInstantiator _instantiator;
        readonly SceneManager _sceneManager;
        readonly StateManager _stateManager;
        readonly IMtCamera _baseCamera;
        readonly SignalBus _signalBus;
        readonly ProductSceneSettings _sceneSettings;
        ArTrackerController _surfaceTracker;
        ArTrackerController _imageTracker;
        ArTrackerController _objectTracker;
        ArTrackerController _anchoredTracker;
        MgCameraRaycaster _arCameraRaycaster;
        AssetHandle<Texture2D> _textureHandle;
        SceneObjectView[] _arRootViews;
        PublishData _publishData;
        ArData _arData;
        string _arFilePath;
        bool _initialized;

        public ExplorerSceneController(
            [InjectOptional] IArResourceMediator arResourceMediator,
            DevicePermissionManager devicePermissionManager,
            ArDeviceController arDeviceController,
            AsyncProcessor asyncProcessor,
            NavMeshManager navMeshManager,
            MaterialCache materialCache,
            IAssetManager assetManager,
            IInstantiator instantiator,
            SceneManager sceneManager,
            StateManager stateManager,
            IMtCamera baseCamera,
            SignalBus signalBus,
            ProductSceneSettings sceneSettings)
        {
            _arResourceMediator = arResourceMediator;
            _devicePermissionManager = devicePermissionManager;
            _arDeviceController = arDeviceController;
            _asyncProcessor = asyncProcessor;
            _navMeshManager = navMeshManager;
            _materialCache = materialCache;
            _assetManager = assetManager;
            _instantiator = instantiator;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _baseCamera = baseCamera;
            _signalBus = signalBus;
            _sceneSettings = sceneSettings;

            ArAnchorStatusChanged = _isAnchored.ParameterlessMerge(_arDeviceController.IsArEnabled);
        }

        public IReadOnlyReactiveProperty<SceneManager.SceneMode> ActiveSceneMode => _sceneManager.ActiveSceneMode;
        public IReadOnlyReactiveProperty<TrackingMode> ActiveTrackingMode => _activeTrackingMode;
        public IReadOnlyReactiveProperty<bool> IsAnchored => _isAnchored;

        public bool IsArSearching => _arDeviceController.IsArEnabled.Value && !_isAnchored.Value;

        public IReadOnlyReactiveProperty<bool> IsImageTrackerTracked => _isImageTrackerTracked;
        public IReadOnlyReactiveProperty<bool> IsObjectTrackerTracked => _isObjectTrackerTracked;
        public IReadOnlyReactiveProperty<bool> IsSurfaceTrackerTracked => _isSurfaceTrackerTracked;
        public IReadOnlyReactiveProperty<bool> IsImageTrackingEnabled => _isImageTrackingEnabled;
        public IReadOnlyReactiveProperty<bool> IsObjectTrackingEnabled => _isObjectTrackingEnabled;
        public IReadOnlyReactiveProperty<bool> IsSurfaceTrackingEnabled => _isSurfaceTrackingEnabled;
        public IReadOnlyReactiveProperty<bool> IsArSupported => _isArSupported;
        public IReadOnlyReactiveProperty<bool> IsArEnabled => _arDeviceController.IsArEnabled;
        public IReadOnlyReactiveProperty<bool> ArInitialized => _arDeviceController.Initialized;
        public IReadOnlyReactiveProperty<CameraSettingsData.CameraType> ActiveCameraType => _activeCameraType;
        public IReadOnlyReactiveProperty<CameraSettingsData.InputType> ActiveInputSource => _activeInputSource;
        public IReadOnlyReactiveProperty<ArData.SurfaceTrackingType> SurfaceTrackingType => _surfaceTrackingType;
        public IReadOnlyReactiveProperty<Guid> ImageTrackerFileId => _imageTrackerFileId;
        public IReadOnlyReactiveProperty<Guid> ObjectTrackerFileId => _objectTrackerFileId;
        public IObservableRx<Unit> ArAnchorStatusChanged { get; private set; }

        public void Initialize()
        {
            _stateManager.ActiveStateChangedStream
                .Subscribe(OnStateChanged).AddTo(this);

            _activeTrackingMode
                .Subscribe(ShowObjectTrackingNotification).AddTo(this);

            _sceneManager.ActiveSceneMode
                .Subscribe(ShowObjectTrackingNotification).AddTo(this);

            if (_arResourceMediator != null)
            {
                _arResourceMediator.ReleaseResourceStream
                    .Subscribe(callback =>
                    {
                        _asyncProcessor.Process(OnReleaseArResource(callback));
                    })
                    .AddTo(this);
            }

            SetMode(SceneManager.SceneMode.None);
        }

        public override void Dispose()
        {
            if (_arCameraRaycaster != null)
            {
                UnityEngine.Object.Destroy(_arCameraRaycaster);
                _arCameraRaycaster = null;
            }

            if (_sceneManager.ActiveSceneMode.Value == SceneManager.SceneMode.Ar)
            {
                StopArMode();
            }

            base.Dispose();
        }

        void OnStateChanged()
        {
            _materialCache.UnloadUnusedMaterials();
        }

        public void Reinitialize(PublishData publishData)
        {
            _sceneManager.SetCamera(_baseCamera);
            _publishData = publishData;

            if (_publishData != null)
            {
                _activeInputSource.Value = GetCurrentInputType();
                SetActiveCameraType(GetCurrentCameraType());
            }
            else
            {
                _activeInputSource.Value = GetCurrentInputType();
                SetActiveCameraType(_activeInputSource.Value == CameraSettingsData.InputType.Standard
                    ? CameraSettingsData.Defaults.DefaultCameraMode
                    : CameraSettingsData.Defaults.DefaultTouchCameraMode);
            }

            if (_publishData != null
                && _publishData.ArData != null)
            {
                _arData = publishData.ArData;

                if (_arData.RootIds?.Count > 0)
                {
                    _arRootViews = _arData.RootIds.Select(objectId => _sceneManager.GetSceneObjectView(objectId)).ToArray();
                }
                else
                {
                    _arRootViews = new SceneObjectView[] { _sceneManager.RootView.Value };
                }

                if (_arData.SurfaceTrackingMode != null)
                {

                    _surfaceTrackingType.Value = _arData.SurfaceTrackingMode.Value;
                }
                else
                {
                    _surfaceTrackingType.Value = ArData.Defaults.SurfaceTrackingMode;
                }

                if (_arData.ImageTrackerAssetKey != null)
                {
                    _imageTrackerFileId.Value = _arData.ImageTrackerAssetKey.Value;
                }
                else
                {
                    _imageTrackerFileId.Value = ArData.Defaults.ImageTrackerAssetKey;
                }

                if (_arData.ObjectTrackerProductionKey != null)
                {
                    _objectTrackerFileId.Value = _arData.ObjectTrackerProductionKey.Value;
                }
                else
                {
                    _objectTrackerFileId.Value = ArData.Defaults.ObjectTrackerAssetKey;
                }
            }
            else
            {
                _arData = null;
                _arRootViews = new SceneObjectView[] { _sceneManager.RootView.Value };

                _isImageTrackingEnabled.Value = ArData.Defaults.IsImageTrackingEnabled;
                _isSurfaceTrackingEnabled.Value = ArData.Defaults.IsSurfaceTrackingEnabled;
                _surfaceTrackingType.Value = ArData.Defaults.SurfaceTrackingMode;
                _imageTrackerFileId.Value = ArData.Defaults.ImageTrackerAssetKey;
                _isObjectTrackingEnabled.Value = ArData.Defaults.IsObjectTrackingEnabled;
                _objectTrackerFileId.Value = ArData.Defaults.ObjectTrackerAssetKey;
            }

            if (_sceneSettings.Project.IsVrSelected)
            {
                SetMode(SceneManager.SceneMode.Vr);
            }
            else
            {
                SetMode(SceneManager.SceneMode.Normal);
            }

            _arDeviceController.IsImageTrackingSupported.ParameterlessMerge(
                _arDeviceController.IsPlaneTrackingSupported, _arDeviceController.IsObjectTrackingSupported,
                _arDeviceController.IsArSupported)
                .Subscribe(_ => UpdateArSupportedStatus()).AddTo(this);
            _arDeviceController.ArTrackingLostMessageStream.Subscribe(OnArTrackingLost).AddTo(this);

            UpdateArSupportedStatus();
            _initialized = true;
        }

        void UpdateArSupportedStatus()
        {
            // AR Supported
            if (!_arDeviceController.IsImageTrackingSupported.Value)
            {
                _isImageTrackingEnabled.Value = false;
            }
            else
            {
                if (_arData?.IsImageTrackingEnabled != null)
                {
                    _isImageTrackingEnabled.Value = _arData.IsImageTrackingEnabled.Value;
                }
                else
                {
                    _isImageTrackingEnabled.Value = ArData.Defaults.IsImageTrackingEnabled;
                }
            }

            if (!_arDeviceController.IsObjectTrackingSupported.Value)
            {
                _isObjectTrackingEnabled.Value = false;
            }
            else
            {
                if (_arData?.IsObjectTrackingEnabled != null)
                {
                    _isObjectTrackingEnabled.Value = _arData.IsObjectTrackingEnabled.Value;
                }
                else
                {
                    _isObjectTrackingEnabled.Value = ArData.Defaults.IsObjectTrackingEnabled;
                }
            }

            if (!_arDeviceController.IsPlaneTrackingSupported.Value)
            {
                _isSurfaceTrackingEnabled.Value = false;
            }
            else
            {
                if (_arData?.IsSurfaceTrackingEnabled != null)
                {
                    _isSurfaceTrackingEnabled.Value = _arData.IsSurfaceTrackingEnabled.Value;
                }
                else
                {
                    _isSurfaceTrackingEnabled.Value = ArData.Defaults.IsSurfaceTrackingEnabled;
                }
            }

            if (!_arDeviceController.Initialized.Value)
            {
                _isArSupported.Value = true;
                return;
            }

            _isArSupported.Value = _arDeviceController.IsArSupported.Value && (
                _isSurfaceTrackingEnabled.Value
                || _isImageTrackingEnabled.Value
                || _isObjectTrackingEnabled.Value);
        }

        public void Stop()
        {
            _initialized = false;
        }

        void OnImageTrackerTrackedChanged()
        {
            if (_imageTracker == null || !_imageTracker.IsFound.Value)
            {
                _isImageTrackerTracked.Value = false;
            }
            else
            {
                _isImageTrackerTracked.Value = true;
            }
        }

        void OnSurfaceTrackerTrackedChanged()
        {
            if (_surfaceTracker == null || !_surfaceTracker.IsFound.Value)
            {
                _isSurfaceTrackerTracked.Value = false;
            }
            else
            {
                _isSurfaceTrackerTracked.Value = true;
            }
        }

        public void SetActiveCameraType(CameraSettingsData.CameraType newType)
        {
            Log.Warn("Setting camera type to '{0}'", newType);
            _activeCameraType.Value = newType;
        }

        public void ReloadMode()
        {
            _asyncProcessor.Process(SetModeAsync(_sceneManager.ActiveSceneMode.Value));
        }

        public void SetMode(SceneManager.SceneMode desiredMode)
        {
            if (desiredMode == _sceneManager.ActiveSceneMode.Value)
            {
                return;
            }

            _asyncProcessor.Process(SetModeAsync(desiredMode));
        }

        public void SetActiveTrackingMode(TrackingMode newMode)
        {
            _activeTrackingMode.Value = newMode;
            UpdateTrackersVisibility();
        }

        public void SetSurfaceTrackingType(ArData.SurfaceTrackingType mode)
        {
            if (_surfaceTrackingType.Value != mode)
            {
                _surfaceTrackingType.Value = mode;
                if (_arDeviceController.IsArEnabled.Value)
                {
                    ReloadMode();
                }
            }
        }

        public void SetImageTrackerFileId(Guid fileId)
        {
            if (_imageTrackerFileId.Value != fileId)
            {
                _imageTrackerFileId.Value = fileId;
                if (_arDeviceController.IsArEnabled.Value)
                {
                    ReloadMode();
                }
            }
        }

        public void SetObjectTrackerFileId(Guid fileId)
        {
            if (_objectTrackerFileId.Value != fileId)
            {
                _objectTrackerFileId.Value = fileId;
                if (_arDeviceController.IsArEnabled.Value)
                {
                    ReloadMode();
                }
            }
        }


        void UpdateTrackersVisibility()
        {
            if (_objectTracker != null)
            {
                _objectTracker.IsVisible = _activeTrackingMode.Value == TrackingMode.Object;
            }

            if (_imageTracker != null)
            {
                _imageTracker.IsVisible = !_isAnchored.Value && _activeTrackingMode.Value == TrackingMode.Image;
            }

            if (_surfaceTracker != null)
            {
                _surfaceTracker.IsVisible = !_isAnchored.Value && _activeTrackingMode.Value == TrackingMode.Surface;
            }
        }

        async Task SetModeAsync(SceneManager.SceneMode desiredMode)
        {
            try
            {
                await _setSceneModeSemaphore.WaitAsync();
                await SetModeInternalAsync(desiredMode);
            }
            finally
            {
                _setSceneModeSemaphore.Release();
            }
        }

        async Task SetModeInternalAsync(SceneManager.SceneMode desiredMode)
        {
            var previousMode = _sceneManager.ActiveSceneMode.Value;
            CleanupCurrentMode(previousMode);

            var rendersEnabled = false;
            var firstSuccess = false;

            switch (desiredMode)
            {
                case SceneManager.SceneMode.None:
                {
                        firstSuccess = true;

                        _sceneManager.SetCamera(_baseCamera);
                        _baseCamera.Enable();
                        rendersEnabled = true;

                        break;
                }
                case SceneManager.SceneMode.Normal:
                {
                        firstSuccess = true;

                        _sceneManager.SetCamera(_baseCamera);
                        _baseCamera.Enable();
                        rendersEnabled = true;

                        break;
                }
                case SceneManager.SceneMode.Vr:
                {
                        firstSuccess = true;

                        _sceneManager.SetCamera(_baseCamera);
                        _baseCamera.Enable();
                        rendersEnabled = true;
                        break;
                }
                case SceneManager.SceneMode.Ar:
                {
                        firstSuccess = await StartArMode();
                        break;
                }
                default:
                    throw Assert.CreateException("No support added for mode: '{0}'.", desiredMode);
            }

            _sceneManager.SetSceneMode(desiredMode);

            if (rendersEnabled)
            {
                SetRendersEnabled(rendersEnabled);
            }

            if (!firstSuccess)
            {
                var fallbackMode = previousMode != desiredMode ? previousMode : SceneManager.SceneMode.Normal;
                Assert.That(fallbackMode != desiredMode);
                await SetModeInternalAsync(fallbackMode);
            }
        }

        async Task<bool> StartArMode()
        {
            if (_arResourceMediator != null)
            {
                var tcs = new TaskCompletionSource<bool>();
                _arResourceMediator.RequestArResourceFromParent(isAvailable =>
                {
                    tcs.TrySetResult(isAvailable);
                });

                if (!(await tcs.Task))
                {
                    Log.Info("AR in use elsewhere, unable to start AR");
                    return false;
                }
            }
            if (!(await _devicePermissionManager.RequestCamera()))
            {
                Log.Info("No permission to camera, unable to start AR");
                return false;
            }

            bool arStarted;
            if (await _arDeviceController.BeginStartDeviceAsync())
            {
                await TryCreateSurfaceTracker();
                await TryCreateImageTracker();
                await TryCreateObjectTracker();

                arStarted = await _arDeviceController.EndStartDeviceAsync();
            }
            else
            {
                arStarted = false;
            }

            if ((_activeTrackingMode.Value == TrackingMode.Image && _imageTracker == null)
                || (_activeTrackingMode.Value == TrackingMode.Surface && _surfaceTracker == null) || (_activeTrackingMode.Value == TrackingMode.Object && _objectTracker == null))
            {
                // Don't start AR when we don't have a corresponding tracker for the tracking mode requested
                return false;
            }

            if (_arDeviceController.Camera != null)
            {
                Assert.That(_arCameraRaycaster == null);
                var raycaster = _instantiator.InstantiateComponent<MgCameraRaycaster>(_arDeviceController.Camera.GameObject);
                raycaster.IsNeverRootRaycaster = true;
                _arCameraRaycaster = raycaster;

                Log.Info("AR: Adding raycaster.");
            }

            SetActiveTrackingMode(_activeTrackingMode.Value);
            _sceneManager.SetCamera(_arDeviceController.Camera);
            _baseCamera.Disable();

            SetRendersEnabled(false);

            return arStarted;
        }

        async Task TryCreateObjectTracker()
        {
            if (!_isObjectTrackingEnabled.Value)
            {
                return;
            }

            if (_objectTrackerFileId.Value == Guid.Empty)
            {
                Log.Error("Ar Object Tracker missing!");
                return;
            }

            try
            {
                _arFilePath = await _assetManager.DefaultRequest.GetUrl(_objectTrackerFileId.Value, CancellationToken.None);

                _objectTracker = await _arDeviceController.CreateTracker(ArTrackingMode.ThreeDee, _arFilePath);
                _objectTracker.IsFound.Subscribe(OnObjectTrackerIsFound).AddTo(this);
            }
            catch (Exception ex)
            {
                var notificationSinal = new PlayerNotificationSignal(DorriZa.ToastHandler.Types.Error, "AR Status", "The AR Object data in the lesson cannot be used for tracking");
                _signalBus.Fire(notificationSinal);
                Log.Error(ex.Message);
            }
        }

        void OnObjectTrackerIsFound(bool found)
        {
            if (_objectTracker == null || !_objectTracker.IsFound.Value)
            {
                _isObjectTrackerTracked.Value = false;
            }
            else
            {
                _isObjectTrackerTracked.Value = true;

            }

            ShowObjectTrackingNotification();
        }

        void ShowObjectTrackingNotification()
        {
            if (_sceneManager.ActiveSceneMode.Value == SceneManager.SceneMode.Ar && _activeTrackingMode.Value == TrackingMode.Object)
            {
                if (_objectTracker == null ||  !_objectTracker.IsFound.Value)
                {
                    PlayerNotificationSignal scanSignal = new PlayerNotificationSignal(DorriZa.ToastHandler.Types.Info, "AR Status", "Scanning for object");
                    _signalBus.Fire(scanSignal);
                }
                else
                {
                    PlayerNotificationSignal scanSignal = new PlayerNotificationSignal(DorriZa.ToastHandler.Types.Success, "AR Status", "Object successfully detected");
                    _signalBus.Fire(scanSignal);
                }
            }
        }

        void OnArTrackingLost(string message)
        {
            var notificationSinal = new PlayerNotificationSignal(DorriZa.ToastHandler.Types.Warning, "AR Status", message);
            _signalBus.Fire(notificationSinal);
        }

        async Task TryCreateSurfaceTracker()
        {
            if (!_isSurfaceTrackingEnabled.Value)
            {
                return;
            }

            ArTrackingMode mode;
            switch (_surfaceTrackingType.Value)
            {
                case ArData.SurfaceTrackingType.Ground:
                {
                    mode = ArTrackingMode.Horizontal;
                    break;
                }
                case ArData.SurfaceTrackingType.Wall:
                {
                    mode = ArTrackingMode.Vertical;
                    break;
                }
                case ArData.SurfaceTrackingType.Ceiling:
                {
                    mode = ArTrackingMode.Under;
                    break;
                }
                case ArData.SurfaceTrackingType.AnyPlane:
                {
                    mode = ArTrackingMode.Any;
                    break;
                }
                default:
                {
                    mode = ArTrackingMode.Horizontal;
                    break;
                }
            }

            _surfaceTracker = await _arDeviceController.CreateTracker(mode);
            _surfaceTracker.IsFound.Subscribe(OnSurfaceTrackerTrackedChanged).AddTo(this);
        }

        async Task TryCreateImageTracker()
        {
            if (!_isImageTrackingEnabled.Value)
            {
                return;
            }

            if (_imageTrackerFileId.Value == Guid.Empty)
            {
                Log.Error("Ar Image Tracker missing!");
                return;
            }

            _textureHandle = _assetManager.Load<Texture2D>((EntryKey)_imageTrackerFileId.Value);
            await _asyncProcessor.ProcessAsync(() => !_textureHandle.IsLoading);

            try
            {
                if (_textureHandle.LoadException != null)
                {
                    throw Assert.CreateException(
                        _textureHandle.LoadException, "Unable to generate ar image: {0}", _textureHandle.LoadException.Message);
                }

                _imageTracker = await _arDeviceController.CreateTracker(
                    ArTrackingMode.Image, _textureHandle.LoadContent, _arData?.Size != null ? _arData.Size.Value : 0.1f);
                _imageTracker.IsFound.Subscribe(OnImageTrackerTrackedChanged).AddTo(this);
            }
            catch (Exception ex)
            {
                var notificationSinal = new PlayerNotificationSignal(DorriZa.ToastHandler.Types.Error, "AR Status", "The image in the lesson cannot be used for tracking");
                _signalBus.Fire(notificationSinal);
                Log.Error(ex.Message);
            }
        }

        void StopArMode()
        {
            if (_anchoredTracker != null)
            {
                RemoveAnchor();
            }

            _arDeviceController.StopDevice();

            if (_arCameraRaycaster != null)
            {
                UnityEngine.Object.DestroyImmediate(_arCameraRaycaster);
                _arCameraRaycaster = null;
            }

            _surfaceTracker?.Dispose();
            _imageTracker?.Dispose();
            _objectTracker?.Dispose();

            _surfaceTracker = null;
            _imageTracker = null;
            _objectTracker = null;

            _sceneManager.SetCamera(_baseCamera);
        }

        async Task OnReleaseArResource(Action callback)
        {
            if (ArInitialized.Value)
            {
                await SetModeAsync(SceneManager.SceneMode.Normal);
            }

            callback();
        }

        void CleanupCurrentMode(SceneManager.SceneMode previousMode)
        {
            // Dispose all tracking related streams
            _trackingSubscriptions.Clear();

            switch (previousMode)
            {
                case SceneManager.SceneMode.None:
                {
                    break;
                }
                case SceneManager.SceneMode.Normal:
                {
                    break;
                }
                case SceneManager.SceneMode.Vr:
                {
                    break;
                }
                case SceneManager.SceneMode.Ar:
                {
                    StopArMode();
                    break;
                }
                default:
                {
                    break;
                }
            }
        }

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
                _arDeviceController.SetOrigin(
                    _anchoredTracker.Anchor, _arData?.Position ?? ArData.Defaults.Position, _arData?.Rotation ?? ArData.Defaults.Rotation);
                _arDeviceController.CameraPosition.Subscribe(OnCameraPositionChanged).AddTo(_trackingSubscriptions);
                _arDeviceController.CameraRotation.Subscribe(OnCameraRotationChanged).AddTo(_trackingSubscriptions);
                UpdateTrackersVisibility();
                UpdateRenderers();

                return true;
            }

            return false;
        }

        public bool TryAnchorObject()
        {
            Assert.That(_objectTracker != null, "Ar 3D Object Tracker not created.");

            if (_anchoredTracker != null)
            {
                RemoveAnchor();
            }

            if (_objectTracker.IsFound.Value && _objectTracker.BeginTracking())
            {
                _anchoredTracker = _objectTracker;
                _isAnchored.Value = true;
                _arDeviceController.SetOrigin(
                    _anchoredTracker.Anchor, _arData?.ObjectPosition ?? ArData.Defaults.ObjectPosition, _arData?.ObjectRotation ?? ArData.Defaults.ObjectRotation);
                _arDeviceController.CameraPosition.Subscribe(OnCameraPositionChanged).AddTo(_trackingSubscriptions);
                _arDeviceController.CameraRotation.Subscribe(OnCameraRotationChanged).AddTo(_trackingSubscriptions);
                UpdateTrackersVisibility();
                UpdateRenderers();

                return true;
            }

            return false;
        }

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
                _arDeviceController.SetOrigin(
                    _anchoredTracker.Anchor, _arData?.Position ?? ArData.Defaults.Position, _arData?.Rotation ?? ArData.Defaults.Rotation);
                _arDeviceController.CameraPosition.Subscribe(OnCameraPositionChanged).AddTo(_trackingSubscriptions);
                _arDeviceController.CameraRotation.Subscribe(OnCameraRotationChanged).AddTo(_trackingSubscriptions);
                UpdateTrackersVisibility();
                UpdateRenderers();

                return true;
            }

            return false;
        }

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

        void OnCameraPositionChanged(Vector3 position)
        {
            _baseCamera.Position = position;
        }

        void OnCameraRotationChanged(Quaternion rotation)
        {
            _baseCamera.Rotation = rotation;
        }

        void UpdateRenderers()
        {
            if (!_initialized)
            {
                return;
            }

            if (_sceneManager.ActiveSceneMode.Value == SceneManager.SceneMode.Ar)
            {
                var arVisible = _arDeviceController.IsArEnabled.Value;
                var surfaceSearching = arVisible && !_isAnchored.Value;

                foreach (var sceneObjectView in _sceneManager.SceneObjectViews)
                {
                    if (sceneObjectView.HasViewAsParentAny(_arRootViews) || _arRootViews.Contains(sceneObjectView))
                    {
                        sceneObjectView.Enabled = !surfaceSearching;
                    }
                    else
                    {
                        sceneObjectView.Enabled = !arVisible;
                    }
                }

                foreach (var hitPointView in _sceneManager.HitPointViews)
                {
                    hitPointView.SetVisible(!surfaceSearching);
                }
            }
        }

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

            foreach (var hitPointView in _sceneManager.HitPointViews)
            {
                hitPointView.SetVisible(isVisible);
            }
        }

        CameraSettingsData.InputType GetCurrentInputType()
        {
            var currentCamInputType = CameraSettingsData.Defaults.DefaultInputType;
            if (_publishData?.CameraData?.DefaultInputType != null)
            {
                currentCamInputType = _publishData.CameraData.DefaultInputType.Value;
            }

            var touchSupported = MtInput.TouchSupported;
            var editorOrPlayer = false;
            if (!UnityPlatformHelper.IsMobile)
            {
                editorOrPlayer = true;
            }

            switch (currentCamInputType)
            {
                case CameraSettingsData.InputType.Standard:
                {
                    return editorOrPlayer ? currentCamInputType : CameraSettingsData.InputType.Touch;
                }

                case CameraSettingsData.InputType.Touch:
                {
                    return touchSupported ? currentCamInputType : CameraSettingsData.InputType.Standard;
                }
                default:
                    throw new NotImplementedException("Input method '{0}' not yet implemented".Fmt(currentCamInputType));
            }
        }

        CameraSettingsData.CameraType GetCurrentCameraType()
        {
            var currentInputMode = _activeInputSource.Value;
            switch (currentInputMode)
            {
                case CameraSettingsData.InputType.Standard:
                {
                   if (_publishData?.CameraData?.DefaultCameraMode != null)
                    {
                        // make sure the default nav mesh camera isn't used if its disabled
                        if (!_navMeshManager.NavMeshEnabled
                            && _publishData.CameraData.DefaultCameraMode.Value == CameraSettingsData.CameraType.NavMeshFirstPerson)
                        {
                            Log.Warn("Navmesh is not enabled so we can't use nav mesh first person camera");
                            return CameraSettingsData.Defaults.DefaultCameraMode;
                        }

                        return _publishData.CameraData.DefaultCameraMode.Value;
                    }

                    return CameraSettingsData.Defaults.DefaultCameraMode;
                }

                case CameraSettingsData.InputType.Touch:
                {
                    if (_publishData?.CameraData?.DefaultTouchCameraMode != null)
                    {
                        // make sure the default nav mesh camera isn't used if its disabled
                        if (!_navMeshManager.NavMeshEnabled
                            && _publishData.CameraData.DefaultTouchCameraMode.Value == CameraSettingsData.CameraType.OnScreenNavMeshFP)
                        {
                            Log.Warn("Navmesh is not enabled so we can't use on screen nav mesh first person camera");
                            return CameraSettingsData.Defaults.DefaultTouchCameraMode;
                        }

                        return _publishData.CameraData.DefaultTouchCameraMode.Value;
                    }

                    return CameraSettingsData.Defaults.DefaultTouchCameraMode;
                }
                default:
                    throw new NotImplementedException("Input method '{0}' not yet implemented".Fmt(_activeInputSource.Value));
            }
        }

        public enum TrackingMode
        {
            None,
            Surface,
            Image,
            Object,
            Invalid = None,
        }
    }
}
#endif
