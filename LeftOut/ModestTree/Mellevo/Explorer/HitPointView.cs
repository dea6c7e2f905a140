/*
 * A pooled in-scene label: on spawn it builds a UI canvas under the given root, takes a line
 * renderer from a pool and subscribes to its button's mouse streams, and on despawn it releases
 * these along with any loaded background. Callers push partial HitPointChangeData through
 * ApplyData, where only non-null fields change state. Colour changes and hover darkening wait for
 * LateTick behind a dirty flag. LateTick also turns the canvas toward the camera, keeps the line's
 * first point on the target object and starts a background reload when the background file
 * changed. UpdateBackground resolves the file asynchronously and shows either a video or a texture
 * sprite, and a version counter drops superseded loads.
 */
namespace ModestTree.Mellevo.Explorer
{
    using System;
    using ModestTree.Util;
    using UnityEngine;
    using Zenject;
    using Mgui;
    using UnityEngine.Rendering;
    using System.Threading.Tasks;
    using UniRx;
    using System.Collections.Generic;

    /// <summary>
    /// IPoolable lets the Pool below call OnSpawned and OnDespawned around each use of a recycled
    /// instance; LateTick is the per-frame hook from Zenject's ILateTickable.
    /// </summary>
    public class HitPointView : IPoolable<Guid, Transform>, IDisposable, ILateTickable
    {
        /// <summary>
        /// Scales coming from data are multiplied by this factor, e.g. a scale of (2,2,2) becomes
        /// (0.002,0.002,0.002) on the canvas; ResetToDefault applies the same factor to the default
        /// scale.
        /// </summary>
        private const float _scaleMultiplier = 0.001f;

        private readonly VideoPlayerManager _videoPlayerManager;
        private readonly LineRendererPool _lineRendererPool;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly IAssetManager _assetManager;
        private readonly SceneManager _sceneManager;
        private readonly IUiFactory _uiFactory;
        private readonly IMtCamera _mtCamera;
        private readonly Settings _settings;
        /// <summary>
        /// Created once per instance, so subscribers to ClickedStream stay attached across pool
        /// cycles; it is fed by OnMgMouseClicked.
        /// </summary>
        private readonly Subject<MgMouseClickArgs> _hitpointClickedStream = new Subject<MgMouseClickArgs>();

        private UiObjectRegistry _registry;
        private Transform _root;
        private Guid _id;
        private Transform _transform;
        private GameObject _gameObject;
        private LineRenderer _lineRenderer;
        private Transform _targetTransform;
        private Sprite _backgroundSprite;
        private MgCanvas _canvas;
        private MgText _textElement;
        private MgImage _imageElement;
        private MgButton _buttonElement;
        private MgRawImage _rawImageElement;
        /// <summary>
        /// Canvas size captured at spawn before any background resize; ResizeCanvasResolution fits
        /// each background into this box.
        /// </summary>
        private Vector2 _originalCanvasSize;
        private BoxCollider _canvasCollider;
        private bool _isVr;
        /// <summary>
        /// Last requested visibility; Show restores it and Hide leaves it unchanged.
        /// </summary>
        private bool _enabled;
        /// <summary>
        /// Set by ApplyData, MakeDirty and hover changes, and cleared by LateTick when it
        /// recomputes colours.
        /// </summary>
        private bool _isDirty;
        private bool _faceCamera;
        private bool _isMouseOver;
        private bool _renderOnTop;
        private bool _relativeToTarget;
        private bool _displayBackground;
        /// <summary>
        /// Set when a different background file id arrives; LateTick or SyncImmediate turns it into
        /// one UpdateBackground call.
        /// </summary>
        private bool _backgroundChanged;
        /// <summary>
        /// A null override means LateTick uses the scene manager's label colour instead.
        /// </summary>
        private Color? _backgroundColor;
        private Color? _textColor;
        private Color? _lineColor;
        private Guid _backgroundFileId;
        private SceneObjectView _targetObject;
        private MediaSettings _mediaSettings;
        private FontSettings _fontSettings;
        private ActionData _actionData;
        private CompositeDisposable _subscriptions = new CompositeDisposable();

