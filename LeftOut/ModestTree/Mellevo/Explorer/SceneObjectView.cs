/*
 * Mirrors one Unity GameObject in the scene and keeps its transform, renderers, physics and
 * media-driven materials in step with incoming change data. A Zenject factory builds each view
 * with its transform, optional dependants and parent, and Initialize then gathers the object's
 * components, wraps its renderers, adds a kinematic Rigidbody and a disabled physics collider, and
 * resets to defaults. ApplyData merges nullable fields from SceneObjectChangeData into local state
 * and raises dirty flags. Tick and LateTick act on those flags and recurse into the children, and
 * StartTransition switches the whole subtree between model states. Local and global matrices are
 * cached lazily and cleared whenever offsets or poses change.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    // Since each SceneObject represents a Unity GameObject, this class acts partly as an interface, and partly as an
    // aggregator for several components that a SceneObject is likely to use.
    public class SceneObjectView : DisposableCollectorBase, IInitializable, ITickable, ILateTickable
    {
        /// <summary>
        /// Set through IsSelected and published to subscribers through IsSelectedChangedStream.
        /// </summary>
        private readonly ReactiveProperty<bool>
            _isSelected =
                new ReactiveProperty<bool>();

        /// <summary>
        /// Set only by ApplyData when animation data arrives and an animator exists. Tick and
        /// StartTransition drive the animator only while it is true.
        /// </summary>
        private readonly ReactiveProperty<bool> _isAnimationRoot = new ReactiveProperty<bool>();
        /// <summary>
        /// Marks the view whose ExpandData drives expansion. StartTransition runs ExpandRecursivly
        /// from here, and descendants copy _expanding from their parent.
        /// </summary>
        private readonly ReactiveProperty<bool> _isExpandRoot = new ReactiveProperty<bool>();
        /// <summary>
        /// These four expansion parameters are read from the root view by ExpandRecursivly, so on a
        /// descendant they stay at their defaults and are never consulted.
        /// </summary>
        private readonly ReactiveProperty<ExpandData.ExpansionMethods> _expansionMethod = new ReactiveProperty<ExpandData.ExpansionMethods>();
        private readonly ReactiveProperty<float> _expandPercent = new ReactiveProperty<float>();
        private readonly ReactiveProperty<Vector3> _expandPoint = new ReactiveProperty<Vector3>();
        private readonly ReactiveProperty<Vector3> _expandAxisCull = new ReactiveProperty<Vector3>();

        /// <summary>
        /// Exposes selection changes without letting subscribers write the value.
        /// </summary>
        public IObservableRx<bool> IsSelectedChangedStream => _isSelected;

        /// <summary>
        /// These names are resolved through _assetManager.GetShader: the first for the XRay
        /// overlay, the second for Outline, and the third for image and video content.
        /// </summary>
        private const string _xrayShaderName = "MK/XRay/Default";
        private const string _solidColorShaderName = "Standard";
        private const string _imageShaderName = "Unlit/Texture";

        private readonly SceneObjectAnimator.Factory _sceneObjectAnimatorFactory;
        private readonly RendererView.Factory _rendererViewFactory;
        private readonly VideoPlayerManager _videoPlayerManager;
        private readonly ModelExpander _modelExpander;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly IAssetManager _assetManager;
        private readonly IInstantiator _instantiator;
        private readonly SceneManager _sceneManager;
        private readonly Settings _settings;
        /// <summary>
        /// Null for a root view. It is fixed at construction, and Initialize registers this view in
        /// the parent's child list.
        /// </summary>
        private readonly SceneObjectView _parent;
        /// <summary>
        /// Filled by each child's Initialize through AddChild. Tick, LateTick, StartTransition, the
        /// recursive pose updates and the matrix invalidation all walk this list.
        /// </summary>
        private readonly List<SceneObjectView> _children = new List<SceneObjectView>();
        /// <summary>
        /// Holds one view for the object's own renderer and, for an LOD group, one per descendant
        /// renderer. Renderers that are part of a static batch are left out.
        /// </summary>
        private readonly List<RendererView> _rendererViews = new List<RendererView>();
        /// <summary>
        /// May be null. When present, each entry gets its own MgMonoControl in Initialize.
        /// </summary>
        private readonly List<Transform> _dependants;

        private readonly string _name;
        private readonly Pid _id;

        /// <summary>
        /// Cancels the pending asynchronous asset material load. TryUpdateMaterial and Dispose
        /// cancel it and drop it.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        private SceneObjectAnimator _animator;
        private ParticleSystem _particleSystem;
        private MgMonoControl _monoControl;
        private GameObject _gameObject;
        private Transform _transform;
        private Rigidbody _rigidbody;
        private Animation _animation;
        private LODGroup _lodGroup;
        /// <summary>
        /// Taken from the GameObject itself. It is disabled only while EnablePhysics has swapped in
        /// _physicsCollider.
        /// </summary>
        private Collider _sourceCollider;
        /// <summary>
        /// A collider generated from _sourceCollider. It stays disabled except between
        /// EnablePhysics and DisablePhysics, and Dispose destroys it.
        /// </summary>
        private Collider _physicsCollider;
        /// <summary>
        /// Both handles are disposed and replaced on every material rebuild, and each owns the
        /// subscription that reacts to its content.
        /// </summary>
        private AssetHandle<Texture2D> _textureHandle;
        private VideoPlayerManager.VideoPlayerHandle _videoHandle;
        /// <summary>
        /// Captured just before the video handle is disposed in TryUpdateMaterial, so a rebuilt
        /// player can resume from the same time. It is cleared when the file id changes or on
        /// reset.
        /// </summary>
        private double? _videoHandlePlaybackTime;
        /// <summary>
        /// Compared with System.Guid.Empty in TryUpdateMaterial, and only a different id starts the
        /// asset load.
        /// </summary>
        private System.Guid _fileId = System.Guid.Empty;
        private SceneObjectChangeData.OverlayTypes _overlayType = SceneObjectChangeData.OverlayTypes.None;
        /// <summary>
        /// While null, OverlayColor falls back to the scene manager's colour.
        /// </summary>
        private Color? _overlayColor;
        /// <summary>
        /// Used only as _XRayInside by the XRay overlay. ResetToDefault sets it to 0.5.
        /// </summary>
        private float _opacity;

        private bool _isVisible = true;
        private bool _isPhysicsEnabled;
        private bool _isHighlighted;
        private bool _animating;
        private bool _expanding;
        private ActionData _actionData;
        private MediaSettings _mediaSettings;
        private bool _enabled = true;
        /// <summary>
        /// Tracks whether the renderers are currently switched on. Tick compares it with _enabled
        /// and _isVisible so that SetEnabled runs only when the state has to change.
        /// </summary>
        private bool _renderEnabled = true;
        private bool _isHovered;
        private bool _isLasered;
        private bool _transitionRequired;
        /// <summary>
        /// Set when materials must be rebuilt. Tick clears it after rebuilding.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// Set when any collected renderer is statically batched. It blocks material changes and
        /// the creation of a physics collider.
        /// </summary>
        private bool _isStatic;
        /// <summary>
        /// Set when the expansion parameters change. Tick then recomputes the expanded poses of the
        /// whole subtree.
        /// </summary>
        private bool _isExpandDirty;
        /// <summary>
        /// True when the GameObject already had a Rigidbody, so Dispose destroys only a Rigidbody
        /// this view added.
        /// </summary>
        private bool _isRigidbodyOriginal;

        /// <summary>
        /// World positions from the previous and the current Tick. EnablePhysics derives a default
        /// velocity from their difference.
        /// </summary>
        private Vector3 _lastPosition;
        private Vector3 _currentPosition;
        private Vector3 _originalPosition;
        private Bounds _originalBounds;

        /// <summary>
        /// Target pose that Tick applies or lerps toward. It is in world space while expanding and
        /// in local space otherwise.
        /// </summary>
        private Vector3 _desiredPosition;
        private Quaternion _desiredRotation;
        private Vector3 _desiredScale;
        /// <summary>
        /// Pose captured by StartTransition, in the same space as the desired pose, to serve as the
        /// start of the lerp.
        /// </summary>
        private Vector3 _startPosition;
        private Quaternion _startRotation;
        private Vector3 _startScale;
        /// <summary>
        /// Non-null only while a transition is running. Tick adds Time.deltaTime to _currentTime
        /// until the ratio reaches 1.
        /// </summary>
        private float? _transitionTime;
        private float _currentTime;

        /// <summary>
        /// Local pose read once in Initialize. Offsets are composed on top of it, and
        /// ResetToDefault returns to it.
        /// </summary>
        private Vector3 _modelPosition;
        private Quaternion _modelRotation;
        private Vector3 _modelScale;
        /// <summary>
        /// Null while animating or expanding, because the desired pose then comes from the animator
        /// or expander instead.
        /// </summary>
        private Vector3? _offsetPosition;
        private Quaternion? _offsetRotation;
        private Vector3? _offsetScale;

        /// <summary>
        /// _modelMatrix is built once from the model pose. The nullable matrices are lazy caches
        /// filled by GenerateLocalMatrices and GenerateGlobalMatrices.
        /// </summary>
        private Matrix4x4 _modelMatrix;
        private Matrix4x4? _localMatrix;
        private Matrix4x4? _globalMatrix;
        private Matrix4x4? _globalToLocalMatrix;
        private Matrix4x4? _localToOffsetMatrix;

        /// <summary>
        /// False for an object whose only renderers are statically batched, since those renderers
        /// are never wrapped.
        /// </summary>
        public bool HasRenderer => _rendererViews.Count != 0;
        public bool HasGroup => _lodGroup != null;
        public bool HasAnimation => _animation != null;
        public bool TransitionRequired => _transitionRequired;
        public MgMonoControl Control => _monoControl;
        public bool IsPhysicsEnabled => _isPhysicsEnabled;

        public bool Enabled // Used to prevent SceneObjects from rendering regardless of other settings.
        {
            get => _enabled;
            set => _enabled = value;
        }

        public Vector3 Position => _currentPosition;
        public Vector3 OriginalPosition => _originalPosition;
        public Bounds OriginalBounds => _originalBounds;
        /// <summary>
        /// Reads the transform live, unlike Position, which is the world position cached at the end
        /// of the last Tick.
        /// </summary>
        public Quaternion Rotation => _transform.rotation;
        public Vector3 ModelPosition => _modelPosition;
        public Quaternion ModelRotation => _modelRotation;
        public Vector3 ModelScale => _modelScale;

        public Pid Id => _id;
        public string Name => _name;
        public GameObject GameObject => _gameObject;
        public Transform Transform => _transform;
        public LODGroup LodGroup => _lodGroup;
        public SceneObjectAnimator Animator => _animator;
        public ActionData ActionData => _actionData;
        public bool IsHighlighted => _isHighlighted;

        public bool IsHovered
        {
            get => _isHovered;
            set => _isHovered = value;
        }

        public bool IsSelected
        {
            get => _isSelected.Value;
            set => _isSelected.Value = value;
        }

        public bool IsLasered
        {
            get => _isLasered;
            set => _isLasered = value;
        }

        public bool IsVisible => _isVisible;
        public SceneObjectChangeData.OverlayTypes OverlayType => _overlayType;
        public Color OverlayColor => _overlayColor ?? _sceneManager.OverlayColor;
        public SceneObjectView Parent => _parent;
        public IReadOnlyList<SceneObjectView> Children => _children;
        public IReadOnlyList<RendererView> RendererViews => _rendererViews;

        /// <summary>
        /// Always yields the default animation name first, then every state of the Animation
        /// component under a different name. Enumerating reads _animation, so the object needs an
        /// Animation component for the loop to run.
        /// </summary>
        public IEnumerable<string> AnimationNames
        {
            get
            {
                yield return AnimationData.Defaults.AnimationName;

                foreach (AnimationState state in _animation)
                    if (state.name != AnimationData.Defaults.AnimationName) // Avoid double default.
                        yield return state.name;
            }
        }
        
        public IReadOnlyList<Transform> Dependants => _dependants;

        public IReadOnlyReactiveProperty<bool> IsAnimationRoot => _isAnimationRoot;
        public IReadOnlyReactiveProperty<bool> IsExpandRoot => _isExpandRoot;
        public IReadOnlyReactiveProperty<ExpandData.ExpansionMethods> ExpansionMethod => _expansionMethod;
        public IReadOnlyReactiveProperty<float> ExpandPercent => _expandPercent;
        public IReadOnlyReactiveProperty<Vector3> ExpandPoint => _expandPoint;
        public IReadOnlyReactiveProperty<Vector3> ExpandAxisCull => _expandAxisCull;

        /// <summary>
        /// Only stores its dependencies and takes the name from the transform. The components are
        /// read later, in Initialize.
        /// </summary>
        public SceneObjectView(
            SceneObjectAnimator.Factory sceneObjectAnimatorFactory,
            RendererView.Factory rendererViewFactory,
            VideoPlayerManager videoPlayerManager,
            AsyncProcessor asyncProcessor,
            ModelExpander modelExpander,
            MaterialCache materialCache,
            IAssetManager assetManager,
            IInstantiator instantiator,
            SceneManager sceneManager,
            Settings settings,
            Transform transform,
            List<Transform> dependants,
            SceneObjectView parent,
            Pid id
        )
        {
            _sceneObjectAnimatorFactory = sceneObjectAnimatorFactory;
            _rendererViewFactory = rendererViewFactory;
            _videoPlayerManager = videoPlayerManager;
            _asyncProcessor = asyncProcessor;
            _modelExpander = modelExpander;
            _assetManager = assetManager;
            _instantiator = instantiator;
            _sceneManager = sceneManager;
            _settings = settings;
            _transform = transform;
            _dependants = dependants;
            _parent = parent;
            _name = _transform.name;
            _id = id;
        }

        public void Initialize() // Requests data from the Unity GameObject it is linked to. Order of requests important.
        {
            // Registering here lets the parent's Tick, LateTick and StartTransition reach this
            // view.
            _parent?.AddChild(this);
            _gameObject = _transform.gameObject;
            _currentPosition = _transform.position;
            _originalPosition = _transform.position;
            _modelPosition = _transform.localPosition;
            _modelRotation = _transform.localRotation;
            _modelScale = _transform.localScale;
            // Built once, so later offsets compose onto the pose the object had at start-up.
            _modelMatrix = Matrix4x4.TRS(_modelPosition, _modelRotation, _modelScale);

            // MainTag points back to this view from the added component.
            _monoControl = _instantiator.InstantiateComponent<MgMonoControl>(_gameObject);
            _monoControl.MainTag = this;

            _particleSystem = _gameObject.GetComponent<ParticleSystem>();
            _sourceCollider = _gameObject.GetComponent<Collider>();
            _animation = _gameObject.GetComponent<Animation>();
            _lodGroup = _gameObject.GetComponent<LODGroup>();
            _rigidbody = _gameObject.GetComponent<Rigidbody>();
            _isRigidbodyOriginal = _rigidbody != null;

            Renderer renderer = _gameObject.GetComponent<Renderer>();

            if (renderer != null)
            {
                // A statically batched renderer is never wrapped. Marking the view static stops
                // material changes and physics collider generation.
                if (renderer.isPartOfStaticBatch) _isStatic = true;
                else _rendererViews.Add(_rendererViewFactory.Create(renderer));
            }

            // Dependants get an MgMonoControl but no MainTag here.
            if (_dependants != null)
                foreach (Transform descendant in _dependants)
                    _instantiator.InstantiateComponent<MgMonoControl>(descendant.gameObject);

            // A missing Rigidbody is added so physics can be toggled later, and it starts
            // kinematic so nothing moves until EnablePhysics.
            if (!_isRigidbodyOriginal) _rigidbody = _gameObject.AddComponent<Rigidbody>();

            _rigidbody.isKinematic = true;

            // For an LOD group, every descendant's renderer is collected, including the renderers
            // of lower detail levels.
            if (HasGroup)
            {
                foreach (Transform descendant in _gameObject.transform.GetDescendants())
                {
                    Renderer descendantRenderer = descendant.GetComponent<Renderer>();

                    if (descendantRenderer == null) Log.Warn("SceneObject '{0}' is a LOD group, but decendant '{1}' has no renderer.", Name, descendant.name);
                    else if (descendantRenderer.isPartOfStaticBatch) _isStatic = true;
                    else _rendererViews.Add(_rendererViewFactory.Create(descendantRenderer));
                }
            }

            // Computed after the renderer views are filled, because GetBounds reads them.
            _originalBounds = GetBounds();

            // Static objects get no physics collider. A generated collider starts disabled so it
            // does not overlap the source collider.
            if (!_isStatic)
            {
                if (_sourceCollider != null) _physicsCollider = GeneratePhysicsCollider(_sourceCollider);
                if (_physicsCollider != null) _physicsCollider.enabled = false;
            }

            // Created last among the components, so the animator sees a fully gathered view.
            if (HasAnimation) _animator = _sceneObjectAnimatorFactory.Create(this);

            // Runs after the Rigidbody and colliders exist, because it calls DisablePhysics and
            // sets the layer and tag on every renderer view.
            ResetToDefault();
        }

        /// <summary>
        /// Cancels any pending load, releases the texture and video handles, and leaves an original
        /// Rigidbody kinematic. Only components this view added are destroyed.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            _cancellationToken?.Cancel();
            _textureHandle?.Dispose();
            _videoHandle?.Dispose();
            _animator?.Dispose();

            _cancellationToken = null;
            _textureHandle = null;
            _videoHandle = null;

            if (_physicsCollider != null)
            {
                Object.Destroy(_physicsCollider);
                _physicsCollider = null;
            }

            if (_rigidbody != null)
            {
                _rigidbody.isKinematic = true;
                if (!_isRigidbodyOriginal) Object.Destroy(_rigidbody);
                _rigidbody = null;
            }

            if (_monoControl != null) Object.Destroy(_monoControl);
        }

        public void Tick()
        {
            if (HasRenderer) // If the SceneObject has one or more renderers,
            {
                // Re-enabling also restarts particles and rebuilds the materials if they are
                // dirty, because changes may have queued up while the object was hidden.
                if (!_renderEnabled && _enabled && _isVisible) // should it be enabled but isn't, enable it,
                {
                    SetEnabled(true);
                    if (_particleSystem != null) _particleSystem.Play();
                    if (_isDirty && _isVisible) TryUpdateMaterial();
                }
                else if (_renderEnabled)
                    if (!_enabled || !_isVisible) // but should be disabled but isn't, disable it.
                    {
                        SetEnabled(false);
                        if (_particleSystem != null)
                        {
                            _particleSystem.Stop(false);
                            _particleSystem.Clear();
                        }
                    }

                // Also runs right after the enable branch above. Clearing the flag here stops
                // LateTick from rebuilding the materials again this frame.
                if (_isDirty && _renderEnabled) // should the renderers be enabled and dirty, update their material.
                {
                    TryUpdateMaterial();
                    _isDirty = false;
                }
            }

            // Each renderer view is ticked every frame, whatever its enabled state.
            foreach (RendererView rendererView in _rendererViews) rendererView.Tick();

            // The ratio is elapsed time over duration. For example, 0.25 s into a 0.5 s transition
            // gives 0.5, halfway. Lerp clamps the ratio, and at 1 or more the transition ends, so
            // later frames use the branches below.
            if (_transitionTime.HasValue) // If there is a transition, perform it.
            {
                _currentTime += Time.deltaTime;
                float currentPercent = _currentTime / _transitionTime.Value;

                // Expanded poses are in world space, so the transition lerps world position and
                // rotation. All other states lerp the local pose.
                if (_expanding)
                {
                    _transform.position = Vector3.Lerp(_startPosition, _desiredPosition, currentPercent);
                    _transform.rotation = Quaternion.Lerp(_startRotation, _desiredRotation, currentPercent);
                    _transform.localScale = Vector3.Lerp(_startScale, _desiredScale, currentPercent);
                }
                else
                {
                    _transform.localPosition = Vector3.Lerp(_startPosition, _desiredPosition, currentPercent);
                    _transform.localRotation = Quaternion.Lerp(_startRotation, _desiredRotation, currentPercent);
                    _transform.localScale = Vector3.Lerp(_startScale, _desiredScale, currentPercent);
                }

                if (currentPercent >= 1f) _transitionTime = null;
            }
            else if (_animating) // Else if it is animating, update the transform.
            {
                // The animation root starts its animator on the first tick in animation mode.
                // Later, if the animator asks for a transition, a new animation transition of the
                // scene's mode length begins.
                if (_isAnimationRoot.Value && !_animator.IsEnabled) _animator.Start();
                else if (_isAnimationRoot.Value && _animator.TransitionRequired)
                    StartTransition(StateData.ModelStates.Animation, _sceneManager.ModeTransitionTime);
            }
            else if (_expanding) // Else if it is expanding, update the transform.
            {
                // Changed expansion parameters recompute desired poses for this view and every
                // descendant. Each descendant then applies its own pose in its own Tick.
                if (_isExpandDirty)
                {
                    _isExpandDirty = false;
                    ExpandRecursivly(this);
                }

                _transform.position = _desiredPosition;
                _transform.rotation = _desiredRotation;
            }
            else if (_rigidbody.isKinematic) // Else if it kinematic, set the transform values to the desired values.
            {
                _transform.localPosition = _desiredPosition;
                _transform.localRotation = _desiredRotation;
                _transform.localScale = _desiredScale;
            }
            // Else it is in a transform override state (e.g. physics), or has no modification. Do nothing.

            _lastPosition = _currentPosition;
            // Sampled after this frame's transform writes, so EnablePhysics measures the latest
            // movement.
            _currentPosition = _transform.position;

            _animator?.Tick();

            // Children tick after the parent's transform is final, so their world-space reads see
            // the parent's new pose.
            for (int i = 0; i < _children.Count; i++) _children[i].Tick();
        }

        /// <summary>
        /// Rebuilds materials that were dirtied after Tick, for example through MakeDirty, and then
        /// recurses into the children.
        /// </summary>
        public void LateTick()
        {
            if (HasRenderer && _isDirty && _renderEnabled) // If the object has a renderer and is dirty, update material.
                TryUpdateMaterial();

            for (int i = 0; i < _children.Count; i++) _children[i].LateTick();
        }

        /// <summary>
        /// An LOD group uses the whole hierarchy's bounds, and otherwise only the first renderer
        /// view counts. Without renderers the result is a zero-size box at the current world
        /// position.
        /// </summary>
        public Bounds GetBounds()
        {
            if (HasGroup) return _gameObject.GetHierarchyBounds();
            if (HasRenderer) return _rendererViews[0].Bounds;
            return new Bounds(_transform.position, Vector3.zero);
        }

        /// <summary>
        /// Rebuilt when this view or any ancestor has lost its global matrix. Algebraically the
        /// result equals the inverse of the parent's global matrix.
        /// </summary>
        public Matrix4x4 GetGlobalToLocalMatrix()
        {
            if (!ValidateGlobal()) GenerateGlobalMatrices();
            return _globalToLocalMatrix.Value;
        }

        /// <summary>
        /// Regenerated only when the cached value is missing.
        /// </summary>
        public Matrix4x4 GetLocalToOffsetMatrix()
        {
            if (!_localToOffsetMatrix.HasValue) GenerateLocalMatrices();
            return _localToOffsetMatrix.Value;
        }

        /// <summary>
        /// The next Tick or LateTick picks up the flag.
        /// </summary>
        public void MakeDirty() // Called when a material has been manually modified.
        {
            _isDirty = true;
        }

        /// <summary>
        /// Called from the child's Initialize. Nothing here checks for a child being added twice.
        /// </summary>
        public void AddChild(SceneObjectView child)
        {
            _children.Add(child);
        }

        /// <summary>
        /// Every field of the change data is optional: only fields that are present change state,
        /// and most set a dirty flag instead of acting at once. Animation and expansion are the
        /// exception, since leaving out their data clears this view's root flag.
        /// </summary>
        public void ApplyData(SceneObjectChangeData data, bool syncImmediate)
        {
            // Model offsets:
            bool offsetChanged = false;

            if (data.OffsetPosition.HasValue && _offsetPosition != data.OffsetPosition.Value)
            {
                _offsetPosition = data.OffsetPosition.Value;
                offsetChanged = true;
            }

            if (data.OffsetRotation.HasValue && _offsetRotation != data.OffsetRotation.Value)
            {
                _offsetRotation = data.OffsetRotation.Value;
                offsetChanged = true;
            }

            if (data.OffsetScale.HasValue && _offsetScale != data.OffsetScale.Value)
            {
                _offsetScale = data.OffsetScale.Value;
                offsetChanged = true;
            }

            // While animating or expanding, the animator or expander owns the desired pose, so new
            // offsets are only stored. Otherwise the desired pose becomes the origin of model
            // times offset. For example, model position (1,0,0) with identity rotation and unit
            // scale plus offset (0,2,0) gives (1,2,0).
            if (offsetChanged && !_animating && !_expanding)
            {
                InvalidateMatrices();
                Matrix4x4 localMatrix = GetLocalMatrix();
                _desiredPosition = localMatrix.MultiplyPoint(Vector3.zero);
                _desiredRotation = localMatrix.rotation * Quaternion.identity;
                // Scale stays the model scale, and the offset matrix is built with unit scale.
                _desiredScale = _modelScale;
            }

            // Renderer settings:
            if (data.OverlayType.HasValue && _overlayType != data.OverlayType.Value)
            {
                _overlayType = data.OverlayType.Value;
                _isDirty = true;
            }

            if (data.OverlayColor.HasValue)
            {
                _overlayColor = data.OverlayColor;
                _isDirty = true;
            }

            if (data.Opacity.HasValue)
            {
                _opacity = data.Opacity.Value;
                _isDirty = true;
            }

            // A new file clears the saved playback time, so a new video does not resume at the old
            // position.
            if (data.FileId.HasValue && _fileId != data.FileId.Value)
            {
                _fileId = data.FileId.Value;
                _videoHandlePlaybackTime = null;
                _isDirty = true;
            }

            // Changes relevant to Unity Components:
            if (data.IsVisible.HasValue) _isVisible = data.IsVisible.Value;
            if (data.IsHighlighted.HasValue) _isHighlighted = data.IsHighlighted.Value;
            if (data.IsTeleportArea.HasValue) SetTag(data.IsTeleportArea.Value ? "VrTeleport" : "Untagged");
            // Only stored here. Physics is switched on through EnablePhysics.
            if (data.IsPhysicsEnabled.HasValue) _isPhysicsEnabled = data.IsPhysicsEnabled.Value;

            // Media:
            if (data.MediaSettings != null)
            {
                if (_mediaSettings == null) _mediaSettings = new MediaSettings();
                _mediaSettings.Apply(data.MediaSettings);

                if (_videoHandle != null && _mediaSettings.Mute.HasValue) _videoHandle.Mute(_mediaSettings.Mute.Value);
            }

            // Actions:
            if (data.ActionData != null)
            {
                if (_actionData == null) _actionData = new ActionData();
                _actionData.Apply(data.ActionData);
            }

            // Animation:
            if (data.AnimationData != null)
            {
                if (!_isAnimationRoot.Value && _animator != null)
                {
                    _isAnimationRoot.Value = true;
                    _transitionRequired = true;
                }

                // After the animator takes in the data, _transitionRequired mirrors the animator's
                // own flag.
                if (_animator != null)
                {
                    _animator.ApplyData(data.AnimationData);
                    _transitionRequired = _animator.TransitionRequired;
                }
            }
            else _isAnimationRoot.Value = false;

            // Model Expansion:
            if (data.ExpandData != null)
            {
                if (!_isExpandRoot.Value)
                {
                    _isExpandRoot.Value = true;
                    _isExpandDirty = true;
                    _transitionRequired = true;
                }

                if (data.ExpandData.ExpansionMethod.HasValue)
                {
                    _expansionMethod.Value = data.ExpandData.ExpansionMethod.Value;
                    _isExpandDirty = true;
                }

                if (data.ExpandData.ExpandPercent.HasValue)
                {
                    _expandPercent.Value = data.ExpandData.ExpandPercent.Value;
                    _isExpandDirty = true;
                }

                if (data.ExpandData.ExpandPoint.HasValue)
                {
                    _expandPoint.Value = data.ExpandData.ExpandPoint.Value;
                    _isExpandDirty = true;
                }

                if (data.ExpandData.ExpandAxisCull.HasValue)
                {
                    _expandAxisCull.Value = data.ExpandData.ExpandAxisCull.Value;
                    _isExpandDirty = true;
                }
            }
            else _isExpandRoot.Value = false;

            // Applies the desired pose now instead of waiting for the next frame or transition.
            if (syncImmediate) SyncImmediate();
        }

        /// <summary>
        /// Makes the Rigidbody dynamic and swaps the source collider for the generated one when
        /// there is one. Without an explicit velocity, the movement from the last Tick is used. For
        /// example, 0.02 m moved in a 0.01 s frame gives 2 m/s.
        /// </summary>
        public void EnablePhysics(Vector3? velocity = null)
        {
            _rigidbody.isKinematic = false;

            if (_physicsCollider is MeshCollider)
                Assert.That((_physicsCollider as MeshCollider).convex, "Physics is not supported for non-convex mesh colliders.");

            if (_physicsCollider != null)
            {
                _sourceCollider.enabled = false;
                _physicsCollider.enabled = true;
            }

            if (velocity == null)_rigidbody.velocity = (_currentPosition - _lastPosition) / Time.deltaTime;
            else _rigidbody.velocity = velocity.Value;
        }

        /// <summary>
        /// Returns control to Tick's kinematic branch and restores the source collider.
        /// </summary>
        public void DisablePhysics()
        {
            _rigidbody.isKinematic = true;

            if (_physicsCollider != null)
            {
                _sourceCollider.enabled = true;
                _physicsCollider.enabled = false;
            }
        }

        /// <summary>
        /// Returns every piece of change state to its default and marks the materials dirty, so the
        /// next Tick rebuilds them. The transform itself is not written here, because the kinematic
        /// branch of Tick moves it to the model pose.
        /// </summary>
        public void ResetToDefault()
        {
            _overlayType = SceneObjectChangeData.OverlayTypes.None;
            _overlayColor = null;
            _fileId = System.Guid.Empty;
            _isPhysicsEnabled = false;
            _isHighlighted = false;
            _isVisible = true;
            _isDirty = true;
            _isExpandDirty = false;
            _animating = false;
            _expanding = false;
            _opacity = 0.5f;
            _videoHandlePlaybackTime = null;

            SetLayer(_sceneManager.VisibleLitLayer);
            SetTag("Untagged");

            // Runs before the offsets reset, so the object is held kinematically from now on.
            DisablePhysics();

            _mediaSettings = null;
            _actionData = null;

            _offsetPosition = SceneObjectChangeData.Defaults.OffsetPosition;
            _offsetRotation = SceneObjectChangeData.Defaults.OffsetRotation;
            _offsetScale = SceneObjectChangeData.Defaults.OffsetScale;

            InvalidateMatrices(); // This ensures the desired positions are grabbed from their ModelX counterparts.
            _desiredPosition = _modelPosition;
            _desiredRotation = _modelRotation;
            _desiredScale = _modelScale;

            // The animator is stopped before its state is reset to default.
            _animator?.Stop();
            _animator?.ResetToDefault();

            _isAnimationRoot.Value = false;
            _isExpandRoot.Value = false;
            // Writing the reactive properties notifies any subscribers of the default values.
            _expansionMethod.Value = ExpandData.Defaults.ExpansionMethod;
            _expandPercent.Value = ExpandData.Defaults.ExpandPercent;
            _expandPoint.Value = ExpandData.Defaults.ExpandPoint;
            _expandAxisCull.Value = ExpandData.Defaults.ExpandAxisCull;
        }

        /// <summary>
        /// Writes the desired pose straight to the transform, in world space while expanding and in
        /// local space otherwise, with scale always local. It cancels any running transition and
        /// runs one Tick and LateTick, which also reach the children.
        /// </summary>
        public void SyncImmediate()
        {
            if (_expanding)
            {
                _transform.position = _desiredPosition;
                _transform.rotation = _desiredRotation;
            }
            else
            {
                _transform.localPosition = _desiredPosition;
                _transform.localRotation = _desiredRotation;
            }

            _transform.localScale = _desiredScale;

            _transitionTime = null; // Skips transition if there is one.

            Tick();
            LateTick();
        }

        /// <summary>
        /// Switches this view and its subtree into a new model state and starts a timed lerp from
        /// the current pose. Physics is always disabled first.
        /// </summary>
        public void StartTransition(StateData.ModelStates state, float transitionTime)
        {
            bool wasModifiedByAnimation = _animating;
            bool wasModifiedByExpansion = _expanding;

            _transitionRequired = false;
            _animating = false;
            _expanding = false;
            _transitionTime = transitionTime;
            _currentTime = 0f;

            DisablePhysics();
            
            // The animation root stops its animator and sends the animator's end pose down its
            // subtree as desired poses. A non-root view copies _animating from its parent, which
            // is already updated because the recursion below runs parent first.
            if (state == StateData.ModelStates.Animation)
            {
                if (_isAnimationRoot.Value)
                {
                    _animating = true;
                    
                    _animator.Stop();
                    SceneObjectAnimator.AnimationTransition transition = _animator.GenerateAnimationTransition();
                    TransitionToAnimationRecursivly(transition);
                }
                else if (_parent != null) _animating = _parent._animating;

                // Leaving animation or expansion bakes the current local pose into offsets, so the
                // object stays where it is instead of snapping back.
                if (!_animating && (wasModifiedByAnimation || wasModifiedByExpansion)) CalculateOffsetFromLocal();
            }
            else _animator?.Stop();

            if (state == StateData.ModelStates.Expand)
            {
                // The expansion root computes expanded poses for its whole subtree right away and
                // clears the dirty flag, so Tick does not compute them again.
                if (_isExpandRoot.Value)
                {
                    _expanding = true;
                    _isExpandDirty = false;
                    
                    ExpandRecursivly(this);
                }
                else if (_parent != null) _expanding = _parent._expanding;

                if (!_expanding && (wasModifiedByAnimation || wasModifiedByExpansion)) CalculateOffsetFromLocal();
            }

            if (state == StateData.ModelStates.Neutral || state == StateData.ModelStates.Animatable)
                if (wasModifiedByAnimation || wasModifiedByExpansion) CalculateOffsetFromLocal();
            
            // The start pose is captured in the same space that Tick lerps in for this state.
            if (_expanding)
            {
                _startPosition = _transform.position;
                _startRotation = _transform.rotation;
                _startScale = _transform.localScale;
            }
            else
            {
                _startPosition = _transform.localPosition;
                _startRotation = _transform.localRotation;
                _startScale = _transform.localScale;
            }

            foreach (SceneObjectView child in _children) child.StartTransition(state, transitionTime);
        }

        /// <summary>
        /// The local-to-offset matrix works out to the inverse of the model matrix, so the offset
        /// becomes the current local pose relative to the model pose. For example, model position
        /// (1,0,0), identity rotation and local position (1,3,0) give offset (0,3,0). The desired
        /// pose becomes the current pose, so nothing moves.
        /// </summary>
        private void CalculateOffsetFromLocal()
        {
            Matrix4x4 localToOffsetMatrix = GetLocalToOffsetMatrix();
            _offsetPosition = localToOffsetMatrix.MultiplyPoint(_transform.localPosition);
            _offsetRotation = localToOffsetMatrix.rotation * _transform.localRotation;
            _desiredPosition = _transform.localPosition;
            _desiredRotation = _transform.localRotation;
        }

        /// <summary>
        /// A view missing from the end pose falls back to its model pose. Scale always stays the
        /// model scale.
        /// </summary>
        private void TransitionToAnimationRecursivly(SceneObjectAnimator.AnimationTransition transition)
        {
            if (transition.EndPose.TryGetValue(_id, out SceneObjectAnimator.AnimationSnapshot animationSnapshot))
            {
                _desiredPosition = animationSnapshot.Position;
                _desiredRotation = animationSnapshot.Rotation;
                _desiredScale = _modelScale;
            }
            else
            {
                _desiredPosition = _modelPosition;
                _desiredRotation = _modelRotation;
                _desiredScale = _modelScale;
            }

            // When the state is animating, these are the global transformation components.
            _offsetPosition = null;
            _offsetRotation = null;
            InvalidateMatrices();

            foreach (SceneObjectView child in _children) child.TransitionToAnimationRecursivly(transition);
        }

        /// <summary>
        /// Every view in the subtree asks the expander for its pose with the root's parameters. The
        /// results are written straight into the desired position and rotation.
        /// </summary>
        private void ExpandRecursivly(SceneObjectView rootView)
        {
            _modelExpander.GetTransformSnapshot(
                _id,
                rootView.Id,
                rootView.ExpansionMethod.Value,
                rootView.ExpandPercent.Value,
                rootView.ExpandAxisCull.Value,
                rootView.ExpandPoint.Value,
                out _desiredPosition,
                out _desiredRotation
            );

            // When the state is expanding, these are the global transformation components.
            _offsetPosition = null;
            _offsetRotation = null;
            InvalidateMatrices();

            foreach (SceneObjectView child in _children) child.ExpandRecursivly(rootView);
        }

        /// <summary>
        /// Keeps _renderEnabled in step with the renderers, which the enable and disable checks in
        /// Tick rely on.
        /// </summary>
        private void SetEnabled(bool enable)
        {
            _renderEnabled = enable;
            foreach (RendererView rendererView in _rendererViews) rendererView.Enabled = enable;
        }

        /// <summary>
        /// The overlays pass -1 to turn lightmaps off.
        /// </summary>
        private void SetLightmapIndex(int index)
        {
            foreach (RendererView rendererView in _rendererViews) rendererView.SetLightmapIndex(index);
        }

        private void ResetLightmapIndex() // Must be done when material is considered reset.
        {
            foreach (RendererView rendererView in _rendererViews) rendererView.ResetLightmapIndex();
        }

        /// <summary>
        /// Applied to the object and to each renderer's GameObject, which covers the descendant
        /// renderers of an LOD group.
        /// </summary>
        private void SetLayer(int layer)
        {
            _gameObject.layer = layer;
            foreach (RendererView rendererView in _rendererViews) rendererView.GameObject.layer = layer;
        }

        /// <summary>
        /// Applied to the object and every renderer's GameObject, like SetLayer. Unity only accepts
        /// tags that are defined in the project.
        /// </summary>
        private void SetTag(string tag)
        {
            _gameObject.tag = tag;
            foreach (RendererView rendererView in _rendererViews) rendererView.GameObject.tag = tag;
        }

        /// <summary>
        /// Saves the video playback time, drops any previous load and handles, and rebuilds every
        /// renderer's materials from the source material. It then applies the overlay and commits
        /// the result. An asset load, started only when there is no overlay and a file id is set,
        /// finishes later through subscriptions that rebuild the materials again.
        /// </summary>
        private void TryUpdateMaterial() // I/O (e.g. loading media) will not block the main thread.
        {
            // Static objects are skipped before anything is disposed, so they keep their current
            // materials.
            if (_isStatic) return; // Static objects should not have their material changed in play mode.

            if (_videoHandle != null) _videoHandlePlaybackTime = _videoHandle.PlaybackTime;

            _cancellationToken?.Cancel();
            _textureHandle?.Dispose(); // Dispose to decrement reference count.
            _videoHandle?.Dispose();

            _cancellationToken = null;
            _textureHandle = null;
            _videoHandle = null;

            ResetMaterials();

            // Read once so every case uses the same colour, the explicit one or the scene default.
            Color overlayColor = OverlayColor;

            switch (_overlayType)
            {
                case SceneObjectChangeData.OverlayTypes.TintGreen:
                    SetMaterialProperty("_Color", overlayColor);
                    break;
                case SceneObjectChangeData.OverlayTypes.SolidColor:
                    SetSourceMaterial(_settings.SolidColorMaterial);
                    SetMaterialProperty("_Color", overlayColor);
                    SetMaterialProperty("_MainTex", null);
                    SetMaterialProperty("_MetallicGlossMap", null);
                    SetMaterialProperty("_BumpMap", null);
                    SetMaterialProperty("_ParallaxMap", null);
                    SetMaterialProperty("_OcclusionMap", null);
                    SetMaterialProperty("_EmmissionMap", null);
                    SetMaterialProperty("_DetailMask", null);
                    SetMaterialProperty("_DetailAlbedoMap", null);
                    SetMaterialProperty("_DetailNormalMap", null);
                    SetMaterialProperty("_Metallic", 0f);
                    SetMaterialProperty("_Glossiness", 0f);
                    SetLightmapIndex(-1); // Disable lightmap for selected models.
                    break;
                case SceneObjectChangeData.OverlayTypes.XRay:
                    SetMaterialProperty("Shader", _assetManager.GetShader(_xrayShaderName));
                    SetMaterialProperty("_Color", overlayColor);
                    SetMaterialProperty("_XRayInside", _opacity);
                    SetLightmapIndex(-1); // Disable lightmap for selected models.
                    break;
                case SceneObjectChangeData.OverlayTypes.Outline:
                    SetMaterialProperty("Shader", _assetManager.GetShader(_solidColorShaderName));
                    SetMaterialProperty("_EMISSION", true);
                    // Emission is the RGB colour scaled by alpha. Multiplying a Color scales all
                    // four channels, so (1,0.5,0,0.5) gives (0.5,0.25,0,0.5).
                    SetMaterialProperty("_EmissionColor", new Color(overlayColor.r, overlayColor.g, overlayColor.b) * overlayColor.a);
                    break;
                case SceneObjectChangeData.OverlayTypes.None:
                    // A file is loaded only when no overlay is active. A fresh token source lets
                    // the next rebuild cancel this load.
                    if (_fileId != System.Guid.Empty)
                    {
                        _cancellationToken = new System.Threading.CancellationTokenSource();
                        _asyncProcessor.Process(GenerateAssetMaterialOverrides(_cancellationToken.Token));
                    }

                    break;
                // Any overlay value not handled above throws instead of leaving the materials half
                // set.
                default: throw Assert.CreateException("Overlay type '{0}' not supported by SceneObjectRenderHandler.", _overlayType);
            }

            ApplyMaterials();
        }

        private void ResetMaterials()
        {
            foreach (RendererView rendererView in _rendererViews) rendererView.ResetMaterials();
        }

        private void ApplyMaterials()
        {
            foreach (RendererView rendererView in _rendererViews) rendererView.ApplyMaterials();
        }

        private void SetSourceMaterial(Material material)
        {
            foreach (RendererView rendererView in _rendererViews) rendererView.SetSourceMaterial(material);
        }

        private void SetMaterialProperty(string key, object value)
        {
            foreach (RendererView rendererView in _rendererViews) rendererView.SetMaterialProperty(key, value);
        }

        /// <summary>
        /// Resolves the file's type, defaulting to Image when there is no entry. The token is
        /// checked after the await, so a load that was superseded ends with
        /// OperationCanceledException before it creates any handle. Other file types leave the
        /// materials as reset.
        /// </summary>
        private async Task GenerateAssetMaterialOverrides(CancellationToken token)
        {
            MtFileTypes fileType = (await _assetManager.ResolveEntry(_fileId))?.FileType ?? MtFileTypes.Image;

            token.ThrowIfCancellationRequested();

            switch (fileType)
            {
                case MtFileTypes.Image:
                case MtFileTypes.Overlay:
                    _textureHandle = _assetManager.Load<Texture2D>(_fileId);
                    // AddTo ties the subscription to the handle, so disposing the handle in the
                    // next rebuild also ends these callbacks.
                    _textureHandle.Content.Subscribe(OnTextureContentChanged).AddTo(_textureHandle);
                    ResetLightmapIndex();
                    break;
                case MtFileTypes.Video:
                    // Without stored media settings, playback defaults to playing once and
                    // unmuted.
                    MediaSettings.PlaybackModes playbackMode = _mediaSettings != null && _mediaSettings.PlaybackMode.HasValue ? _mediaSettings.PlaybackMode.Value : MediaSettings.PlaybackModes.PlayOnce;
                    bool mute = _mediaSettings != null && _mediaSettings.Mute.HasValue ? _mediaSettings.Mute.Value : false;
                    _videoHandle = _videoPlayerManager.GetVideoPlayer(_fileId, _gameObject, playbackMode, mute);
                    // The materials are switched to the video only once the player reports it is
                    // prepared.
                    _videoHandle.IsPrepared.Subscribe(OnVideoPlayerPrepared).AddTo(_videoHandle);
                    SetLightmapIndex(-1); // Disable lightmap because the material may change.
                    break;
            }
        }

        /// <summary>
        /// Rebuilds from the source materials on each texture change, then shows the texture with a
        /// shader that does not depend on lighting.
        /// </summary>
        private void OnTextureContentChanged(Texture2D texture)
        {
            ResetMaterials();
            SetMaterialProperty("Shader", _assetManager.GetShader(_imageShaderName)); // Change the display shader to one that is independent of lighting.
            SetMaterialProperty("_MainTex", texture);
            ApplyMaterials();
        }

        /// <summary>
        /// A prepared player resumes from the saved time and plays when the object is enabled and
        /// visible, and otherwise pauses. The materials then show the video texture in either case.
        /// </summary>
        private void OnVideoPlayerPrepared(bool isPrepared)
        {
            if (isPrepared && _videoHandle != null)
            {
                if (_enabled && _isVisible)
                {
                    if (_videoHandlePlaybackTime.HasValue) _videoHandle.PlaybackTime = _videoHandlePlaybackTime.Value;
                    _videoHandle.Play();
                }
                else _videoHandle.Pause();

                ResetMaterials();
                SetMaterialProperty("Name", Name + "Video");
                SetMaterialProperty("Shader", _assetManager.GetShader(_imageShaderName)); // Change the display shader to one that is independent of lighting.
                SetMaterialProperty("_MainTex", _videoHandle.VideoTexture);
                ApplyMaterials();
            }
        }

        /// <summary>
        /// Walks up the parent chain, so the view itself does not count as its own parent.
        /// </summary>
        public bool HasViewAsParent(SceneObjectView possibleParent)
        {
            for (SceneObjectView ancestor = _parent; ancestor != null; ancestor = ancestor._parent)
                if (ancestor != null && ancestor == possibleParent)
                    return true;

            return false;
        }

        /// <summary>
        /// Same as HasViewAsParent, but it also matches the view itself.
        /// </summary>
        public bool ViewIsParentOrSelf(SceneObjectView possibleParent)
        {
            if (possibleParent == this) return true;
            return HasViewAsParent(possibleParent);
        }

        /// <summary>
        /// The cached global matrix is valid only if this view and every ancestor still have one,
        /// so invalidating any ancestor forces a rebuild.
        /// </summary>
        private bool ValidateGlobal()
        {
            for (SceneObjectView ancestor = this; ancestor != null; ancestor = ancestor._parent)
                if (!ancestor._globalMatrix.HasValue)
                    return false;

            return true;
        }

        /// <summary>
        /// Built lazily from the model and offset matrices.
        /// </summary>
        private Matrix4x4 GetLocalMatrix()
        {
            if (!_localMatrix.HasValue) GenerateLocalMatrices();
            return _localMatrix.Value;
        }

        private Matrix4x4 GetGlobalMatrix()
        {
            if (!ValidateGlobal()) GenerateGlobalMatrices();
            return _globalMatrix.Value;
        }

        /// <summary>
        /// Builds the parent's global matrix first, recursing upward. Children are then
        /// invalidated, because their cached matrices were built on the old parent matrix.
        /// </summary>
        private void GenerateGlobalMatrices()
        {
            Matrix4x4 parentMatrix = _parent != null ? _parent.GetGlobalMatrix() : Matrix4x4.identity;
            _globalMatrix = parentMatrix * GetLocalMatrix();
            _globalToLocalMatrix = _localMatrix.Value * _globalMatrix.Value.inverse;

            foreach (SceneObjectView child in _children) child.InvalidateMatrices();
        }

        /// <summary>
        /// Null offsets become identity, and the offset matrix always has unit scale. Local is
        /// model times offset, and local-to-offset works out to the inverse of the model matrix.
        /// </summary>
        private void GenerateLocalMatrices()
        {
            Matrix4x4 offsetMatrix = Matrix4x4.TRS(
                _offsetPosition ?? Vector3.zero,
                _offsetRotation ?? Quaternion.identity,
                Vector3.one
            );
            _localMatrix = _modelMatrix * offsetMatrix;
            _localToOffsetMatrix = offsetMatrix * _localMatrix.Value.inverse;

            foreach (SceneObjectView child in _children) child.InvalidateMatrices();
        }

        /// <summary>
        /// Clears the local and global caches, and the next getter rebuilds them.
        /// </summary>
        private void InvalidateMatrices()
        {
            _globalToLocalMatrix = null;
            _globalMatrix = null;
            _localMatrix = null;
        }

        /// <summary>
        /// Only a MeshCollider gets a physics collider, and any other collider type yields null. An
        /// unreadable mesh falls back to a box with a warning. A readable mesh becomes a convex
        /// mesh collider only for 3 to 255 triangles: 36 indices give 12 triangles and a mesh
        /// collider, while 300 triangles get a box.
        /// </summary>
        private static Collider GeneratePhysicsCollider(Collider sourceCollider)
        {
            if (sourceCollider is MeshCollider meshCollider) // Could be expanded to other types of colliders.
            {
                if (meshCollider.sharedMesh == null) return null;

                if (!meshCollider.sharedMesh.isReadable)
                {
                    Log.Warn(
                        "Tried to generate a physics collider for '{0}' but the mesh is not readable.",
                        sourceCollider.gameObject.name
                    );
                    return GenerateBoxCollider(meshCollider); // Mesh Colliders must be readable.
                }

                int triCount = meshCollider.sharedMesh.triangles.Length / 3;

                if (meshCollider.sharedMesh != null && meshCollider.sharedMesh.isReadable && triCount <= 255 && triCount > 2)
                    return GenerateMeshCollider(meshCollider);

                return GenerateBoxCollider(meshCollider);
            }

            return null;
        }

        /// <summary>
        /// Adds a second MeshCollider on the same GameObject that shares the source mesh. It is
        /// always forced convex, with a warning when the source was not convex.
        /// </summary>
        private static Collider GenerateMeshCollider(MeshCollider sourceCollider)
        {
            MeshCollider meshCollider = sourceCollider.gameObject.AddComponent<MeshCollider>();
            meshCollider.sharedMesh = sourceCollider.sharedMesh;
            if (!sourceCollider.convex) Log.Warn("Collider for SceneObject '{0}' is not convex. This is unsupported. The collider will be forced convex and may cause undesired behaviour.", sourceCollider.gameObject.name);
            meshCollider.convex = true;
            return meshCollider;
        }

        /// <summary>
        /// Sizes the box to the mesh's local bounds, so it encloses the whole mesh.
        /// </summary>
        private static Collider GenerateBoxCollider(MeshCollider sourceCollider)
        {
            BoxCollider boxCollider = sourceCollider.gameObject.AddComponent<BoxCollider>();
            boxCollider.center = sourceCollider.sharedMesh.bounds.center;
            boxCollider.size = sourceCollider.sharedMesh.bounds.size;
            return boxCollider;
        }

        /// <summary>
        /// Serializable so the material can be set in the settings. The SolidColor overlay uses it
        /// as the source material.
        /// </summary>
        [System.Serializable]
        public class Settings
        {
            public Material SolidColorMaterial;
        }

        /// <summary>
        /// Takes the id, transform, dependants and parent at creation time, and Zenject injects the
        /// remaining constructor arguments.
        /// </summary>
        public class Factory : PlaceholderFactory<Pid, Transform, List<Transform>, SceneObjectView, SceneObjectView> { }
    }
}
