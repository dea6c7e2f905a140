/*
 * Shows one hit point as a world-space canvas with stacked image, text and target-line layers, and
 * keeps its scale, facing and visibility in step with the scene camera. OnSpawned builds the
 * canvas through the UI factory and subscribes to camera and scene-mode changes. ApplyData then
 * sets transform values and creates or updates layer views keyed by layer Guid. LateTick runs
 * every frame and after each data change: it rescales, turns toward the camera, ticks every layer,
 * and when dirty moves the hierarchy onto the visible or hidden render layer. Layer views hold a
 * reference back to this owner and read its Enabled, IsVisible, Interactive and RenderOnTop; image
 * and text clicks are forwarded into LayerClickedStream. OnDespawned undoes OnSpawned and must
 * leave the fields in the state that SetDefaults asserts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using ModestTree;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using Object = UnityEngine.Object;
using Unit = UniRx.Unit;

namespace ModestTree.Mellevo.Explorer
{
    public partial class HitPointView : IPoolable<Pid, Transform>, ILateTickable
    {
        /// <summary>
        /// Converts authored units to the canvas's local scale, and also scales line widths. For
        /// example, a base scale of (1,1,1) becomes a local scale of (0.001,0.001,0.001).
        /// </summary>
        const float _scaleMultiplier = 0.001f;

        /// <summary>
        /// Collider depth for a layer at sibling index p is 20 + p * 0.1, so index 0 gives 20 and
        /// index 3 gives 20.3.
        /// </summary>
        const float _colliderDefaultSize = 20f;
        const float _colliderSizeIncrement = 0.1f;
        /// <summary>
        /// Z center for each layer's box collider; RefreshRect in both layer types keeps it while
        /// moving x and y to half the rect size.
        /// </summary>
        const float _colliderDefaultCenter = -9.5f;

        public Pid Id => _id;
        public string Name => _name;
        public GameObject GameObject => _gameObject;
        public Vector3 Position => _transform.position;
        public Quaternion Rotation => _transform.rotation;
        public Vector3 Scale => _transform.localScale;
        /// <summary>
        /// The XR and non-XR flags are stored separately, and the one read here depends on the
        /// scene manager's current mode, so switching modes can change visibility without any new
        /// data.
        /// </summary>
        public bool Enabled => _sceneManager.IsInXr ? _enabledInXr : _enabled;
        public bool IsVisible => _isVisible;
        public bool FaceCamera => _faceCamera;
        public bool RenderOnTop => _renderOnTop;
        public bool Interactive => _interactive;
        public bool CanHover { get { return _canHover; } set { _canHover = value; } }
        public bool ScaleWithCameraDistance  => _scaleWithCameraDistance;
        public IReadOnlyDictionary<Guid, ILayerView> LayerViews => _layerViews;
        public IObservableRx<LayerClickArgs> LayerClickedStream => _layerClickedStream;
        public IDisposableCollector ViewSubscriptions => _viewSubscriptions;

        readonly TargetLineLayerView.Factory _targetLineLayerViewFactory;
        readonly ImageLayerView.Factory _imageLayerViewFactory;
        readonly TextLayerView.Factory _textLayerViewFactory;
        readonly SceneManager _sceneManager;
        readonly IUiFactory _uiFactory;

        /// <summary>
        /// Owns every layer view of this hit point; entries are disposed on a full ApplyData and on
        /// despawn. Layers look each other up here by id.
        /// </summary>
        readonly Dictionary<Guid, ILayerView> _layerViews = new Dictionary<Guid, ILayerView>();
        /// <summary>
        /// Holds the camera and scene-mode subscriptions for one spawn; OnDespawned flushes it, and
        /// SetDefaults asserts it is empty.
        /// </summary>
        readonly DisposeGroup _viewSubscriptions = new DisposeGroup();
        /// <summary>
        /// Only image and text layers feed this stream, through the Setup*Subscriptions methods;
        /// target-line layers have no click source.
        /// </summary>
        readonly Subject<LayerClickArgs> _layerClickedStream = new Subject<LayerClickArgs>();

        IUiRegistry _registry;

        Transform _root;
        Camera _camera;
        MgCanvas _canvas;

        Pid _id;
        string _name;

        GameObject _gameObject;

        Transform _transform;

        /// <summary>
        /// Unmultiplied scale from the data; LateTick derives the local scale from it each frame.
        /// </summary>
        Vector3 _baseScale;

        /// <summary>
        /// Rotation from the latest data, restored when a partial update turns FaceCamera off
        /// without giving a new rotation, because LateTick's LookAt has overwritten the transform's
        /// rotation in the meantime.
        /// </summary>
        Quaternion _defaultRotation = HitPointChangeData.Defaults.Rotation;

        // HitPoint Settings
        bool _isVisible;

        // Both X and XR may be disabled/enabled at and same time depending on the circumstances
        bool _enabled;
        bool _enabledInXr;
        bool _canHover;
        bool _faceCamera;
        bool _renderOnTop;
        bool _interactive;
        /// <summary>
        /// Set whenever the render-layer choice may have changed; only LateTick reads and clears
        /// it.
        /// </summary>
        bool _isDirty;
        bool _scaleWithCameraDistance;
        /// <summary>
        /// Multiplier on camera distance when ScaleWithCameraDistance is on; SetDefaults leaves it
        /// at 0, which clamps the distance factor to 1.
        /// </summary>
        float _scaleFactor;

        public HitPointView
        (
            TargetLineLayerView.Factory targetLineLayerViewFactory,
            ImageLayerView.Factory imageLayerViewFactory,
            TextLayerView.Factory textLayerViewFactory,
            SceneManager sceneManager,
            IUiFactory uiFactory
        )
        {
            _targetLineLayerViewFactory = targetLineLayerViewFactory;
            _imageLayerViewFactory = imageLayerViewFactory;
            _textLayerViewFactory = textLayerViewFactory;
            _sceneManager = sceneManager;
            _uiFactory = uiFactory;
        }

        /// <summary>
        /// SetDefaults runs first, so its asserts check that the previous OnDespawned finished. The
        /// canvas is fetched before the subscriptions because OnSceneCameraChanged writes to
        /// _canvas.
        /// </summary>
        public void OnSpawned(Pid id, Transform root)
        {
            SetDefaults();

            _root = root;
            _id = id;

            _registry = _uiFactory.Create(_root);
            _canvas = _registry.GetRoot<MgCanvas>();

            _transform = _canvas.transform;
            _gameObject = _canvas.gameObject;

            _sceneManager.SceneCamera
                .Subscribe(OnSceneCameraChanged)
                .AddTo(_viewSubscriptions);

            _sceneManager.ActiveSceneMode
                .Subscribe(OnSceneManagerActiveModeChanged).AddTo(_viewSubscriptions);

            // The view starts on the hidden layer until a dirty LateTick finds it enabled, visible
            // and with all images ready.
            _gameObject.SetLayerRecursively(ExplorerConstants.LayerConstants.HiddenLayer);
        }

        /// <summary>
        /// Order matters. Subscriptions are flushed first so camera and mode callbacks stop
        /// reaching the view. Layers, registry and game object are released next, and SetDefaults
        /// runs last because its asserts require an empty subscription group and null registry and
        /// game object.
        /// </summary>
        public void OnDespawned()
        {
            _viewSubscriptions.Flush();

            foreach (var layerView in _layerViews.Values)
            {
                layerView.Dispose();
            }

            _layerViews.Clear();

            if (_registry != null)
            {
                _uiFactory.Despawn(_registry);
                _registry = null;
            }

            if (_gameObject != null)
            {
                Object.Destroy(_gameObject);
                _gameObject = null;
            }

            SetDefaults();
        }

        /// <summary>
        /// Runs every frame through ILateTickable and is also called directly by SetVisible,
        /// RefreshView and ApplyData so changes show without waiting a frame.
        /// </summary>
        public void LateTick()
        {
            // Calculate overall scale per frame for now
            // This makes it easier to support dynamic scaling based on camera depth and upgrade changes
            if (_camera != null && _scaleWithCameraDistance)
            {
                // Worked example: base scale 1, camera 50 units away, scale factor 0.1 gives 50 *
                // 0.1 = 5, so the local scale is 0.005. Any product below 1 is clamped to 1, so
                // the view never shrinks below its unscaled size.
                _transform.localScale = _baseScale * _scaleMultiplier *
                    Mathf.Clamp(Vector3.Distance(_transform.position, _camera.transform.position) * _scaleFactor, 1, float.MaxValue);
            }
            else
            {
                _transform.localScale = _scaleMultiplier * _baseScale;
            }

            if (_faceCamera && _camera != null)
            {
                if (_sceneManager.IsInXr)
                {
                    // In XR the view turns toward the camera position, then spins 180 degrees so
                    // its forward axis points away from the camera, the same way the non-XR branch
                    // leaves it.
                    _transform.LookAt(_camera.transform.position, Vector3.up);
                    _transform.Rotate(Vector3.up, 180);
                }
                else
                {
                    // Outside XR the view copies the camera's orientation instead of pointing at
                    // it, so it stays parallel to the view plane wherever it sits on screen.
                    var cameraRotation = _camera.transform.rotation;
                    _transform.LookAt(_transform.position + (cameraRotation * Vector3.forward), cameraRotation * Vector3.up);
                }
            }

            // Layers tick before the dirty check so that image readiness changed by this frame's
            // media refresh is already seen below.
            foreach (var layerView in _layerViews.Values)
            {
                layerView.LateTick();
            }

            if (_isDirty)
            {
                // Only image layers gate visibility; text and target-line layers never hold the
                // hit point hidden.
                var allImagesReady = true;

                foreach (var layerView in _layerViews.Values)
                {
                    if (layerView is ImageLayerView imageLayerView && !imageLayerView.IsImageReady)
                    {
                        allImagesReady = false;
                        break;
                    }
                }

                // Shown only when all three hold: the mode-specific enabled flag, every image
                // ready, and the visible flag.
                if (Enabled && allImagesReady && _isVisible)
                {
                    _gameObject.SetLayerRecursively(ExplorerConstants.LayerConstants.HitPointLayer);
                }
                else
                {
                    _gameObject.SetLayerRecursively(ExplorerConstants.LayerConstants.HiddenLayer);
                }

                // If images were not ready, the view stays hidden until an image layer calls
                // MarkAsDirty when its content arrives.
                _isDirty = false;
            }
        }

        /// <summary>
        /// Layers read Interactive from the owner, so the field is stored before they are asked to
        /// refresh their color blocks.
        /// </summary>
        public void SetInteractive(bool interactive)
        {
            _interactive = interactive;
            foreach (var layerView in _layerViews.Values)
            {
                layerView.RefreshInteractive();
            }
        }

        /// <summary>
        /// Calls LateTick at once so the render layer switches within this call rather than on the
        /// next frame.
        /// </summary>
        public void SetVisible(bool visible)
        {
            _isVisible = visible;
            _isDirty = true;

            LateTick();
        }

        /// <summary>
        /// Because LateTick runs right away, image layers reload their backgrounds inside this
        /// call. RefreshBackground clears IsImageReady, so the hit point can go hidden until the
        /// reload reports back through MarkAsDirty.
        /// </summary>
        public void RefreshView()
        {
            foreach (var layerView in _layerViews.Values)
            {
                if (layerView is ImageLayerView imageLayerView)
                {
                    imageLayerView.MarkMediaSettingsDirty();
                }
            }

            _isDirty = true;

            LateTick();
        }

        /// <summary>
        /// Called by image layers when a sprite or video becomes available, so the next LateTick
        /// can show the hit point.
        /// </summary>
        public void MarkAsDirty()
        {
            _isDirty = true;
        }

        /// <summary>
        /// With applyFull every setting is reset from data or from defaults, data may be null, and
        /// all layers are rebuilt. Otherwise data must be non-null, only its non-null fields are
        /// applied, and layers are updated in place or added. In both cases render-on-top, layer
        /// order and visibility are recomputed at the end.
        /// </summary>
        public void ApplyData(HitPointChangeData data, StateData state, bool applyFull)
        {
            if (applyFull)
            {
                // A null or empty name falls back to the id's string form.
                _name = string.IsNullOrEmpty(data?.Name) ? Id.ToString() : data.Name;
                _transform.name = "Hit Point - " + _name;
                _transform.localPosition = data?.Position ?? HitPointChangeData.Defaults.Position;
                _transform.localRotation = data?.Rotation ?? HitPointChangeData.Defaults.Rotation;
                _defaultRotation = _transform.localRotation;
                _baseScale = data?.Scale ?? HitPointChangeData.Defaults.Scale;
                // Sets the scale immediately; LateTick recomputes it again at the end of ApplyData
                // anyway.
                _transform.localScale = _scaleMultiplier * _baseScale;
                // With null data these fall back to enabled, enabled in XR, facing the camera and
                // rendered on top, unlike SetDefaults, which leaves them all false.
                _enabled = data?.Enabled ?? true;
                _enabledInXr = data?.EnabledInXr ?? true;
                _faceCamera = data?.FaceCamera ?? true;
                _renderOnTop = data?.RenderOnTop ?? true;
                _scaleWithCameraDistance = data?.ScaleWithCameraDistance ?? false;
                _scaleFactor = data?.ScaleFactor ?? HitPointDefaults.ScaleFactor;

                // Clear existing layers as we have to recreate all of them anyways
                foreach (var layerView in _layerViews.Values)
                {
                    layerView.Dispose();
                }

                _layerViews.Clear();

                // Create the default layers these layers do not appear in a 3rd party's manifest since they can assume the existence of the default layer
                if (data == null || data.TemplateId == null)
                {
                    CreateDefaultLayers(state);
                }

                if (data != null)
                {
                    foreach (var layerData in data.LayerChanges)
                    {
                        switch (layerData)
                        {
                            case HitPointImageLayerChangeData imageLayerData:

                                // After the clear above, an id is present only if it is a default
                                // layer or appeared earlier in this same LayerChanges list; for a
                                // repeated id the later change is applied over the earlier one.
                                if (_layerViews.ContainsKey(imageLayerData.LayerId))
                                {
                                    (_layerViews[layerData.LayerId] as ImageLayerView).ApplyData(imageLayerData, state, applyFull);
                                }
                                else
                                {
                                    // Image and text layers are parented to the canvas transform,
                                    // so they scale and rotate with it.
                                    var imageLayerView = _imageLayerViewFactory.Create(_transform, this);
                                    imageLayerView.ApplyData(imageLayerData, state, applyFull);

                                    // The layer is registered before its click forwarding is set
                                    // up; the forwarding lambda reads the layer's LayerId when a
                                    // click arrives.
                                    _layerViews.Add(layerData.LayerId, imageLayerView);
                                    SetupImageLayerViewSubscriptions(imageLayerView);
                                }

                                break;
                            case HitPointTextLayerChangeData textLayerData:

                                if (_layerViews.ContainsKey(textLayerData.LayerId))
                                {
                                    (_layerViews[layerData.LayerId] as TextLayerView).ApplyData(textLayerData, state, applyFull);
                                }
                                else
                                {
                                    var textLayerView = _textLayerViewFactory.Create(_transform, this);
                                    textLayerView.ApplyData(textLayerData, state, applyFull);

                                    _layerViews.Add(layerData.LayerId, textLayerView);
                                    SetupTextLayerViewSubscriptions(textLayerView);
                                }

                                break;
                            case HitPointTargetLineLayerChangeData targetLineLayerData:

                                if (_layerViews.ContainsKey(targetLineLayerData.LayerId))
                                {
                                    (_layerViews[layerData.LayerId] as TargetLineLayerView).ApplyData(targetLineLayerData, state, applyFull);
                                }
                                else
                                {
                                    // Target lines are parented to the spawn root rather than the
                                    // canvas, so the canvas's scale and facing do not apply to
                                    // them; their positions are computed in model-scale units
                                    // instead.
                                    var targetLineLayerView = _targetLineLayerViewFactory.Create(_root, this);
                                    targetLineLayerView.ApplyData(targetLineLayerData, state, applyFull);

                                    _layerViews.Add(layerData.LayerId, targetLineLayerView);
                                }

                                break;
                        }
                    }
                }
            }
            else
            {
                // In a partial update, null means leave unchanged, so a name can be replaced but
                // not cleared.
                if (data.Name != null)
                {
                    _name = data.Name;
                    _transform.name = "Hit Point - " + _name;
                }

                if (data.Position != null)
                {
                    _transform.localPosition = data.Position.Value;
                }

                if (data.Rotation != null)
                {
                    _transform.localRotation = data.Rotation.Value;
                    _defaultRotation = _transform.localRotation;
                }

                if (data.Scale != null)
                {
                    _baseScale = data.Scale.Value;
                    _transform.localScale = _baseScale * _scaleMultiplier;
                }

                if (data.Enabled != null)
                {
                    _enabled = data.Enabled.Value;
                }

                if (data.EnabledInXr != null)
                {
                    _enabledInXr = data.EnabledInXr.Value;
                }

                if (data.FaceCamera != null)
                {
                    _faceCamera = data.FaceCamera.Value;
                    // Turning FaceCamera off without a new rotation puts back the last rotation
                    // from data, since LateTick's LookAt had been overwriting it.
                    if (!_faceCamera && data.Rotation == null)
                    {
                        _transform.localRotation = _defaultRotation;
                    }
                }

                if (data.RenderOnTop != null)
                {
                    _renderOnTop = data.RenderOnTop.Value;
                }

                if (data.ScaleWithCameraDistance != null)
                {
                    _scaleWithCameraDistance = data.ScaleWithCameraDistance.Value;
                }

                if (data.ScaleFactor != null)
                {
                    _scaleFactor = data.ScaleFactor.Value;
                }

                foreach (var layerData in data.LayerChanges)
                {
                    switch (layerData)
                    {
                        case HitPointImageLayerChangeData imageLayerData:

                            // An existing id is updated with applyFull false, so only the change's
                            // non-null fields are applied; the existing entry must be an image
                            // layer for the as-cast to yield a view.
                            if (_layerViews.ContainsKey(imageLayerData.LayerId))
                            {
                                (_layerViews[layerData.LayerId] as ImageLayerView).ApplyData(imageLayerData, state, applyFull);
                            }
                            else
                            {
                                var imageLayerView = _imageLayerViewFactory.Create(_transform, this);
                                // A layer first seen in a partial update is built with applyFull
                                // true so that fields missing from the change get defaults instead
                                // of staying unset.
                                imageLayerView.ApplyData(imageLayerData, state, true);

                                _layerViews.Add(layerData.LayerId, imageLayerView);
                                SetupImageLayerViewSubscriptions(imageLayerView);
                            }

                            break;
                        case HitPointTextLayerChangeData textLayerData:

                            if (_layerViews.ContainsKey(textLayerData.LayerId))
                            {
                                (_layerViews[layerData.LayerId] as TextLayerView).ApplyData(textLayerData, state, applyFull);
                            }
                            else
                            {
                                var textLayerView = _textLayerViewFactory.Create(_transform, this);
                                textLayerView.ApplyData(textLayerData, state, true);

                                _layerViews.Add(layerData.LayerId, textLayerView);
                                SetupTextLayerViewSubscriptions(textLayerView);
                            }

                            break;
                        case HitPointTargetLineLayerChangeData targetLineLayerData:

                            if (_layerViews.ContainsKey(targetLineLayerData.LayerId))
                            {
                                (_layerViews[layerData.LayerId] as TargetLineLayerView).ApplyData(targetLineLayerData, state, applyFull);
                            }
                            else
                            {
                                var targetLineLayerView = _targetLineLayerViewFactory.Create(_root, this);
                                targetLineLayerView.ApplyData(targetLineLayerData, state, true);

                                _layerViews.Add(layerData.LayerId, targetLineLayerView);
                            }

                            break;
                    }
                }
            }

            // Recomputed after every apply because layers may have been added or reordered;
            // tagging and materials must cover the new ones.
            RefreshRenderOnTop();
            RefreshLayerOrder();

            // Forces the render-layer check in the LateTick call that follows.
            _isDirty = true;

            LateTick();
        }

        /// <summary>
        /// Adds the text, image and target-line layers under their fixed default ids, each filled
        /// entirely with defaults by passing a change that holds only the id; an id already in the
        /// dictionary is skipped.
        /// </summary>
        void CreateDefaultLayers(StateData state)
        {
            if (!_layerViews.ContainsKey(HitPointUpgradeDefaults.TextLayer.LayerId))
            {
                var textLayerView = _textLayerViewFactory.Create(_transform, this);
                var data = new HitPointTextLayerChangeData { LayerId = HitPointUpgradeDefaults.TextLayer.LayerId };
                textLayerView.ApplyData(data, state, true);

                _layerViews.Add(data.LayerId, textLayerView);
                SetupTextLayerViewSubscriptions(textLayerView);
            }

            if (!_layerViews.ContainsKey(HitPointUpgradeDefaults.ImageLayer.LayerId))
            {
                var imageLayerView = _imageLayerViewFactory.Create(_transform, this);
                var data = new HitPointImageLayerChangeData { LayerId = HitPointUpgradeDefaults.ImageLayer.LayerId };
                imageLayerView.ApplyData(data, state, true);

                _layerViews.Add(data.LayerId, imageLayerView);
                SetupImageLayerViewSubscriptions(imageLayerView);
            }

            if (!_layerViews.ContainsKey(HitPointUpgradeDefaults.TargetLineLayer.LayerId))
            {
                var targetLineLayerView = _targetLineLayerViewFactory.Create(_root, this);
                var data = new HitPointTargetLineLayerChangeData { LayerId = HitPointUpgradeDefaults.TargetLineLayer.LayerId };
                targetLineLayerView.ApplyData(data, state, true);

                _layerViews.Add(data.LayerId, targetLineLayerView);
            }
        }

        /// <summary>
        /// Forwards clicks with the layer id attached; the subscription is added to the layer
        /// itself, so disposing the layer stops the forwarding.
        /// </summary>
        void SetupImageLayerViewSubscriptions(ImageLayerView imageLayerView)
        {
            imageLayerView.ClickedStream
                .Subscribe(args => _layerClickedStream.OnNext(new LayerClickArgs(imageLayerView.LayerId, imageLayerView, args)))
                .AddTo(imageLayerView);
        }

        void SetupTextLayerViewSubscriptions(TextLayerView textLayerView)
        {
            textLayerView.ClickedStream
                .Subscribe(args => _layerClickedStream.OnNext(new LayerClickArgs(textLayerView.LayerId, textLayerView, args)))
                .AddTo(textLayerView);
        }

        /// <summary>
        /// Called at spawn and at despawn; the asserts require that subscriptions, registry and
        /// game object were already released. Visible starts true while every other flag starts
        /// false.
        /// </summary>
        void SetDefaults()
        {
            Assert.That(_viewSubscriptions.IsEmpty);
            Assert.IsNull(_registry);
            Assert.IsNull(_gameObject);

            _registry = null;

            _root = null;
            _camera = null;
            _id = default;
            _name = null;
            _transform = null;
            _gameObject = null;
            _canvas = null;
            _isVisible = true;
            _enabled = false;
            _enabledInXr = false;
            _faceCamera = false;
            _renderOnTop = false;
            _isDirty = false;
            _scaleWithCameraDistance = false;
            _scaleFactor = 0;

            _baseScale = default;
        }

        /// <summary>
        /// The new camera feeds both LateTick's scaling and facing and the canvas's worldCamera.
        /// </summary>
        void OnSceneCameraChanged(IMtCamera camera)
        {
            _camera = camera.UnityCamera;
            _canvas.Canvas.worldCamera = _camera;
        }

        /// <summary>
        /// Enabled reads a different flag depending on IsInXr, so a mode change re-runs the
        /// render-layer choice on the next LateTick.
        /// </summary>
        void OnSceneManagerActiveModeChanged()
        {
            _isDirty = true;
        }

        /// <summary>
        /// The tag goes on the whole canvas hierarchy and on every target-line object, which sit
        /// outside it; each layer then swaps its material based on the owner's RenderOnTop.
        /// </summary>
        void RefreshRenderOnTop()
        {
            if (_renderOnTop)
            {
                SetTag("RaycastPriority");
            }
            else
            {
                SetTag("Untagged");
            }

            foreach (var layerView in _layerViews.Values)
            {
                layerView.RefreshRenderOnTop();
            }
        }

        /// <summary>
        /// Layers are sorted by descending LayerOrder and given sibling indexes 0, 1, 2 and so on.
        /// For example, a text layer with order 1 and an image layer with order 0 get indexes 0 and
        /// 1. Target lines are skipped and take no index, and ties keep dictionary order because
        /// the LINQ sort is stable.
        /// </summary>
        void RefreshLayerOrder()
        {
            var layerNum = 0;
            foreach (var layer in _layerViews.Values.OrderByDescending(layer => layer.LayerOrder))
            {
                if (layer is TextLayerView textLayer)
                {
                    textLayer.SetHierarchyPosition(layerNum);
                    layerNum++;
                }
                else if (layer is ImageLayerView imageLayer)
                {
                    imageLayer.SetHierarchyPosition(layerNum);
                    layerNum++;
                }
            }
        }

        /// <summary>
        /// Target-line objects are parented outside the canvas, so the recursive tag does not reach
        /// them and each is tagged separately.
        /// </summary>
        void SetTag(string tag)
        {
            _gameObject.SetTagRecursively(tag);
            foreach (var layerView in _layerViews.Values)
            {
                if (layerView is TargetLineLayerView targetLineLayerView)
                {
                    targetLineLayerView.SetLineRendererTag(tag);
                }
            }
        }

        public partial class ImageLayerView: DisposableCollectorBase, ILayerView, IActionableLayerView
        {
            public Guid LayerId => _layerId;
            public int LayerOrder => _layerOrder;
            public IObservableRx<IMgPointerClickArgs> ClickedStream => _clickedStream;
            public RectTransform RectTransform => _imageRectTransform;
            public Transform Transform => _imageRectTransform;
            public IObservableRx<Unit> RectTransformChanged => _rectTransformChanged;
            public ActionData.ActionTypes ActionType => _actionType;
            public bool IsImageReady => _isImageReady;
            public MediaSettings MediaSettings => _cachedMediaSettings;
            public Color ImageColor => _imageColor;
            public bool IsVisible => _isVisible;

            /// <summary>
            /// The setter refreshes the collider immediately, since the override is one of the
            /// three conditions that keep it enabled.
            /// </summary>
            public bool InteractableOverride
            {
                get { return _interactableOverride; }
                set { _interactableOverride = value; RefreshCollider(); }
            }

            /// <summary>
            /// True when no rect value has ever been set. The default text layer checks this to
            /// decide whether to copy this layer's rect.
            /// </summary>
            public bool IsLegacySizing => _x == null && _y == null && _width == null && _height == null;

            readonly VideoPlayerManager _videoPlayerManager;
            readonly IAssetManager _assetManager;
            readonly Settings _settings;
            readonly Transform _parent;
            readonly HitPointView _owner;

            readonly Subject<IMgPointerClickArgs> _clickedStream = new Subject<IMgPointerClickArgs>();
            readonly Subject<Unit> _rectTransformChanged = new Subject<Unit>();

            GameObject _imageGameObject;
            RectTransform _imageRectTransform;
            IMgRawImage _rawImageElement;
            IMgImage _imageElement;
            IMgButton _buttonElement;
            BoxCollider _collider;
            /// <summary>
            /// One instance for the layer's whole life, filled with defaults in the constructor and
            /// merged with each incoming change by Apply.
            /// </summary>
            readonly MediaSettings _cachedMediaSettings;
            AssetHandle<Sprite> _textureHandle;
            VideoPlayerManager.VideoPlayerHandle _videoHandle;
            Sprite _imageSprite;

            Guid _layerId;
            ActionData.ActionTypes _actionType;
            Color _imageColor;
            Color _hoverColor;
            int _layerOrder;
            bool _isVisible;

            float? _x;
            float? _y;
            float? _width;
            float? _height;
            bool _isDefaultHexBackground;

            /// <summary>
            /// Owner flags from the previous LateTick; a difference marks the video play state for
            /// re-evaluation.
            /// </summary>
            bool _cachedOwnerEnabled;
            bool _cachedOwnerVisible;

            /// <summary>
            /// When on and the target text layer is resolved, RefreshRect sizes this image around
            /// the text's rect plus the four offsets.
            /// </summary>
            bool _autoScaleToFitText;
            Guid? _textLayerTarget;
            float _topOffset;
            float _bottomOffset;
            float _leftOffset;
            float _rightOffset;
            /// <summary>
            /// Resolved lazily in LateTick from _textLayerTarget, and cleared when the target id
            /// changes.
            /// </summary>
            TextLayerView _textLayerTargetView;

            bool _interactableOverride;
            bool _isImageReady;

            /// <summary>
            /// The dirty flags defer work to LateTick, so several Apply calls in one update cause
            /// one refresh.
            /// </summary>
            bool _isMediaDirty;
            bool _isRectDirty;
            bool _isEnabledDirty;

            /// <summary>
            /// Holds the subscription to the target text layer's rect changes, replaced whenever
            /// the target is re-resolved or changed.
            /// </summary>
            readonly DisposeGroup _targetLayerSubscriptions = new DisposeGroup();

            /// <summary>
            /// Instantiates the prefab under the canvas, caches its components, ties pointer events
            /// to this collector's lifetime, and shows the default background at once; that call
            /// also marks the owner dirty.
            /// </summary>
            public ImageLayerView(VideoPlayerManager videoPlayerManager, IAssetManager assetManager, IInstantiator instantiator, Settings settings, Transform parent, HitPointView owner)
            {
                _videoPlayerManager = videoPlayerManager;
                _assetManager = assetManager;
                _settings = settings;
                _parent = parent;
                _owner = owner;

                _cachedMediaSettings = new MediaSettings();
                MediaSettings.PopulateDefaultValues(_cachedMediaSettings);

                _imageGameObject = instantiator.InstantiatePrefab(_settings.Prefab, _parent);
                _imageRectTransform = _imageGameObject.GetComponent<RectTransform>();

                _buttonElement = _imageGameObject.GetComponent<IMgButton>();
                _imageElement = _imageGameObject.GetComponentInChildren<IMgImage>();
                _rawImageElement = _imageGameObject.GetComponentInChildren<IMgRawImage>();
                _collider = _imageGameObject.GetComponent<BoxCollider>();

                _buttonElement.Events.PointerEnter.Subscribe(OnMgMouseEnter).AddTo(this);
                _buttonElement.Events.PointerExit.Subscribe(OnMgMouseExit).AddTo(this);
                _buttonElement.Events.PointerClick.Subscribe(OnMgMouseClicked).AddTo(this);

                _buttonElement.colors = _settings.DefaultColorBlock;

                // The hex flag is still false here, so the first background is the rectangle
                // sprite.
                OnContentChanged(GetDefaultBackground());
            }

            /// <summary>
            /// base.Dispose ends the pointer subscriptions and the owner's click forwarding; after
            /// that the asset and video handles are released and the instance is destroyed.
            /// </summary>
            public override void Dispose()
            {
                base.Dispose();

                _targetLayerSubscriptions.Flush();

                if (_textureHandle != null)
                {
                    _textureHandle.Dispose();
                    _textureHandle = null;
                }

                if (_videoHandle != null)
                {
                    _videoHandle.Dispose();
                    _videoHandle = null;
                }

                if (_imageGameObject != null)
                {
                    Object.Destroy(_imageGameObject);
                    _imageGameObject = null;
                }
            }

            /// <summary>
            /// The target text layer is looked up each frame until found, because it may be created
            /// after this layer in the same ApplyData. Once found, its rect changes mark this rect
            /// dirty.
            /// </summary>
            public void LateTick()
            {
                if (_textLayerTarget != null && _textLayerTargetView == null &&
                    _owner.LayerViews.TryGetValue(_textLayerTarget.Value, out var targetLayerView) &&
                    targetLayerView is TextLayerView textLayerView)
                {
                    _textLayerTargetView = textLayerView;
                    _targetLayerSubscriptions.Flush();
                    _textLayerTargetView.RectTransformChanged
                        .Subscribe(_ => _isRectDirty = true)
                        .AddTo(_targetLayerSubscriptions);

                    _isRectDirty = true;
                }

                // Media is refreshed before the rect because a synchronous sprite load sets
                // _isRectDirty, and that way the new size is applied in the same frame.
                if (_isMediaDirty)
                {
                    _isMediaDirty = false;
                    RefreshBackground();
                }

                if (_isRectDirty)
                {
                    _isRectDirty = false;
                    RefreshRect();
                }

                // For example, if the owner turns disabled since the last tick, the flag is set
                // and the video is paused below.
                if (_owner.Enabled != _cachedOwnerEnabled)
                {
                    _isEnabledDirty = true;
                }
                else if (_owner.IsVisible != _cachedOwnerVisible)
                {
                    _isEnabledDirty = true;
                }

                _cachedOwnerEnabled = _owner.Enabled;
                _cachedOwnerVisible = _owner.IsVisible;

                if (_isEnabledDirty)
                {
                    _isEnabledDirty = false;
                    // Video plays only while the owner is enabled and visible and this layer is
                    // visible; otherwise it is paused.
                    if (_owner.Enabled && _owner.IsVisible && _isVisible)
                    {
                        if (_videoHandle?.IsPlaying == false)
                        {
                            _videoHandle.Play();
                        }
                    }
                    else
                    {
                        if (_videoHandle?.IsPlaying == true)
                        {
                            _videoHandle.Pause();
                        }
                    }
                }

                // Attaches the video texture if it exists but the raw image has none yet.
                if (_rawImageElement.Texture == null)
                {
                    if (_videoHandle?.VideoTexture != null)
                    {
                        _rawImageElement.Texture = _videoHandle.VideoTexture;
                    }
                }
            }

            void ApplyName(string name)
            {
                LayerName = name;
                _imageGameObject.name = "Image layer - '" + name + "'";
            }

            /// <summary>
            /// Only a real change marks the enabled state dirty, so video play state is re-checked
            /// only when visibility flips.
            /// </summary>
            void ApplyIsVisible(bool isVisible)
            {
                if (_isVisible != isVisible)
                {
                    _isEnabledDirty = true;
                }

                _isVisible = isVisible;
                _imageGameObject.SetActive(_isVisible);
            }

            void ApplyLayerOrder(int layerOrder)
            {
                _layerOrder = layerOrder;
            }

            /// <summary>
            /// A null argument keeps the previous value, so once set a rect field cannot be
            /// returned to null through this method.
            /// </summary>
            void ApplyRect(float? width, float? height, float? x, float? y)
            {
                _width = width ?? _width;
                _height = height ?? _height;
                _x = x ?? _x;
                _y = y ?? _y;
                _isRectDirty = true;
            }

            void ApplyImageColor(Color imageColor)
            {
                _imageColor = imageColor;
                // The hover color is derived once per color change; the pointer handlers swap
                // between the two colors.
                _hoverColor = ColorUtil.MakeDarker(_imageColor, _settings.HoverDarkenAmount);
                _imageElement.Color = _imageColor;
                _rawImageElement.Color = _imageColor;
            }

            void ApplyActionType(ActionData.ActionTypes actionType)
            {
                _actionType = actionType;
                RefreshCollider();
            }

            /// <summary>
            /// Merges the change into the cached settings. An explicit null FileId in a non-null
            /// change becomes Guid.Empty, which later resolves to the default background. A changed
            /// file id schedules a reload and marks the image not ready; an unchanged one marks it
            /// ready without reloading. Mute and loop are pushed to any current video right away.
            /// </summary>
            void ApplyMediaSettings(MediaSettings mediaSettings)
            {
                var oldFileId = _cachedMediaSettings.FileId;

                _cachedMediaSettings.Apply(mediaSettings);

                // In this case the user wants a blank background by pass defaults
                if (mediaSettings != null && mediaSettings.FileId == null)
                {
                    _cachedMediaSettings.FileId = Guid.Empty;
                }

                if (oldFileId != _cachedMediaSettings.FileId)
                {
                    _isMediaDirty = true;
                    _isImageReady = false;
                }
                else
                {
                    _isImageReady = true;
                }

                _videoHandle?.Mute(_cachedMediaSettings.Mute ?? MediaSettings.Defaults.Mute);
                _videoHandle?.Loop((_cachedMediaSettings.PlaybackMode ?? MediaSettings.Defaults.PlaybackMode) == MediaSettings.PlaybackModes.Loop);
            }

            /// <summary>
            /// Only marks the rect dirty; the resize happens in RefreshRect once the target text
            /// view is resolved.
            /// </summary>
            void ApplyAutoScaleToFitText(bool autoScaleToFitText)
            {
                _autoScaleToFitText = autoScaleToFitText;
                _isRectDirty = true;
            }

            /// <summary>
            /// A different target drops the cached view and its subscription so LateTick resolves
            /// the new one.
            /// </summary>
            void ApplyTextLayerTarget(Guid? textLayerTarget)
            {
                if (textLayerTarget != _textLayerTarget)
                {
                    _textLayerTargetView = null;
                    _targetLayerSubscriptions.Flush();
                }

                _textLayerTarget = textLayerTarget;
                _isRectDirty = true;
            }

            void ApplyOffsets(float? top, float? bottom, float? left, float? right)
            {
                _topOffset = top ?? _topOffset;
                _bottomOffset = bottom ?? _bottomOffset;
                _leftOffset = left ?? _leftOffset;
                _rightOffset = right ?? _rightOffset;
                _isRectDirty = true;
            }

            /// <summary>
            /// The hex choice only matters when no file is set, so the background reloads only in
            /// that case.
            /// </summary>
            void ApplyIsDefaultHexBackground(bool isDefaultHexBackground)
            {
                _isDefaultHexBackground = isDefaultHexBackground;

                if (_cachedMediaSettings.FileId == null || _cachedMediaSettings.FileId == Guid.Empty)
                {
                    _isMediaDirty = true;
                }
            }

            public void RefreshInteractive()
            {
                _buttonElement.colors = _owner.Interactive ?
                    _settings.DefaultColorBlock :
                    _settings.NonInteractableColorBlock;
            }

            /// <summary>
            /// Render-on-top swaps both image elements to the no-z-test material; otherwise the
            /// material is set to null.
            /// </summary>
            public void RefreshRenderOnTop()
            {
                _imageElement.material = _owner.RenderOnTop ? _settings.NoZTestMaterial : null;
                _rawImageElement.material = _owner.RenderOnTop ? _settings.NoZTestMaterial : null;
            }

            /// <summary>
            /// Later siblings get a slightly deeper collider; for example, index 2 gives depth
            /// 20.2.
            /// </summary>
            public void SetHierarchyPosition(int position)
            {
                _imageRectTransform.SetSiblingIndex(position);
                _collider.size = new Vector3(_collider.size.x, _collider.size.y, _colliderDefaultSize + position * _colliderSizeIncrement);
            }

            public void MarkMediaSettingsDirty()
            {
                _isMediaDirty = true;
            }

            /// <summary>
            /// The collider stays on if the layer has an action, if the owner allows hovering, or
            /// if the override is set.
            /// </summary>
            void RefreshCollider()
            {
                _collider.enabled = _actionType != ActionData.ActionTypes.None || _owner.CanHover || _interactableOverride;
            }

            /// <summary>
            /// Picks one of three sizing modes. Fit-to-text example: text size 200x50 at (10,20)
            /// with left and right offsets of 5 and top and bottom offsets of 3 gives size 210x56
            /// at (5,17). Explicit mode fills missing values with 760x163 and the default position.
            /// Legacy mode fits the texture into 760x163 while keeping its aspect. The collider is
            /// then matched to the rect and listeners are notified.
            /// </summary>
            void RefreshRect()
            {
                float width, height, x, y;

                if (_autoScaleToFitText && _textLayerTargetView != null)
                {
                    _imageElement.PreserveAspect = false;
                    width = _leftOffset + _textLayerTargetView.RectTransform.sizeDelta.x + _rightOffset;
                    height = _bottomOffset + _textLayerTargetView.RectTransform.sizeDelta.y + _topOffset;
                    x = _textLayerTargetView.RectTransform.anchoredPosition.x - _leftOffset;
                    y = _textLayerTargetView.RectTransform.anchoredPosition.y - _bottomOffset;
                }
                else if (_width != null || _height != null || _x != null || _y != null)
                {
                    _imageElement.PreserveAspect = false;
                    width = _width ?? 760f;
                    height = _height ?? 163f;
                    x = _x ?? HitPointUpgradeDefaults.RectLayerBase.X;
                    y = _y ?? HitPointUpgradeDefaults.RectLayerBase.Y;
                }
                else
                {
                    _imageElement.PreserveAspect = true;
                    var legacySize = new Vector2(760f, 163f);

                    var imageSize = legacySize;

                    if (_imageSprite != null || _videoHandle?.VideoTexture != null)
                    {
                        var textureSize = _imageSprite != null
                            ? new Vector2(_imageSprite.textureRect.width, _imageSprite.textureRect.height)
                            : new Vector2(_videoHandle.VideoTexture.width, _videoHandle.VideoTexture.height);

                        // Worked example: a 1920x1080 texture is wider, giving 760 x 427.5; a
                        // 500x1000 texture gives 81.5 x 163. A square texture takes the else
                        // branch and gives 163x163.
                        if (textureSize.x > textureSize.y)
                        {
                            imageSize.x = legacySize.x;
                            imageSize.y = legacySize.x * textureSize.y / textureSize.x;
                        }
                        else
                        {
                            imageSize.x = legacySize.y * textureSize.x / textureSize.y;
                            imageSize.y = legacySize.y;
                        }
                    }

                    width = imageSize.x;
                    height = imageSize.y;
                    // In legacy mode the position is the size times a fixed normalized anchor, so
                    // the offset grows with the image.
                    x = width * HitPointUpgradeDefaults.RectLayerBase.LegacyNormalizedAnchor.x;
                    y = height * HitPointUpgradeDefaults.RectLayerBase.LegacyNormalizedAnchor.y;
                }

                _imageRectTransform.sizeDelta = new Vector2(width, height);
                _imageRectTransform.anchoredPosition = new Vector2(x, y);
                _collider.size = new Vector3(width, height, _collider.size.z);
                _collider.center = new Vector3(width / 2, height / 2, _colliderDefaultCenter);

                // Image layers that anchor target lines, and text layers following this legacy
                // image, react to this notification.
                _rectTransformChanged.OnNext();
            }

            /// <summary>
            /// Releases the previous sprite or video before loading, so only one media source is
            /// held at a time. FileId must be non-null here; the constructor fills defaults and
            /// ApplyMediaSettings turns an explicit null into Guid.Empty.
            /// </summary>
            void RefreshBackground()
            {
                _isImageReady = false;

                _textureHandle?.Dispose();
                _videoHandle?.Dispose();

                _textureHandle = null;
                _videoHandle = null;

                var fileId = _cachedMediaSettings.FileId.Value;
                var entry = _assetManager.FindEntry(fileId);

                // A missing entry or an empty key shows the default background synchronously,
                // which sets the image ready again.
                if (entry == null || entry.Key == Guid.Empty)
                {
                    OnContentChanged(GetDefaultBackground());
                    return;
                }

                switch (entry.FileType)
                {
                    // Webm files play through a video handle whose prepared event switches the
                    // display to the raw image; any other type loads as a sprite.
                    case MtFileTypes.Webm:
                        _videoHandle = _videoPlayerManager.GetVideoPlayer(fileId, null, _imageGameObject, _cachedMediaSettings);
                        _videoHandle.IsPrepared.Subscribe(OnVideoPlayerPrepared).AddTo(_videoHandle);
                        break;
                    default:
                        _textureHandle = _assetManager.Load<Sprite>(fileId);
                        _textureHandle.LoadContentStream.Subscribe(OnContentChanged).AddTo(_textureHandle);
                        break;
                }
            }

            /// <summary>
            /// A null sprite falls back to the default background. The sprite element is switched
            /// on and the raw image off, and the image counts as ready only while its element still
            /// exists. The rect and the owner are both marked dirty so size and visibility update.
            /// </summary>
            void OnContentChanged(Sprite sprite)
            {
                if (sprite == null)
                {
                    sprite = GetDefaultBackground();
                }

                _imageSprite = sprite;
                _isRectDirty = true;

                if (!_imageElement.IsDestroyed())
                {
                    _imageElement.Sprite = _imageSprite;
                    _imageElement.enabled = true;
                    _rawImageElement.enabled = false;

                    _isImageReady = true;
                }
                else
                {
                    _isImageReady = false;
                }

                _owner.MarkAsDirty();
            }

            void OnVideoPlayerPrepared(bool isPrepared)
            {
                // Ignores not-yet-prepared events and events arriving after the handle was
                // released.
                if (!isPrepared || _videoHandle == null)
                {
                    return;
                }

                _videoHandle.Mute(_cachedMediaSettings?.Mute ?? MediaSettings.Defaults.Mute);
                _rawImageElement.Texture = _videoHandle.VideoTexture;

                // Switches display from the sprite element to the raw image and drops the sprite,
                // so legacy sizing then uses the video texture's size.
                _rawImageElement.enabled = true;
                _imageElement.enabled = false;
                _imageSprite = null;

                if (_owner.Enabled && _owner.IsVisible && _isVisible)
                {
                    _videoHandle.Play();
                }
                else
                {
                    _videoHandle.Pause();
                }

                _isImageReady = true;
                _isRectDirty = true;
                _owner.MarkAsDirty();
            }

            void OnMgMouseEnter(IMgPointerEnterArgs args)
            {
                // Hover darkening applies only while the owner is interactive; exit always
                // restores the normal color.
                if (!_owner.Interactive)
                {
                    return;
                }

                _imageElement.Color = _hoverColor;
                _rawImageElement.Color = _hoverColor;
            }

            void OnMgMouseExit(IMgPointerExitArgs args)
            {
                _imageElement.Color = _imageColor;
                _rawImageElement.Color = _imageColor;
            }

            void OnMgMouseClicked(IMgPointerClickArgs args)
            {
                _clickedStream.OnNext(args);
            }

            /// <summary>
            /// The hex sprite when flagged, otherwise the rectangle sprite.
            /// </summary>
            Sprite GetDefaultBackground()
            {
                if (_isDefaultHexBackground)
                {
                    return _settings.HexSprite;
                }

                return _settings.RectangleSprite;
            }

            [Serializable]
            public class Settings
            {
                public GameObject Prefab;
                public Sprite HexSprite;
                public Sprite RectangleSprite;
                public ColorBlock DefaultColorBlock;
                public ColorBlock NonInteractableColorBlock;
                public Material NoZTestMaterial;
                /// <summary>
                /// Passed to ColorUtil.MakeDarker to derive the hover color.
                /// </summary>
                public float HoverDarkenAmount = 0.5f;
            }

            /// <summary>
            /// Zenject factory; the parent transform and owning view are the constructor's runtime
            /// arguments.
            /// </summary>
            public class Factory : PlaceholderFactory<Transform, HitPointView, ImageLayerView>
            {
            }
        }

        /// <summary>
        /// Draws a two-point line from a scene object to a point on an image or text layer of the
        /// same hit point, and shows it only while the layer and the owner are enabled and visible.
        /// </summary>
        public class TargetLineLayerView : ILayerView
        {
            public Guid LayerId => _layerId;
            public bool IsVisible => _isVisible;
            public int LayerOrder => _layerOrder;
            public float LineStartWidth => _lineStartWidth;
            public float LineEndWidth => _lineEndWidth;
            public Color LineColor => _lineColor;
            public Pid? TargetObjectId => _targetObject?.Id;
            public Transform Transform => _lineRenderTransform;
            public string LayerName { get; private set; }
            public Guid? AnchorLayer => _anchoredLayerId;
            public Vector2? LineAnchor => _lineAnchor;

            readonly SceneManager _sceneManager;
            readonly ModelManager _modelManager;
            readonly Settings _settings;
            readonly Transform _root;
            readonly HitPointView _owner;

            /// <summary>
            /// Holds the subscription to the anchored layer's rect changes, replaced when the
            /// anchor is re-resolved or changed.
            /// </summary>
            readonly DisposeGroup _anchoredLayerSubscriptions = new DisposeGroup();

            GameObject _lineRendererGameObject;
            Transform _lineRenderTransform;
            LineRenderer _lineRenderer;
            Guid _layerId;
            bool _isVisible;
            int _layerOrder;
            Guid? _anchoredLayerId;
            float _lineStartWidth;
            float _lineEndWidth;
            Color _lineColor;
            Vector2? _lineAnchor;
            ILayerView _anchoredLayerView;
            SceneObjectView _targetObject;
            bool _cachedOwnerEnabled;
            bool _cachedOwnerVisible;
            /// <summary>
            /// Visibility is applied in LateTick from cached owner flags, so a change made through
            /// ApplyData shows on the next tick.
            /// </summary>
            bool _isVisiblityDirty;
            bool _isAnchorDirty;

            public TargetLineLayerView(IInstantiator instantiator, SceneManager sceneManager, ModelManager modelManager, Settings settings, Transform root, HitPointView owner)
            {
                _sceneManager = sceneManager;
                _modelManager = modelManager;
                _settings = settings;
                _root = root;
                _owner = owner;

                // The line object sits under the spawn root, and with world space off its
                // positions are in that root's local space.
                _lineRendererGameObject = instantiator.InstantiatePrefab(_settings.Prefab, _root);
                _lineRenderTransform = _lineRendererGameObject.transform;
                _lineRenderer = _lineRendererGameObject.GetComponent<LineRenderer>();

                _lineRenderer.useWorldSpace = false;
            }

            public void Dispose()
            {
                _anchoredLayerSubscriptions.Flush();

                if (_lineRendererGameObject != null)
                {
                    Object.Destroy(_lineRendererGameObject);
                    _lineRendererGameObject = null;
                    _lineRenderTransform = null;
                    _lineRenderer = null;
                }
            }

            /// <summary>
            /// The anchor layer is looked up each frame until found, since it may be created later
            /// than this layer. Only text and image layers get a rect-change subscription. An
            /// anchor id naming another target-line layer is still stored, and
            /// RefreshLineRendererPosition then throws NotImplementedException.
            /// </summary>
            public void LateTick()
            {
                if (_anchoredLayerId != null && _anchoredLayerView == null &&
                    _owner.LayerViews.TryGetValue(_anchoredLayerId.Value, out var anchorLayerView))
                {
                    _anchoredLayerView = anchorLayerView;
                    _anchoredLayerSubscriptions.Flush();

                    if (_anchoredLayerView is TextLayerView textLayerView)
                    {
                        textLayerView.RectTransformChanged.
                            Subscribe(_ => _isAnchorDirty = true)
                            .AddTo(_anchoredLayerSubscriptions);
                    }
                    else if (_anchoredLayerView is ImageLayerView imageLayerView)
                    {
                        imageLayerView.RectTransformChanged
                            .Subscribe(_ => _isAnchorDirty = true)
                            .AddTo(_anchoredLayerSubscriptions);
                    }

                    _isAnchorDirty = true;
                }

                if (_isAnchorDirty)
                {
                    _isAnchorDirty = false;
                    RefreshLineRendererPosition();
                }
                else if (_targetObject != null && _anchoredLayerView != null && _lineAnchor != null)
                {
                    // Keep the first vertex of the line renderer on the target object in case it moves.
                    _lineRenderer.SetPosition(0, _targetObject.Position / _modelManager.Scale);
                }

                // Cached flags are updated on change and then read by
                // RefreshLineRendererVisiblity.
                if (_owner.Enabled != _cachedOwnerEnabled)
                {
                    _cachedOwnerEnabled = _owner.Enabled;
                    _isVisiblityDirty = true;
                }

                if (_owner.IsVisible != _cachedOwnerVisible)
                {
                    _cachedOwnerVisible = _owner.IsVisible;
                    _isVisiblityDirty = true;
                }

                if (_isVisiblityDirty)
                {
                    _isVisiblityDirty = false;
                    RefreshLineRendererVisiblity();
                }
            }

            /// <summary>
            /// A full apply requires the layer id to be unset or unchanged and fills missing fields
            /// with defaults, including layer order 2. The line color falls back from the data to
            /// the state's label line color and then to the default.
            /// </summary>
            public void ApplyData(HitPointTargetLineLayerChangeData data, StateData state, bool applyFull)
            {
                if (applyFull)
                {
                    Assert.That(_layerId == default || _layerId == data.LayerId);
                    _layerId = data.LayerId;
                    ApplyName(data.LayerName ?? "Target Line");
                    ApplyIsVisible(data.IsVisible ?? true);
                    ApplyLayerOrder(data.LayerOrder ?? 2);
                    ApplyAnchorLayer(data.AnchorLayer ?? HitPointUpgradeDefaults.TargetLineLayer.AnchorLayer);
                    ApplyLineStartWidth(data.LineStartWidth ?? HitPointDefaults.TargetLineLayer.LineStartWidth);
                    ApplyLineEndWidth(data.LineEndWidth ?? HitPointDefaults.TargetLineLayer.LineEndWidth);
                    ApplyLineColor(data.LineColor ?? state?.LabelLineColor ?? HitPointDefaults.TargetLineLayer.LineColor);
                    ApplyLineAnchor(data.LineAnchor ?? HitPointDefaults.TargetLineLayer.LineAnchor);
                    ApplyTargetObjectId(data.TargetObjectId ?? HitPointDefaults.TargetLineLayer.TargetObjectId);
                }
                else
                {
                    // Partial updates must target the same layer id and apply only non-null
                    // fields.
                    Assert.IsEqual(_layerId, data.LayerId);
                    if (data.LayerName != null)
                    {
                        ApplyName(data.LayerName);
                    }

                    if (data.IsVisible != null)
                    {
                        ApplyIsVisible(data.IsVisible.Value);
                    }

                    if (data.LayerOrder != null)
                    {
                        ApplyLayerOrder(data.LayerOrder.Value);
                    }

                    // An anchor layer can be replaced this way but not cleared, because a null
                    // value is skipped.
                    if (data.AnchorLayer != null)
                    {
                        ApplyAnchorLayer(data.AnchorLayer);
                    }

                    if (data.LineStartWidth != null)
                    {
                        ApplyLineStartWidth(data.LineStartWidth.Value);
                    }

                    if (data.LineEndWidth != null)
                    {
                        ApplyLineEndWidth(data.LineEndWidth.Value);
                    }

                    if (data.LineColor != null)
                    {
                        ApplyLineColor(data.LineColor.Value);
                    }

                    if (data.LineAnchor != null)
                    {
                        ApplyLineAnchor(data.LineAnchor.Value);
                    }

                    if (data.TargetObjectId != null)
                    {
                        ApplyTargetObjectId(data.TargetObjectId.Value);
                    }
                }
            }

            void ApplyName(string name)
            {
                LayerName = name;
                _lineRenderer.name = "Target Line layer - '" + name + "'";
            }

            void ApplyIsVisible(bool isVisible)
            {
                _isVisible = isVisible;
                _isVisiblityDirty = true;
            }

            void ApplyLayerOrder(int layerOrder)
            {
                _layerOrder = layerOrder;
            }

            void ApplyAnchorLayer(Guid? anchorLayer)
            {
                if (_anchoredLayerId != anchorLayer)
                {
                    _anchoredLayerView = null;
                    _anchoredLayerSubscriptions.Flush();
                }

                _anchoredLayerId = anchorLayer;
                _isAnchorDirty = true;
            }

            void ApplyLineStartWidth(float lineStartWidth)
            {
                _lineStartWidth = lineStartWidth;
                // Width is scaled like the canvas; for example, a start width of 2 becomes 0.002.
                _lineRenderer.startWidth = _lineStartWidth * _scaleMultiplier;
            }

            void ApplyLineEndWidth(float lineEndWidth)
            {
                _lineEndWidth = lineEndWidth;
                _lineRenderer.endWidth = _lineEndWidth * _scaleMultiplier;
            }

            /// <summary>
            /// The scene object view is looked up once here and then read every tick for its
            /// position.
            /// </summary>
            void ApplyTargetObjectId(Pid? targetObjectId)
            {
                if (targetObjectId != null)
                {
                    _targetObject = _sceneManager.GetSceneObjectView(targetObjectId.Value);
                }
                else
                {
                    _targetObject = null;
                }
                // Forces a full position rebuild on the next tick, which also clears the line when
                // the target is null.
                _isAnchorDirty = true;
            }

            void ApplyLineColor(Color lineColor)
            {
                _lineColor = lineColor;
                _lineRenderer.startColor = _lineColor;
                _lineRenderer.endColor = _lineColor;
            }

            void ApplyLineAnchor(Vector2 lineAnchor)
            {
                _lineAnchor = lineAnchor;
                _isAnchorDirty = true;
            }

            public void SetLineRendererTag(string tag)
            {
                _lineRenderer.gameObject.tag = tag;
            }

            public void RefreshRenderOnTop()
            {
                // Switches between the two label-line materials according to the owner's
                // render-on-top setting.
                _lineRenderer.material = _owner.RenderOnTop ? _settings.LabelLineNoZTestMaterial : _settings.LabelLineMaterial;
            }

            public void RefreshInteractive()
            {
            }

            void RefreshLineRendererPosition()
            {
                // A missing target, anchor view or anchor point empties the line instead of
                // leaving stale vertices.
                if (_targetObject == null || _anchoredLayerView == null || _lineAnchor == null)
                {
                    _lineRenderer.positionCount = 0;
                    return;
                }

                /* !!! Important - we assume that the LineRenderer component is being used in non-world space !!! */

                // Here we transform the line anchor point (-0.5 to 0.5, -0.5 to 0.5) into world space then back into the scale of the model
                // The scale of the model world is locally scaled on the player prefab to be necessary accurately scaled to the model that was "hit"
                // Since LineRenderer's do not use scale we have to do this fix manually

                RectTransform anchorRect = null;
                if (_anchoredLayerView is TextLayerView textLayerView)
                {
                    anchorRect = textLayerView.RectTransform;
                }
                else if (_anchoredLayerView is ImageLayerView imageLayerView)
                {
                    anchorRect = imageLayerView.RectTransform;
                }
                else
                {
                    throw new NotImplementedException($"'{_anchoredLayerView.GetType()}' requires anchoring handling");
                }

                var anchorWorldPosition = anchorRect.GetWorldPositionFromNormalizedRectPosition(_lineAnchor.Value.x, _lineAnchor.Value.y);

                _lineRenderer.positionCount = 2;
                // Worked example: a target at world (2,0,4) with a model scale of 2 gives a first
                // vertex at (1,0,2).
                var firstVertexPosition = (_targetObject.Position / _modelManager.Scale);
                var lastVertexPosition = anchorWorldPosition / _modelManager.Scale;
                _lineRenderer.SetPositions(new[] { firstVertexPosition, lastVertexPosition });
            }

            void RefreshLineRendererVisiblity()
            {
                // Uses the cached owner flags, which LateTick refreshes just before calling this.
                _lineRenderer.gameObject.SetActive(_isVisible && _cachedOwnerEnabled && _cachedOwnerVisible);
            }

            [Serializable]
            public class Settings
            {
                public GameObject Prefab;
                public Material LabelLineMaterial;
                public Material LabelLineNoZTestMaterial;
            }

            public class Factory : PlaceholderFactory<Transform, HitPointView, TargetLineLayerView>
            {
            }
        }

        public partial class TextLayerView : DisposableCollectorBase, ILayerView, IActionableLayerView
        {
            public Guid LayerId => _layerId;
            public bool IsVisible => _isVisible;
            public int LayerOrder => _layerOrder;
            public ActionData.ActionTypes ActionType => _actionType;
            public string Text => _text;
            public TextAnchor TextAnchor => _textAnchor;
            public HorizontalWrapMode HorizontalWrapMode => _horizontalWrapMode;
            public VerticalWrapMode VerticalWrapMode => _verticalWrapMode;
            public IObservableRx<IMgPointerClickArgs> ClickedStream => _clickedStream;
            public RectTransform RectTransform => _textRectTransform;
            public Transform Transform => _textRectTransform;

            public IObservableRx<Unit> RectTransformChanged => _rectTransformChanged;

            public bool InteractableOverride
            {
                get { return _interactableOverride; }
                set { _interactableOverride = value; RefreshCollider(); }
            }

            readonly Settings _settings;
            readonly Transform _parent;
            readonly HitPointView _owner;

            readonly Subject<IMgPointerClickArgs> _clickedStream = new Subject<IMgPointerClickArgs>();
            readonly Subject<Unit> _rectTransformChanged = new Subject<Unit>();
            /// <summary>
            /// Holds the subscription to the legacy image layer's rect changes; it is flushed at
            /// the start of each RefreshRect so only one exists.
            /// </summary>
            readonly DisposeGroup _rectDisposables = new DisposeGroup();

            GameObject _textGameObject;
            RectTransform _textRectTransform;
            IMgText _textElement;
            IMgButton _buttonElement;

            Guid _layerId;
            bool _isVisible;
            int _layerOrder;
            ActionData.ActionTypes _actionType;
            Color _textColor;
            string _text;
            TextAnchor _textAnchor;
            HorizontalWrapMode _horizontalWrapMode;
            VerticalWrapMode _verticalWrapMode;
            BoxCollider _collider;

            float? _width;
            float? _height;
            float? _x;
            float? _y;

            bool _isRectDirty;
            bool _interactableOverride;

            /// <summary>
            /// The hover state is kept so a color change during hover keeps the darker shade.
            /// </summary>
            bool _isHovered;
            Color _hoveredTextColor;

            /// <summary>
            /// Instantiates the text prefab under the canvas, caches its components and ties
            /// pointer events to this collector's lifetime.
            /// </summary>
            public TextLayerView(IInstantiator instantiator, Settings settings, Transform parent, HitPointView owner)
            {
                _settings = settings;
                _parent = parent;
                _owner = owner;

                _textGameObject = instantiator.InstantiatePrefab(_settings.Prefab, _parent);
                _textRectTransform = _textGameObject.GetComponent<RectTransform>();
                _textElement = _textGameObject.GetComponentInChildren<IMgText>();
                _buttonElement = _textGameObject.GetComponent<IMgButton>();
                _collider = _textGameObject.GetComponent<BoxCollider>();

                _buttonElement.Events.PointerEnter.Subscribe(OnMgMouseEnter).AddTo(this);
                _buttonElement.Events.PointerExit.Subscribe(OnMgMouseExit).AddTo(this);
                _buttonElement.Events.PointerClick.Subscribe(OnMgMouseClicked).AddTo(this);
                _buttonElement.colors = _settings.DefaultColorBlock;
            }

            /// <summary>
            /// base.Dispose ends the pointer subscriptions and the owner's click forwarding before
            /// the object is destroyed.
            /// </summary>
            public override void Dispose()
            {
                base.Dispose();

                if (_textGameObject != null)
                {
                    Object.Destroy(_textGameObject);
                    _textGameObject = null;
                    _textRectTransform = null;
                }
            }

            public void LateTick()
            {
                if (_isRectDirty)
                {
                    _isRectDirty = false;
                    RefreshRect();
                }
            }

            void ApplyName(string name)
            {
                LayerName = name;
                _textGameObject.name = "Text layer - '" + name + "'";
            }

            void ApplyIsVisible(bool isVisible)
            {
                _isVisible = isVisible;
                _textGameObject.SetActive(_isVisible);
            }

            void ApplyLayerOrder(int layerOrder)
            {
                _layerOrder = layerOrder;
            }

            void ApplyRect(float? width, float? height, float? x, float? y)
            {
                _width = width ?? _width;
                _height = height ?? _height;
                _x = x ?? _x;
                _y = y ?? _y;
                _isRectDirty = true;
            }

            /// <summary>
            /// New text changes the preferred size, so the rect is recomputed on the next tick.
            /// </summary>
            void ApplyText(string text)
            {
                _text = text;
                _textElement.Text = _text;
                _isRectDirty = true;
            }

            void ApplyColor(Color color)
            {
                _textColor = color;
                _hoveredTextColor = ColorUtil.MakeDarker(_textColor, _settings.HoverDarkenAmount);
                RefreshTextColor();
            }

            void ApplyFontSize(int fontSize)
            {
                _textElement.FontSize = fontSize;
                _isRectDirty = true;
            }

            void ApplyTextAnchor(TextAnchor textAnchor)
            {
                _textAnchor = textAnchor;
                _textElement.Alignment = _textAnchor;
            }

            void ApplyHorizontalWrapMode(HorizontalWrapMode horizontalWrapMode)
            {
                _horizontalWrapMode = horizontalWrapMode;
                _textElement.HorizontalOverflow = _horizontalWrapMode;
                _isRectDirty = true;
            }

            void ApplyVerticalWrapMode(VerticalWrapMode verticalWrapMode)
            {
                _verticalWrapMode = verticalWrapMode;
                _textElement.VerticalOverflow = _verticalWrapMode;
                _isRectDirty = true;
            }

            void ApplyAutoScaleText(bool autoScaleText)
            {
                _textElement.ResizeTextForBestFit = autoScaleText;
            }

            void ApplyActionType(ActionData.ActionTypes actionType)
            {
                _actionType = actionType;
                RefreshCollider();
            }

            public void RefreshInteractive()
            {
                _buttonElement.colors = _owner.Interactive ?
                    _settings.DefaultColorBlock :
                    _settings.NonInteractableColorBlock;
            }

            public void RefreshRenderOnTop()
            {
                _textElement.material = _owner.RenderOnTop ? _settings.NoZTestMaterial : null;
            }

            public void SetHierarchyPosition(int position)
            {
                _textRectTransform.SetSiblingIndex(position);
                _collider.size = new Vector3(_collider.size.x, _collider.size.y, _colliderDefaultSize + position * _colliderSizeIncrement);
            }

            /// <summary>
            /// In explicit mode the defaults and overflow results are written back into the fields,
            /// so each refresh starts from the previous result. Without rect values the text
            /// follows the default image layer while that layer uses legacy sizing, and otherwise
            /// uses 760x163 at the default position.
            /// </summary>
            void RefreshRect()
            {
                _rectDisposables.Flush();

                float width, height, x, y;
                if (_width != null || _height != null || _x != null || _y != null)
                {
                    _width = _width ?? 760f;
                    _height = _height ?? 163f;
                    _x = _x ?? HitPointUpgradeDefaults.RectLayerBase.X;
                    _y = _y ?? HitPointUpgradeDefaults.RectLayerBase.Y;

                    // Gives the rect an initial size while it is still zero, before the preferred
                    // size is read below.
                    if (_textRectTransform.sizeDelta == default)
                    {
                        _textRectTransform.sizeDelta = new Vector2(_width.Value, _height.Value);
                    }

                    if (_horizontalWrapMode == HorizontalWrapMode.Overflow)
                    {
                        var preferredWidth = _textElement.PreferredWidth;
                        var definedWidth = _width.Value;
                        var deltaWidth = preferredWidth - definedWidth;
                        _textAnchor.GetHorizontalAlignment(out var isLeft, out var isCenter, out var isRight);

                        // Horizontal example: a defined width of 760 with a preferred width of 900
                        // gives a delta of 140. Left alignment keeps x, center alignment moves x
                        // by 70, right alignment moves x by 140, and the width becomes 900.
                        width = preferredWidth;
                        _width = width;

                        if (isLeft)
                        {
                            x = _x.Value;
                        }
                        else if (isCenter)
                        {
                            x = _x.Value - deltaWidth / 2;
                            _x = x;
                        }
                        else if (isRight)
                        {
                            x = _x.Value - deltaWidth;
                            _x = x;
                        }
                        else
                        {
                            throw new InvalidOperationException("Must have at least one horizontal allignment");
                        }
                    }
                    else
                    {
                        x = _x.Value;
                        width = _width.Value;
                    }

                    if (_verticalWrapMode == VerticalWrapMode.Overflow)
                    {
                        var preferredHeight = _textElement.PreferredHeight;
                        var definedHeight = _height.Value;
                        var deltaHeight = preferredHeight - definedHeight;
                        _textAnchor.GetVerticalAlignment(out var isTop, out var isMiddle, out var isBottom);

                        // The height becomes the preferred height. For example, a defined 163 with
                        // a preferred 200 gives a delta of 37, and y moves by 18.5 for middle
                        // alignment or by 37 for bottom alignment.
                        height = _height.Value + deltaHeight;
                        _height = height;

                        if (isTop)
                        {
                            y = _y.Value;
                        }
                        else if (isMiddle)
                        {
                            y = _y.Value - deltaHeight / 2;
                            _y = y;
                        }
                        else if (isBottom)
                        {
                            y = _y.Value - deltaHeight;
                            _y = y;
                        }
                        else
                        {
                            throw new InvalidOperationException("Must have at least one vertical allignment");
                        }
                    }
                    else
                    {
                        height = _height.Value;
                        y = _y.Value;
                    }
                }
                else
                {
                    // Copies the legacy image layer's rect and re-lays out whenever that rect
                    // changes, keeping the default text over the default image.
                    if (_owner.LayerViews.TryGetValue(HitPointUpgradeDefaults.ImageLayer.LayerId, out var imageLayerView) &&
                        imageLayerView is ImageLayerView leagcyImageLayerView && leagcyImageLayerView.IsLegacySizing)
                    {
                        width = leagcyImageLayerView.RectTransform.sizeDelta.x;
                        height = leagcyImageLayerView.RectTransform.sizeDelta.y;
                        x = leagcyImageLayerView.RectTransform.anchoredPosition.x;
                        y = leagcyImageLayerView.RectTransform.anchoredPosition.y;

                        leagcyImageLayerView.RectTransformChanged
                            .Subscribe(_ => _isRectDirty = true)
                            .AddTo(_rectDisposables);
                    }
                    else
                    {
                        width = 760f;
                        height = 163f;
                        x = HitPointUpgradeDefaults.RectLayerBase.X;
                        y = HitPointUpgradeDefaults.RectLayerBase.Y;
                    }
                }

                _textRectTransform.sizeDelta = new Vector2(width, height);
                _textRectTransform.anchoredPosition = new Vector2(x, y);
                _collider.size = new Vector3(width, height, _collider.size.z);
                _collider.center = new Vector3(width / 2, height / 2, _colliderDefaultCenter);

                // Image layers that fit to this text and target lines anchored to it mark
                // themselves dirty on this notification.
                _rectTransformChanged.OnNext();
            }

            /// <summary>
            /// Same rule as the image layer: an action, owner hover permission or the override
            /// keeps the collider on.
            /// </summary>
            void RefreshCollider()
            {
                _collider.enabled = _actionType != ActionData.ActionTypes.None || _owner.CanHover || _interactableOverride;
            }

            void RefreshTextColor()
            {
                if (_isHovered)
                {
                    _textElement.Color = _hoveredTextColor;
                }
                else
                {
                    _textElement.Color = _textColor;
                }
            }

            /// <summary>
            /// Hovering darkens the text only while the owner is interactive; leaving always
            /// restores it.
            /// </summary>
            void OnMgMouseEnter(IMgPointerEnterArgs args)
            {
                if (!_owner.Interactive)
                {
                    return;
                }

                _isHovered = true;
                RefreshTextColor();
            }

            void OnMgMouseExit(IMgPointerExitArgs args)
            {
                _isHovered = false;
                RefreshTextColor();
            }

            void OnMgMouseClicked(IMgPointerClickArgs args)
            {
                _clickedStream.OnNext(args);
            }

            [Serializable]
            public class Settings
            {
                public GameObject Prefab;
                public ColorBlock DefaultColorBlock;
                public ColorBlock NonInteractableColorBlock;
                public Material NoZTestMaterial;
                public float HoverDarkenAmount = 0.5f;
            }

            public class Factory : PlaceholderFactory<Transform, HitPointView, TextLayerView>
            {
            }
        }

        /// <summary>
        /// Carries the clicked layer's id and view together with the raw pointer event through the
        /// owner's LayerClickedStream.
        /// </summary>
        public struct LayerClickArgs
        {
            public Guid LayerId;
            public IActionableLayerView Layer;
            public IMgPointerClickArgs MgClickArgs;

            public LayerClickArgs(Guid layerId, IActionableLayerView layer, IMgPointerClickArgs clickArgs)
            {
                LayerId = layerId;
                Layer = layer;
                MgClickArgs = clickArgs;
            }
        }

        public interface IActionableLayerView
        {
            IObservableRx<IMgPointerClickArgs> ClickedStream { get; }
            ActionData.ActionTypes ActionType { get; }
            bool Interactable { get; }
        }

        /// <summary>
        /// Contract the owner relies on: LateTick every frame, RefreshInteractive after
        /// SetInteractive, RefreshRenderOnTop after each ApplyData, and Dispose when layers are
        /// rebuilt or the view despawns.
        /// </summary>
        public interface ILayerView : IDisposable
        {
            Guid LayerId { get; }
            string LayerName { get; }
            bool IsVisible { get; }
            int LayerOrder { get; }
            Transform Transform { get; }

            void LateTick();
            void RefreshInteractive();
            void RefreshRenderOnTop();
        }

        /// <summary>
        /// Zenject memory pool; the Pid and root Transform given at spawn reach OnSpawned.
        /// </summary>
        public class Pool : PoolableMemoryPool<Pid, Transform, HitPointView>
        {
        }
    }
}