        private AssetHandle<Texture2D> _textureHandle;
        private VideoPlayerManager.VideoPlayerHandle _videoHandle;
        /// <summary>
        /// Incremented at the start of each UpdateBackground and on despawn; an awaiting load
        /// compares its captured value with this one and gives up if they differ.
        /// </summary>
        private int _backgroundLoadVersion;

        public HitPointView(VideoPlayerManager videoPlayerManager, LineRendererPool lineRendererPool,
            AsyncProcessor asyncProcessor, IAssetManager assetManager, SceneManager sceneManager,
            IUiFactory uiFactory, IMtCamera mtCamera, Settings settings)
        {
            _videoPlayerManager = videoPlayerManager;
            _lineRendererPool = lineRendererPool;
            _asyncProcessor = asyncProcessor;
            _sceneManager = sceneManager;
            _assetManager = assetManager;
            _uiFactory = uiFactory;
            _mtCamera = mtCamera;
            _settings = settings;
        }

        public Guid Id
        {
            get { return _id; }
        }

        /// <summary>
        /// Reads the canvas transform, so this is valid only between OnSpawned and OnDespawned.
        /// </summary>
        public Vector3 Position
        {
            get { return _transform.position; }
        }

        public Quaternion Rotation
        {
            get { return _transform.rotation; }
        }

        public bool FaceCamera
        {
            get { return _faceCamera; }
        }

        public ActionData ActionData
        {
            get { return _actionData; }
        }

        public IObservableRx<MgMouseClickArgs> ClickedStream
        {
            get { return _hitpointClickedStream; }
        }

        /// <summary>
        /// Exposed as a collection so callers can add their own disposables; these are cleared with
        /// the button subscriptions on the next spawn or despawn.
        /// </summary>
        public ICollection<IDisposable> Subscriptions
        {
            get { return _subscriptions; }
        }

        public void Dispose()
        {
            // Only the subscription container is released here; the canvas, line renderer and
            // asset handles are released in OnDespawned.
            _subscriptions.Dispose();
        }

        /// <summary>
        /// The registry, canvas elements and line renderer must all exist before ResetToDefault
        /// runs, because it writes to each of them.
        /// </summary>
        public void OnSpawned(Guid id, Transform root)
        {
            // Drops anything subscribed during a previous use of this pooled instance.
            _subscriptions.Clear();

            _root = root;
            _id = id;

            var settings = ProductSceneSettings.GetSceneSettings();
            // Read once per spawn; it picks the facing rule LateTick uses.
            _isVr = settings.Project.IsVrSelected;

            _registry = _uiFactory.Create(_root);

            _canvas = _registry.GetRoot<MgCanvas>();
            _textElement = _registry.Get<MgText>("Text");
            _imageElement = _registry.Get<MgImage>("Image");
            _buttonElement = _registry.Get<MgButton>("Button");
            _rawImageElement = _registry.Get<MgRawImage>("RawImage");

            _originalCanvasSize = _canvas.RectTransform.sizeDelta;
            _canvasCollider = _canvas.GetComponent<BoxCollider>();

            _transform = _canvas.transform;
            _gameObject = _canvas.gameObject;
            _lineRenderer = _lineRendererPool.Spawn();
            // The line becomes a sibling of the canvas under the root rather than its child.
            _lineRenderer.transform.SetParent(_root);

            _buttonElement.MouseEnterStream.
                Subscribe(OnMgMouseEnter).
                AddTo(_subscriptions);

            _buttonElement.MouseExitStream.
                Subscribe(OnMgMouseExit).
                AddTo(_subscriptions);

            _buttonElement.MouseClickStream.
                Subscribe(OnMgMouseClicked).
                AddTo(_subscriptions);

            // Restores default state left over from earlier use and starts a background load for
            // an empty file id.
            ResetToDefault();
        }

        public void OnDespawned()
        {
            // Subscriptions are cleared before the UI is despawned, so no mouse handler runs on a
            // released registry.
            _subscriptions.Clear();
            _uiFactory.Despawn(_registry);
            if (_textureHandle != null)
            {
                _textureHandle.Dispose();
            }

            if (_videoHandle != null)
            {
                _videoHandle.Dispose();
            }

            if (_lineRenderer != null)
            {
                // Cleared before returning to the pool so the next user of this renderer starts
                // with no line.
                _lineRenderer.positionCount = 0;
                _lineRendererPool.Despawn(_lineRenderer);
            }

            if (_backgroundSprite != null)
            {
                // The sprite was built by OnContentChanged from a texture, so this class destroys
                // it; passing true permits destroying an asset object.
                UnityEngine.GameObject.DestroyImmediate(_backgroundSprite, true);
                _backgroundSprite = null;
            }

            if (_gameObject != null)
            {
                GameObject.Destroy(_gameObject);
            }

            _transform = null;
            _gameObject = null;
            _lineRenderer = null;
            // Makes any UpdateBackground still awaiting ResolveEntry return before it creates
            // handles on this despawned view.
            _backgroundLoadVersion++;
            _textureHandle = null;
            _videoHandle = null;
        }

        public void LateTick()
        {
            if (_isDirty)
            {
                _isDirty = false;
                // Colour order: a per-hit-point override wins over the scene label colour, then
                // hovering darkens the result by HoverDarkenAmount (0.5 by default). Both image
                // elements get the same colour because either one may be showing the background.
                var backgroundColor = _sceneManager.LabelBackgroundColor;

                if (_backgroundColor != null)
                {
                    backgroundColor = _backgroundColor.Value;
                }

                if (_isMouseOver)
                {
                    backgroundColor = ColorUtil.MakeDarker(backgroundColor, _settings.HoverDarkenAmount);
                }

                _imageElement.color = backgroundColor;
                _rawImageElement.color = backgroundColor;

                if (_textColor != null)
                {
                    _textElement.color = _textColor.Value;
                }
                else
                {
                    _textElement.color = _sceneManager.LabelTextColor;
                }

                if (_lineColor != null)
                {
                    _lineRenderer.startColor = _lineColor.Value;
                    _lineRenderer.endColor = _lineColor.Value;
                }
                else
                {
                    _lineRenderer.startColor = _sceneManager.LabelLineColor;
                    _lineRenderer.endColor = _sceneManager.LabelLineColor;
                }
            }

            if (_faceCamera)
            {
                if (_isVr)
                {
                    // LookAt aims the forward axis at the camera. Turning 180 degrees about up
                    // then points forward away from the viewer, which matches the non-VR branch,
                    // where forward equals the camera's forward.
                    _transform.LookAt(_mtCamera.Position, Vector3.up);
                    _transform.Rotate(Vector3.up, 180f);
                }
                else
                {
                    // Outside VR the canvas copies the camera's orientation, so it stays parallel
                    // to the view plane instead of aiming at the camera position.
                    _transform.LookAt(_transform.position + _mtCamera.Rotation * Vector3.forward, _mtCamera.Rotation * Vector3.up);
                }
            }

            if (_targetObject != null)
            {
                // Only point 0 follows the target. Point 1 keeps the canvas position set by the
                // last TargetObjectId in ApplyData.
                _lineRenderer.SetPosition(0, _targetObject.Position);
            }

            if (_backgroundChanged)
            {
                // Calling UpdateBackground runs it up to its first await before Process gets the
                // task; the flag is then cleared so the load starts once.
                _asyncProcessor.Process(UpdateBackground());
                _backgroundChanged = false;
            }
        }

        /// <summary>
        /// Forces colours to be recomputed on the next LateTick, e.g. after the scene's label
        /// colours change.
        /// </summary>
        public void MakeDirty()
        {
            _isDirty = true;
        }

        /// <summary>
        /// Reloads the background even when the file id is unchanged, and runs the per-frame update
        /// now instead of waiting for the next frame.
        /// </summary>
        public void SyncImmediate()
        {
            _backgroundChanged = true;
            LateTick();
        }

        public void Show()
        {
            // Uses the stored state rather than true, so a hit point disabled through ApplyData
            // stays hidden.
            _gameObject.SetActive(_enabled);
        }

        public void Hide()
        {
            _gameObject.SetActive(false);
        }

        /// <summary>
        /// Partial update: each null field, or empty Text, keeps its current value. Position,
        /// rotation and scale are local to the root. Colours are only stored here and applied by
        /// LateTick, which the dirty flag set first guarantees.
        /// </summary>
        public void ApplyData(HitPointChangeData data)
        {
            _isDirty = true;

            if (data.Position != null)
            {
                _transform.localPosition = data.Position.Value;
            }

            if (data.Rotation != null)
            {
                _transform.localRotation = data.Rotation.Value;
            }

            if (data.Scale != null)
            {
                _transform.localScale = data.Scale.Value * _scaleMultiplier;
            }

            if (data.Enabled != null)
            {
                _enabled = data.Enabled.Value;
                // Enabled is handled before DisplayLine below, so a DisplayLine in the same data
                // sees the new value.
                _gameObject.SetActive(_enabled);
            }

            if (data.FaceCamera != null)
            {
                _faceCamera = data.FaceCamera.Value;
            }

            if (data.RenderOnTop != null)
            {
                _renderOnTop = data.RenderOnTop.Value;
                UpdateMaterials();
            }

            if (data.RelativeToTarget != null)
            {
                _relativeToTarget = data.RelativeToTarget.Value;
            }

            if (data.DisplayLine != null)
            {
                // The line shows only if it is requested and the hit point is enabled at this
                // moment, e.g. DisplayLine true with Enabled false keeps it hidden.
                _lineRenderer.enabled = data.DisplayLine.Value && _enabled;
            }

            if (data.DisplayText != null)
            {
                _textElement.enabled = data.DisplayText.Value;
            }

            if (data.DisplayBackground != null)
            {
                _displayBackground = data.DisplayBackground.Value;
                // Exactly one image element is shown: the raw image while a video handle exists,
                // the sprite image otherwise.
                _imageElement.enabled = _displayBackground && _videoHandle == null;
                _rawImageElement.enabled = _displayBackground && _videoHandle != null;
            }

            if (data.LineStartWidth != null)
            {
                _lineRenderer.startWidth = data.LineStartWidth.Value;
            }

            if (data.LineEndWidth != null)
            {
                _lineRenderer.endWidth = data.LineEndWidth.Value;
            }

            if (!string.IsNullOrEmpty(data.Text))
            {
                _textElement.text = data.Text;
            }

            if (data.HorizontalWrapMode != null)
            {
                _textElement.horizontalOverflow = data.HorizontalWrapMode.Value;
            }

            if (data.VerticalWrapMode != null)
            {
                _textElement.verticalOverflow = data.VerticalWrapMode.Value;
            }

            if (data.TextAnchor != null)
            {
                _textElement.alignment = data.TextAnchor.Value;
            }

            if (data.TargetObjectId != null)
            {
                // An id that does not resolve sets the target to null, so LateTick stops moving
                // the line and the line keeps its existing points.
                _targetObject = _sceneManager.GetSceneObjectView(data.TargetObjectId.Value);

                if (_targetObject != null)
                {
                    _lineRenderer.positionCount = 2;
                    // Point 0 is the target and point 1 is the canvas world position at this
                    // moment.
                    _lineRenderer.SetPositions(new Vector3[] { _targetObject.Position, _transform.position });
                }
            }

            if (data.BackgroundFileId != null)
            {
                // Repeating the current id does not trigger a reload; only a different id sets the
                // flag.
                if (_backgroundFileId != data.BackgroundFileId.Value)
                {
                    _backgroundFileId = data.BackgroundFileId.Value;
                    _backgroundChanged = true;
                }
            }

            if (data.LineColor != null)
            {
                _lineColor = data.LineColor;
            }

            if (data.TextColor != null)
            {
                _textColor = data.TextColor;
            }

            if (data.BackgroundColor != null)
            {
                _backgroundColor = data.BackgroundColor;
            }

            if (data.MediaSettings != null)
            {
                // Partial media settings are merged into one persistent object. Mute reaches a
                // running video at once, while playback mode takes effect only on the next video
                // load.
                if (_mediaSettings == null)
                {
                    _mediaSettings = new MediaSettings();
                }

                _mediaSettings.Apply(data.MediaSettings);

                if (_videoHandle != null && _mediaSettings.Mute != null)
                {
                    _videoHandle.Mute(_mediaSettings.Mute.Value);
                }
            }

            if (data.FontSettings != null)
            {
                if (_fontSettings == null)
                {
                    _fontSettings = new FontSettings();
                }

                _fontSettings.Apply(data.FontSettings);

                if (_fontSettings.Size != null)
                {
                    // The font size is applied only when the merged settings hold a size.
                    _textElement.fontSize = _fontSettings.Size.Value;
                }
            }

            if (data.FontSettings != null)
            {
                if (_fontSettings == null)
                {
                    _fontSettings = new FontSettings();
                }

                _fontSettings.Apply(data.FontSettings);
            }

            if (data.ActionData != null)
            {
                if (_actionData == null)
                {
                    _actionData = new ActionData();
                }

                // ActionKey is always overwritten, even with null, while the other fields change
                // only when the incoming value is non-null, so earlier values persist.
                _actionData.ActionKey = data.ActionData.ActionKey;

                if (data.ActionData.Label != null)
                {
                    _actionData.Label = data.ActionData.Label;
                }

                if (data.ActionData.Title != null)
                {
                    _actionData.Title = data.ActionData.Title;
                }

                if (data.ActionData.Description != null)
                {
                    _actionData.Description = data.ActionData.Description;
                }

                if (data.ActionData.AnimationName != null)
                {
                    _actionData.AnimationName = data.ActionData.AnimationName;
                }

                if (data.ActionData.FileId != null)
                {
                    _actionData.FileId = data.ActionData.FileId;
                }

                if (data.ActionData.StateId != null)
                {
                    _actionData.StateId = data.ActionData.StateId;
                }

                if (data.ActionData.ActionType != null)
                {
                    _actionData.ActionType = data.ActionData.ActionType;
                }
            }
        }

        /// <summary>
        /// Colours are written from StateData defaults directly. The overrides are cleared, so
        /// later LateTick passes fall back to the scene manager's colours.
        /// </summary>
        public void ResetToDefault()
        {
            _transform.localPosition = HitPointChangeData.Defaults.Position;
            _transform.localRotation = HitPointChangeData.Defaults.Rotation;
            _transform.localScale = HitPointChangeData.Defaults.Scale * _scaleMultiplier;
            _enabled = HitPointChangeData.Defaults.Enabled;
            _faceCamera = HitPointChangeData.Defaults.FaceCamera;
            _renderOnTop = HitPointChangeData.Defaults.RenderOnTop;
            _relativeToTarget = HitPointChangeData.Defaults.RelativeToTarget;
            _lineRenderer.enabled = HitPointChangeData.Defaults.DisplayLine;
            _lineRenderer.startColor = StateData.Defaults.LabelLineColor;
            _lineRenderer.endColor = StateData.Defaults.LabelLineColor;
            _lineRenderer.startWidth = HitPointChangeData.Defaults.LineStartWidth;
            _lineRenderer.endWidth = HitPointChangeData.Defaults.LineEndWidth;
            _lineRenderer.positionCount = 0;
            _backgroundColor = null;
            _textColor = null;
            _lineColor = null;
            _textElement.enabled = HitPointChangeData.Defaults.DisplayText;
            // Placeholder shown until ApplyData supplies non-empty text.
            _textElement.text = "Insert Text";
            _textElement.color = StateData.Defaults.LabelTextColor;
            _textElement.fontSize = HitPointChangeData.Defaults.FontSize;
            _textElement.horizontalOverflow = HitPointChangeData.Defaults.HorizontalWrapMode;
            _textElement.verticalOverflow = HitPointChangeData.Defaults.VerticalWrapMode;
            _textElement.alignment = HitPointChangeData.Defaults.TextAnchor;
            _displayBackground = HitPointChangeData.Defaults.DisplayBackground;
            _imageElement.enabled = _displayBackground;
            _rawImageElement.enabled = false;
            _backgroundFileId = Guid.Empty;
            _targetObject = null;
            _actionData = null;
            _mediaSettings = null;
            _fontSettings = null;
            // Runs after _renderOnTop is reset so that tags and materials match the default.
            UpdateMaterials();
            _asyncProcessor.Process(UpdateBackground());
        }

        private void OnMgMouseEnter(MgMouseEnterArgs args)
        {
            args.Use();
            _isMouseOver = true;
            _isDirty = true;
        }

        private void OnMgMouseExit(MgMouseExitArgs args)
        {
            _isMouseOver = false;
            _isDirty = true;
        }

        private void OnMgMouseClicked(MgMouseClickArgs args)
        {
            // Clicks are forwarded unchanged to ClickedStream subscribers.
            _hitpointClickedStream.OnNext(args);
        }

        /// <summary>
        /// Render-on-top swaps every element to materials without depth testing and tags them
        /// RaycastPriority. Otherwise UI materials are set to null so Unity falls back to each
        /// graphic's default material, and the line gets its normal material.
        /// </summary>
        private void UpdateMaterials()
        {
            if (_renderOnTop)
            {
                SetTag("RaycastPriority");
                _textElement.material = _settings.NoZTestMaterial;
                _imageElement.material = _settings.NoZTestMaterial;
                _rawImageElement.material = _settings.NoZTestMaterial;
                _lineRenderer.material = _settings.LabelLineNoZTestMaterial;
            }
            else
            {
                SetTag("Untagged");
                _textElement.material = null;
                _imageElement.material = null;
                _rawImageElement.material = null;
                _lineRenderer.material = _settings.LabelLineMaterial;
            }
        }

        private async Task UpdateBackground()
        {
            // The captured version identifies this load; a newer call or a despawn during the
            // await makes it stale.
            var loadVersion = ++_backgroundLoadVersion;
            if (_textureHandle != null)
            {
                _textureHandle.Dispose();
            }

            if (_videoHandle != null)
            {
                _videoHandle.Dispose();
            }

            _textureHandle = null;
            _videoHandle = null;

            var entry = await _assetManager.ResolveEntry(_backgroundFileId);
            // A stale load stops here, so only the newest request creates handles or changes the
            // images.
            if (loadVersion != _backgroundLoadVersion)
            {
                return;
            }

            // A missing entry or empty key shows the default sprite.
            if (entry == null || entry.Key == Guid.Empty)
            {
                OnContentChanged(_settings.DefaultSprite);
                return;
            }

            // The resolved key replaces the stored id and is used for the load below.
            _backgroundFileId = entry.Key;

            switch (entry.FileType)
            {
                case MtFileTypes.Mp4:
                    {
                        // With no media settings, video loops unmuted; the picture appears only
                        // once the player reports it is prepared.
                        var playbackMode = _mediaSettings != null && _mediaSettings.PlaybackMode != null ? _mediaSettings.PlaybackMode.Value : MediaSettings.PlaybackModes.Loop;
                        var mute = _mediaSettings != null && _mediaSettings.Mute != null ? _mediaSettings.Mute.Value : false;
                        _videoHandle = _videoPlayerManager.GetVideoPlayer(_backgroundFileId, _gameObject, playbackMode, mute);
                        // Tying the subscription to the handle ends it when the handle is disposed
                        // by a later load or by despawn.
                        _videoHandle.IsPrepared.Subscribe(OnVideoPlayerPrepared).AddTo(_videoHandle);
                        break;
                    }
                default:
                    {
                        // Any other file type loads as a texture; each texture the Content stream
                        // emits builds a new sprite in OnContentChanged.
                        _textureHandle = _assetManager.Load<Texture2D>(_backgroundFileId);
                        _textureHandle.Content.Subscribe(OnContentChanged).AddTo(_textureHandle);
                        break;
                    }
            }
        }

        /// <summary>
        /// The previously built sprite is destroyed before a new one is made. A null texture falls
        /// back to the default sprite, which is never stored in _backgroundSprite and so never
        /// destroyed.
        /// </summary>
        private void OnContentChanged(Texture2D texture)
        {
            if (_backgroundSprite != null)
            {
                UnityEngine.GameObject.DestroyImmediate(_backgroundSprite, true);
                _backgroundSprite = null;
            }

            if (texture == null)
            {
                OnContentChanged(_settings.DefaultSprite);
                return;
            }

            _backgroundSprite = UnityTextureUtil.CreateSpriteFromTexture(texture);
            OnContentChanged(_backgroundSprite);
        }

        /// <summary>
        /// Switches to the sprite image, hides the raw image and resizes the canvas to the sprite's
        /// rect.
        /// </summary>
        private void OnContentChanged(Sprite sprite)
        {
            _imageElement.sprite = sprite;
            _imageElement.enabled = _displayBackground;
            _rawImageElement.enabled = false;
            ResizeCanvasResolution(sprite.textureRect.width, sprite.textureRect.height);
        }

        /// <summary>
        /// Ignores notifications that the player is not ready and callbacks after the handle was
        /// cleared. The video plays only when the hit point is enabled and shows its background;
        /// otherwise it is paused.
        /// </summary>
        private void OnVideoPlayerPrepared(bool isPrepared)
        {
            if (isPrepared && _videoHandle != null)
            {
                if (_enabled && _displayBackground)
                {
                    _videoHandle.Play();
                }
                else
                {
                    _videoHandle.Pause();
                }

                var mute = _mediaSettings != null && _mediaSettings.Mute != null ? _mediaSettings.Mute.Value : MediaSettings.Defaults.Mute;
                _videoHandle.Mute(mute);
                _rawImageElement.texture = _videoHandle.VideoTexture;
                _rawImageElement.enabled = _displayBackground;
                _imageElement.enabled = false;

                ResizeCanvasResolution(_videoHandle.VideoTexture.width, _videoHandle.VideoTexture.height);
            }
        }

        /// <summary>
        /// Keeps the source aspect ratio and fits the longer side to the original canvas size. E.g.
        /// a canvas of 400x300 with a 1920x1080 image gives width 400 and height 400*1080/1920 =
        /// 225. A 1080x1920 image gives height 300 and width 300*1080/1920 = 168.75. Square sources
        /// take the height branch.
        /// </summary>
        private void ResizeCanvasResolution(float width, float heigth)
        {
            var scaledWidth = width;
            var scaledHeigth = heigth;

            if (width > heigth)
            {
                scaledWidth = _originalCanvasSize.x;
                scaledHeigth = scaledWidth * heigth / width;
            }
            else
            {
                scaledHeigth = _originalCanvasSize.y;
                scaledWidth = scaledHeigth * width / heigth;
            }

            _canvas.RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, scaledWidth);
            _canvas.RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, scaledHeigth);
            // The collider follows the new size; its centre y becomes half the height, while x and
            // z are kept.
            _canvasCollider.center = new Vector3(_canvasCollider.center.x, scaledHeigth / 2, _canvasCollider.center.z);
            _canvasCollider.size = new Vector3(scaledWidth, scaledHeigth, _canvasCollider.size.z);
        }

        private void SetTag(string layer)
        {
            // Tags every MgMonoControl under the button, plus the line renderer's object below.
            var children = _buttonElement.GetComponentsInChildren<MgMonoControl>();

            foreach (var child in children)
            {
                child.gameObject.tag = layer;
            }

            _lineRenderer.gameObject.tag = layer;
        }

        /// <summary>
        /// Serializable so Unity can store these values, e.g. set from an installer.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public float HoverDarkenAmount = 0.5f;
            public Sprite DefaultSprite;
            public Material NoZTestMaterial;
            public Material LabelLineMaterial;
            public Material LabelLineNoZTestMaterial;
        }

        /// <summary>
        /// Supplies the line renderers that OnSpawned takes and OnDespawned returns.
        /// </summary>
        public class LineRendererPool : MonoMemoryPool<LineRenderer>
        {
        }

        /// <summary>
        /// Its Spawn(id, root) passes both arguments on to OnSpawned.
        /// </summary>
        public class Pool : PoolableMemoryPool<Guid, Transform, HitPointView>
        {
        }
    }
}
