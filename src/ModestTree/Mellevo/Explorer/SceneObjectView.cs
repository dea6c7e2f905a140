/*
 * Keeps one node of a scene object tree in Unity in step with the state data applied to it: its
 * transform, renderers, light, particles, colliders, tags and media. Nodes link through a parent
 * reference and a child list that each child's Initialize fills. Transitions, expansion, immediate
 * sync and matrix invalidation all walk that tree downward. ApplyData turns change data into
 * offsets, overlay values, visibility and mode flags, plus a desired local pose. Tick then moves
 * the transform toward that pose from one source, in priority order: interpolation, a reference
 * transform, the animator, the expander, or a direct set. LateTick rebuilds materials when they
 * are marked dirty, and local and global matrices are cached lazily and cleared when offsets or
 * the parent chain change.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree;
using ModestTree.Util;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The three interfaces let Zenject's managers call Initialize once and Tick and LateTick each
    /// frame after the view is bound. Initialize must run before Tick, ApplyData or the matrix
    /// getters, because it captures the model pose and fetches the components they use.
    /// </summary>
    public class SceneObjectView : DisposableCollectorBase, IInitializable, ITickable, ILateTickable
    {
        /// <summary>
        /// Zenject placeholder factory that takes the hierarchy object and the parent view and
        /// returns the new view. The parent is null for a root. The remaining constructor arguments
        /// are resolved from the container.
        /// </summary>
        public class Factory : PlaceholderFactory<ModelManager.PidHierarchyObject, SceneObjectView, SceneObjectView>
        {
        }

        /// <summary>
        /// These reactive flags let other components observe state. UniRx reactive properties
        /// publish only when the value actually changes, so setting the same value again notifies
        /// nobody.
        /// </summary>
        readonly ReactiveProperty<bool> _isTeleportable = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isInteractable = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isHighlighted = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isSelected = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isHovered = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isLasered = new ReactiveProperty<bool>();
        /// <summary>
        /// Visible starts true so that a node with no applied data still renders.
        /// </summary>
        readonly ReactiveProperty<bool> _isVisible = new ReactiveProperty<bool>(true);
        readonly ReactiveProperty<bool> _isAnimationRootEnabled = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isExpandRootEnabled = new ReactiveProperty<bool>();
        /// <summary>
        /// The expand parameters start from the ExpandData defaults, so they read sensibly before
        /// any data is applied.
        /// </summary>
        readonly ReactiveProperty<ExpandData.ExpansionMethods> _expansionMethod = new ReactiveProperty<ExpandData.ExpansionMethods>(ExpandData.Defaults.ExpansionMethod);
        readonly ReactiveProperty<float> _expandPercent = new ReactiveProperty<float>(ExpandData.Defaults.ExpandPercent);
        readonly ReactiveProperty<Vector3> _expandPoint = new ReactiveProperty<Vector3>(ExpandData.Defaults.ExpandPoint);
        readonly ReactiveProperty<Vector3> _expandAxisCull = new ReactiveProperty<Vector3>(ExpandData.Defaults.ExpandAxisCull);
        readonly ReactiveProperty<ActionData.ActionTypes> _actionType = new ReactiveProperty<ActionData.ActionTypes>();

        /// <summary>
        /// Filled through AddChild by each child's Initialize, so the order follows initialization
        /// order.
        /// </summary>
        readonly List<SceneObjectView> _children = new List<SceneObjectView>();
        /// <summary>
        /// This instance is owned by the view and updated in place by ApplyData. Its FileId decides
        /// which texture or video UpdateMaterials loads.
        /// </summary>
        readonly MediaSettings _mediaSettings = new MediaSettings();

        readonly ModelManager.PidHierarchyObject _pidHierarchyObject;
        readonly SceneObjectAnimator.Factory _sceneObjectAnimatorFactory;
        readonly RendererView.Factory _rendererViewFactory;
        readonly VideoPlayerManager _videoPlayerManager;
        readonly ModelExpanderController _modelExpanderController;
        readonly AsyncProcessor _asyncProcessor;
        readonly IAssetManager _assetManager;
        readonly IInstantiator _instantiator;
        readonly SceneManager _sceneManager;
        readonly SceneObjectView _parent;

        /// <summary>
        /// Source for the current media load. It is cancelled and dropped each time materials are
        /// rebuilt, and again on Dispose.
        /// </summary>
        CancellationTokenSource _cancellationToken;
        SceneObjectAnimator _animator;
        ParticleSystem _particleSystem;
        RendererView[] _rendererViews;
        Collider[] _colliders;
        IMgControlBase _monoControl;
        GameObject _gameObject;
        Transform _transform;
        Animation _animation;
        LODGroup _lodGroup;
        Light _light;
        ModelExpander _modelExpander;
        AssetHandle<Texture2D> _textureHandle;
        VideoPlayerManager.VideoPlayerHandle _videoHandle;
        /// <summary>
        /// Playback position saved before a video handle is released in UpdateMaterials, and
        /// restored once the new player is prepared. It is reset to null when the file id changes,
        /// so no position from another file is restored.
        /// </summary>
        double? _videoHandlePlaybackTime;

        SceneObjectChangeData.OverlayTypes _overlayType;
        IExplorerTransform _referenceTransform;
        Color _overlayColor;
        float _intensity;
        /// <summary>
        /// When a full ApplyData carries no value, intensity falls back to 1 and opacity to 0.3.
        /// </summary>
        float _opacity;
        bool _animating;
        bool _expanding;
        bool _controlled;
        bool _transitioning;
        /// <summary>
        /// _enabled is the state requested from outside. _renderEnabled is the state SetEnabled
        /// last pushed to the light, particles, video and renderers, and Tick reconciles the two.
        /// </summary>
        bool _enabled = true;
        bool _renderEnabled = true;
        string _actionLabel;
        string _tag;
        /// <summary>
        /// Set when an animation or expand root becomes enabled, or when the animator asks for it.
        /// Tick's animating branch and callers reading TransitionRequired use it to start a blend
        /// instead of jumping.
        /// </summary>
        bool _transitionRequired;
        /// <summary>
        /// Requests a material rebuild in LateTick. Overlay, media and active-state changes set it.
        /// </summary>
        bool _isDirty;
        /// <summary>
        /// The offset has changed since the desired pose was last derived. ApplyData recomputes the
        /// desired pose from it, and SyncImmediate snaps to that pose.
        /// </summary>
        bool _isOffsetDirty;
        /// <summary>
        /// True when a relevant renderer is part of a static batch, which makes UpdateMaterials
        /// return without doing anything.
        /// </summary>
        bool _isStatic;
        /// <summary>
        /// Expand parameters have changed. The expanding branch of Tick reassigns expanders and
        /// recomputes poses, and ExpandRecursively clears the flag.
        /// </summary>
        bool _isExpandDirty;
        /// <summary>
        /// Last seen activeInHierarchy value, compared each Tick to detect reactivation.
        /// </summary>
        bool _isActiveInHierarchy;
        bool _hasRenderer;
        bool _hasLight;

        /// <summary>
        /// Bounds captured once in Initialize, before any offset or mode change.
        /// </summary>
        Bounds _originalBounds;
        /// <summary>
        /// Target local pose, in parent space, that Tick either interpolates toward or sets
        /// directly.
        /// </summary>
        Vector3 _desiredPosition;
        Quaternion _desiredRotation;
        Vector3 _desiredScale;
        /// <summary>
        /// Local pose at the start of the running transition, used as the interpolation origin.
        /// </summary>
        Vector3 _startPosition;
        Quaternion _startRotation;
        Vector3 _startScale;
        /// <summary>
        /// Duration of the running transition and the time elapsed in it, both in seconds as
        /// accumulated from Time.deltaTime.
        /// </summary>
        float _transitionTime;
        float _currentTime;

        //Base
        Vector3 _modelPosition;
        /// <summary>
        /// The model pose is the authored local pose captured in Initialize. Offsets are per-state
        /// adjustments applied on top of it, in the model's frame.
        /// </summary>
        Quaternion _modelRotation;
        Vector3 _modelScale;
        /// <summary>
        /// Offset scale is stored and compared, but GenerateLocalMatrices builds the offset matrix
        /// with unit scale.
        /// </summary>
        Vector3 _offsetPosition;
        Quaternion _offsetRotation;
        Vector3 _offsetScale;
        /// <summary>
        /// TRS of the model pose, fixed after Initialize.
        /// </summary>
        Matrix4x4 _modelMatrix;

        //Lazy
        Matrix4x4? _localMatrix;
        /// <summary>
        /// Cached matrices stay null until first requested. InvalidateMatrices clears the local,
        /// global and global-to-local caches, while the local-to-offset and local-to-global caches
        /// are only replaced when they are regenerated.
        /// </summary>
        Matrix4x4? _globalMatrix;
        Matrix4x4? _globalToLocalMatrix;
        Matrix4x4? _localToOffsetMatrix;
        Matrix4x4? _localToGlobalMatrix;

        /// <summary>
        /// Stores only the dependencies and the transform. Component lookups and registration with
        /// the parent wait for Initialize.
        /// </summary>
        public SceneObjectView(ModelManager.PidHierarchyObject pidHierarchyObject, SceneObjectAnimator.Factory sceneObjectAnimatorFactory,
                               RendererView.Factory rendererViewFactory, VideoPlayerManager videoPlayerManager, AsyncProcessor asyncProcessor,
                               ModelExpanderController modelExpanderController, IAssetManager assetManager, IInstantiator instantiator,
                               SceneManager sceneManager, SceneObjectView parent)
        {
            _pidHierarchyObject = pidHierarchyObject;
            _sceneObjectAnimatorFactory = sceneObjectAnimatorFactory;
            _rendererViewFactory = rendererViewFactory;
            _videoPlayerManager = videoPlayerManager;
            _asyncProcessor = asyncProcessor;
            _modelExpanderController = modelExpanderController;
            _assetManager = assetManager;
            _instantiator = instantiator;
            _sceneManager = sceneManager;
            _parent = parent;

            _transform = pidHierarchyObject.Transform;
        }

        public float Intensity { get { return _intensity; } }
        public float Opacity { get { return _opacity; } }
        public IObservableRx<bool> IsTeleportableChangedStream { get { return _isTeleportable; } }
        public IObservableRx<bool> IsHighlightedChangedStream { get { return _isHighlighted; } }
        public IObservableRx<bool> IsSelectedChangedStream { get { return _isSelected; } }
        public IObservableRx<bool> IsHoveredChangedStream { get { return _isHovered; } }
        public IObservableRx<bool> IsLaseredChangedStream { get { return _isLasered; } }
        public IObservableRx<bool> IsVisibleChangedStream { get { return _isVisible; } }
        public bool HasRenderer { get { return _hasRenderer; } }
        public bool HasGroup { get { return _lodGroup != null; } }
        /// <summary>
        /// Requires an Animation component with at least one clip. InitializeAnimations creates the
        /// animator only in that case, so _animator is null otherwise.
        /// </summary>
        public bool HasAnimation { get { return _animation != null && _animation.GetClipCount() > 0; } }
        public bool TransitionRequired { get { return _transitionRequired; } }
        public IMgControlBase Control { get { return _monoControl; } }

        /// <summary>
        /// Records the request only. Tick applies it to renderers and the light on the next frame.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public Vector3 Position { get { return _transform.position; } }
        public Bounds OriginalBounds { get { return _originalBounds; } }
        public Quaternion Rotation { get { return _transform.rotation; } }
        public Vector3 LocalPosition { get { return _transform.localPosition; } }
        public Quaternion LocalRotation { get { return _transform.localRotation; } }
        public Vector3 LocalScale { get { return _transform.localScale; } }
        /// <summary>
        /// The local-to-global matrix works out to the parent's global matrix (see
        /// GenerateGlobalMatrices). It therefore maps the desired local pose, which lives in parent
        /// space, into world space. For a root it is the identity, so the local value is returned
        /// unchanged.
        /// </summary>
        public Vector3 DesiredGlobalPosition { get { return GetLocalToGlobalMatrix().MultiplyPoint(_desiredPosition); } }
        public Quaternion DesiredGlobalRotation { get { return GetLocalToGlobalMatrix().rotation * _desiredRotation; } }
        public Vector3 DesiredLocalPosition { get { return _desiredPosition; } }
        public Quaternion DesiredLocalRotation { get { return _desiredRotation; } }
        public Vector3 DesiredLocalScale { get { return _desiredScale; } }
        public Vector3 OffsetPosition { get { return _offsetPosition; } }
        public Quaternion OffsetRotation { get { return _offsetRotation; } }
        public Vector3 OffsetScale { get { return _offsetScale; } }
        public Vector3 ModelPosition { get { return _modelPosition; } }
        public Quaternion ModelRotation { get { return _modelRotation; } }
        public Vector3 ModelScale { get { return _modelScale; } }
        public Matrix4x4 ModelMatrix { get { return _modelMatrix; } }
        public Pid Id { get { return _pidHierarchyObject.Id; } }
        public string DisplayName { get { return _pidHierarchyObject.DisplayName; } }
        public SceneObjectView Parent { get { return _parent; } }
        public Transform Transform { get { return _transform; } }
        public SceneObjectAnimator Animator { get { return _animator; } }
        public string ActionLabel { get { return _actionLabel; } }
        /// <summary>
        /// A node has a primary action whenever the applied action type is anything but None,
        /// whether or not a label was given.
        /// </summary>
        public bool HasPrimaryAction { get { return _actionType.Value != ActionData.ActionTypes.None; } }
        public bool IsAnimationRootEnabled { get { return _isAnimationRootEnabled.Value; } }

        public bool IsInteractable
        {
            get { return _isInteractable.Value; }
            set { _isInteractable.Value = value; }
        }

        public bool IsHighlighted
        {
            get { return _isHighlighted.Value; }
        }

        public bool IsHovered
        {
            get { return _isHovered.Value; }
            set { _isHovered.Value = value; }
        }

        public bool IsSelected
        {
            get { return _isSelected.Value; }
            set { _isSelected.Value = value; }
        }

        public bool IsLasered
        {
            get { return _isLasered.Value; }
            set { _isLasered.Value = value; }
        }

        public bool IsVisible { get { return _isVisible.Value; } }
        public SceneObjectChangeData.OverlayTypes OverlayType { get { return _overlayType; } }
        public Color OverlayColor { get { return _overlayColor; } }
        public IReadOnlyList<SceneObjectView> Children { get { return _children; } }
        /// <summary>
        /// RendererViews and Colliders are null until Initialize builds them.
        /// </summary>
        public IReadOnlyList<RendererView> RendererViews { get { return _rendererViews; } }
        public IReadOnlyCollection<Collider> Colliders { get { return _colliders; } }
        public IReadOnlyReactiveProperty<ExpandData.ExpansionMethods> ExpansionMethod { get { return _expansionMethod; } }
        public IReadOnlyReactiveProperty<float> ExpandPercent { get { return _expandPercent; } }
        public IReadOnlyReactiveProperty<Vector3> ExpandPoint { get { return _expandPoint; } }
        public IReadOnlyReactiveProperty<Vector3> ExpandAxisCull { get { return _expandAxisCull; } }
        public IReadOnlyReactiveProperty<ActionData.ActionTypes> ActionType { get { return _actionType; } }
        public MediaSettings MediaSettings { get { return _mediaSettings; } }
        public GameObject GameObject { get { return _gameObject; } }



        /// <summary>
        /// Registers with the parent first, so that tree walks from the parent include this node.
        /// It then captures the authored local pose as both the model pose and the desired pose.
        /// </summary>
        public void Initialize()
        {
            if (_parent != null)
                _parent.AddChild(this);

            _gameObject = _transform.gameObject;
            _modelPosition = _transform.localPosition;
            _modelRotation = _transform.localRotation;
            _modelScale = _transform.localScale;
            _desiredPosition = _modelPosition;
            _desiredRotation = _modelRotation;
            _desiredScale = _modelScale;
            _modelMatrix = Matrix4x4.TRS(_modelPosition, _modelRotation, _modelScale);

            //Setup control
            _monoControl = _instantiator.InstantiateComponent<MgControlBase>(_gameObject);
            // The control component is added at runtime and tagged with this view, so code that
            // holds the control can reach the view. Dispose clears the tag and destroys the
            // component.
            _monoControl.GetTags().MainTag = this;

            //Setup renderers
            _particleSystem = _gameObject.GetComponent<ParticleSystem>();
            // These components are looked up on this GameObject only. Only LOD groups pull
            // renderers from descendants.
            _animation = _gameObject.GetComponent<Animation>();
            _lodGroup = _gameObject.GetComponent<LODGroup>();
            _light = _gameObject.GetComponent<Light>();
            // The lists come from a pool and are returned below after being copied into arrays, so
            // they must not be kept.
            var rendererList = ListPool<RendererView>.Instance.Spawn();
            var colliderList = ListPool<Collider>.Instance.Spawn();
            var rendererComponent = _gameObject.GetComponent<Renderer>();
            // Colliders on this object are always collected, even when its renderer is
            // static-batched.
            colliderList.AddRange(_gameObject.GetComponents<Collider>());

            if (rendererComponent != null)
            {
                // A static-batched renderer gets no RendererView and marks the view static, which
                // later makes UpdateMaterials skip it.
                if (rendererComponent.isPartOfStaticBatch)
                {
                    _isStatic = true;
                }
                else
                {
                    rendererList.Add(_rendererViewFactory.Create(this, rendererComponent));
                }
            }

            // For a LOD group, every descendant counts, not just direct children. A descendant
            // without a renderer is logged and skipped, and a static-batched one marks the view
            // static and is skipped. Colliders are added only for descendants that received a
            // RendererView.
            if (HasGroup)
            {
                foreach (var descendant in _gameObject.transform.GetDescendants())
                {
                    var renderer = descendant.GetComponent<Renderer>();
                    if (renderer == null)
                    {
                        Log.Warn(string.Format("SceneObject '{0}' is a LOD group, but decendant '{1}' has no renderer.", DisplayName, descendant.name));
                        continue;
                    }
                    if (renderer.isPartOfStaticBatch)
                    {
                        _isStatic = true;
                        continue;
                    }
                    rendererList.Add(_rendererViewFactory.Create(this, renderer));
                    colliderList.AddRange(descendant.GetComponents<Collider>());
                }
            }

            _colliders = colliderList.ToArray();
            _rendererViews = rendererList.ToArray();
            ListPool<RendererView>.Instance.Despawn(rendererList);
            ListPool<Collider>.Instance.Despawn(colliderList);
            // HasRenderer therefore means at least one non-static renderer. A node whose only
            // renderer is static-batched reports false, and Tick does not toggle its render state
            // unless it has a light.
            _hasRenderer = _rendererViews.Length > 0;
            _hasLight = _light != null;
            // Computed after the renderer views exist, because GetBounds uses the first one.
            _originalBounds = GetBounds();

            // A UniRx reactive property pushes its current value on subscribe, so the tag is set
            // to Untagged as soon as the view initializes.
            _isTeleportable.Subscribe(OnIsTeleportableChanged).AddTo(this);
        }

        /// <summary>
        /// Depends on the Animation component found in Initialize, so it must run after Initialize.
        /// Without clips the animator stays null, and ApplyData then keeps animation disabled.
        /// </summary>
        public void InitializeAnimations()
        {
            if (HasAnimation)
            {
                _animator = _sceneObjectAnimatorFactory.Create(this);
            }
        }

        /// <summary>
        /// Cancels the pending load, then releases the texture and video handles, the animator and
        /// each renderer view. It then removes the runtime control component, and references are
        /// nulled afterwards.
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
            _light = null;

            foreach (var rendererView in _rendererViews)
            {
                rendererView.Dispose();
            }

            if (_monoControl != null)
            {
                _monoControl.GetTags().MainTag = null;
                // Destroy takes a UnityEngine.Object, so the interface reference is cast.
                UnityEngine.Object.Destroy((UnityEngine.Object)_monoControl);
            }

            _monoControl = null;
            _gameObject = null;
            _transform = null;
            _animation = null;
            _lodGroup = null;
        }

        /// <summary>
        /// First reconciles the render state, then applies exactly one pose source per frame. The
        /// order is: a running transition, a reference transform, the animator, the expander, and
        /// finally the desired pose.
        /// </summary>
        public void Tick()
        {
            // Nodes with neither a renderer nor a light skip this step, so their _renderEnabled
            // stays true.
            if (_hasRenderer || _hasLight)
            {
                // Rendering turns on only when the node is both requested and visible, and turns
                // off when either is false. SetEnabled is called only on a change, so particles
                // and video are not restarted every frame.
                if (!_renderEnabled && _enabled && _isVisible.Value)
                {
                    SetEnabled(true);
                }
                else if (_renderEnabled)
                {
                    if (!_enabled || !_isVisible.Value)
                    {
                        SetEnabled(false);
                    }
                }
            }

            UpdateActiveInHierarchyState();
            if (_transitioning)
            {
                // Example: with a transitionTime of 0.5 and a steady 0.1 s frame, progress runs
                // 0.2, 0.4 and so on, reaching 1 on the fifth tick, when the pose equals the
                // desired pose exactly. With a zero transitionTime and a positive delta, the
                // division gives infinity, which clamps to 1 and ends the transition at once.
                _currentTime += Time.deltaTime;
                float progress = Mathf.Clamp01(_currentTime / _transitionTime);
                _transform.localPosition = Vector3.Lerp(_startPosition, _desiredPosition, progress);
                _transform.localRotation = Quaternion.Lerp(_startRotation, _desiredRotation, progress);
                _transform.localScale = Vector3.Lerp(_startScale, _desiredScale, progress);

                if (progress >= 1f)
                {
                    _transitioning = false;
                }
            }
            else if (_controlled)
            {
                // Local values are copied as they are, so they are taken to be in this node's
                // parent space. This branch ranks below a running transition.
                _transform.localPosition = _referenceTransform.LocalPosition;
                _transform.localRotation = _referenceTransform.LocalRotation;
                _transform.localScale = _referenceTransform.LocalScale;
            }
            else if (_animating)
            {
                // Only animation roots drive the animator. Descendants whose _animating was
                // inherited stop at this branch and leave their transform untouched here.
                if (_isAnimationRootEnabled.Value)
                {
                    // A pending transition becomes a blend over the scene's mode transition time.
                    // StartTransition sets _transitioning, so the interpolation branch runs on the
                    // following ticks and the animator is started only after the blend ends.
                    if (_transitionRequired)
                    {
                        StartTransition(StateData.ModelStates.Animation, _sceneManager.ModeTransitionTime, false, false);
                    }
                    else if (!_animator.IsStarted)
                    {
                        _animator.Start();
                    }
                    _animator.Tick();
                }
            }
            else if (_expanding)
            {
                // When the expand parameters have changed, expanders are reassigned (if the
                // controller cache is dirty) and desired poses are recomputed down the subtree.
                // Scale is not written in this branch.
                if (_isExpandDirty)
                {
                    SetExpander(this);
                    ExpandRecursively(this);
                }

                _transform.localPosition = _desiredPosition;
                _transform.localRotation = _desiredRotation;
            }
            else
            {
                _transform.localPosition = _desiredPosition;
                _transform.localRotation = _desiredRotation;
                _transform.localScale = _desiredScale;
            }
        }

        /// <summary>
        /// Materials are rebuilt at most once per frame, and only for an active, render-enabled
        /// node that has renderers. A dirty flag set while the node is hidden or inactive waits
        /// until those conditions hold.
        /// </summary>
        public void LateTick()
        {
            if (_hasRenderer && _isDirty && _renderEnabled && _isActiveInHierarchy)
            {
                UpdateMaterials();
                _isDirty = false;
            }
        }

        /// <summary>
        /// _monoControl is null before Initialize and after Dispose, so this call is only valid
        /// between the two.
        /// </summary>
        public void SetInteractive(bool interactive)
        {
            _monoControl.enabled = interactive;
        }

        /// <summary>
        /// LOD groups, or a true fullHierachy, use bounds over the whole GameObject hierarchy.
        /// Otherwise the result is the first renderer view's bounds, or a zero-size box at the
        /// world position when there is no renderer.
        /// </summary>
        public Bounds GetBounds(bool fullHierachy = false)
        {
            if (HasGroup || fullHierachy)
            {
                return _gameObject.GetHierarchyBounds();
            }
            if (_hasRenderer)
            {
                return _rendererViews[0].Bounds;
            }
            return new Bounds(_transform.position, Vector3.zero);
        }

        /// <summary>
        /// Regenerates when this node or any of its ancestors has no cached global matrix.
        /// </summary>
        public Matrix4x4 GetGlobalToLocalMatrix()
        {
            if (!ValidateGlobal())
            {
                GenerateGlobalMatrices();
            }
            return _globalToLocalMatrix.Value;
        }

        public Matrix4x4 GetLocalToGlobalMatrix()
        {
            if (!ValidateGlobal())
            {
                GenerateGlobalMatrices();
            }
            return _localToGlobalMatrix.Value;
        }

        /// <summary>
        /// Checks only its own cache, which InvalidateMatrices leaves in place. The value is
        /// refreshed whenever GetLocalMatrix regenerates the local matrices.
        /// </summary>
        public Matrix4x4 GetLocalToOffsetMatrix()
        {
            if (!_localToOffsetMatrix.HasValue)
            {
                GenerateLocalMatrices();
            }
            return _localToOffsetMatrix.Value;
        }

        public Bounds GetHierarchyBounds()
        {
            return _gameObject.GetHierarchyBounds();
        }

        /// <summary>
        /// Forces a material rebuild and an immediate sync of this node and its subtree. The
        /// rebuild happens only if LateTick's conditions hold at that moment.
        /// </summary>
        public void RefreshView()
        {
            _isDirty = true;
            SyncImmediate();
        }

        /// <summary>
        /// No duplicate check is made. Each child's Initialize calls this once.
        /// </summary>
        public void AddChild(SceneObjectView child)
        {
            _children.Add(child);
        }

        /// <summary>
        /// With applyFull, data is the complete state: every missing value falls back to a default,
        /// and any reference transform and running animation are reset. Otherwise data is a delta
        /// and only present values change, except that missing expand or animation data turns those
        /// roots off. Both paths then recompute the desired pose, and syncImmediate snaps to it.
        /// </summary>
        public void ApplyData(SceneObjectChangeData data, StateData state, bool applyFull, bool syncImmediate)
        {


            if (applyFull)
            {
                SetReferenceTransform(null);
                _animator?.Stop();

                // apply general data (applies to all states)
                var offsetPosition = data != null && data.OffsetPosition.HasValue ? data.OffsetPosition.Value : SceneObjectChangeData.Defaults.OffsetPosition;
                var offsetRotation = data != null && data.OffsetRotation.HasValue ? data.OffsetRotation.Value : SceneObjectChangeData.Defaults.OffsetRotation;
                var offsetScale = data != null && data.OffsetScale.HasValue ? data.OffsetScale.Value : SceneObjectChangeData.Defaults.OffsetScale;
                // Offsets are marked dirty only on an actual change, so reapplying the same data
                // leaves the node in its current pose.
                if (_offsetPosition != offsetPosition || _offsetRotation != offsetRotation || _offsetScale != offsetScale)
                {
                    _offsetPosition = offsetPosition;
                    _offsetRotation = offsetRotation;
                    _offsetScale = offsetScale;
                    _isOffsetDirty = true;
                }

                var overlayType = data != null && data.OverlayType.HasValue ? data.OverlayType.Value : SceneObjectChangeData.Defaults.OverlayType;
                // Overlay color falls back first to the state's color, then to the default.
                var overlayColor = data != null && data.OverlayColor != null
                                    ? data.OverlayColor.Value
                                    : state != null && state.OverlayColor.HasValue ? state.OverlayColor.Value : SceneObjectChangeData.Defaults.OverlayColor;
                var intensity = data != null && data.Intensity.HasValue ? data.Intensity.Value : 1f;
                var opacity = data != null && data.Opacity.HasValue ? data.Opacity.Value : 0.3f;
                // Any overlay change flags a material rebuild for the next LateTick.
                if (overlayType != _overlayType || overlayColor != _overlayColor || intensity != _intensity || opacity != _opacity)
                {
                    _overlayType = overlayType;
                    _overlayColor = overlayColor;
                    _intensity = intensity;
                    _opacity = opacity;
                    _isDirty = true;
                }

                // Visibility, highlight and teleport flags are always reset here. The teleport tag
                // handler runs only when that value actually changes.
                _isVisible.Value = data != null && data.IsVisible.HasValue ? data.IsVisible.Value : true;
                _isHighlighted.Value = data != null && data.IsHighlighted.HasValue ? data.IsHighlighted.Value : false;
                _isTeleportable.Value = data != null && data.IsTeleportArea.HasValue ? data.IsTeleportArea.Value : false;

                // apply specific to this state
                var animationEnabled = data != null && data.AnimationData != null && data.AnimationData.AnimationEnabled.HasValue ? data.AnimationData.AnimationEnabled.Value : AnimationData.Defaults.AnimationEnabled;

                var expandEnabled = data != null && data.ExpandData != null && data.ExpandData.ExpandEnabled.HasValue ? data.ExpandData.ExpandEnabled.Value : ExpandData.Defaults.ExpandEnabled;
                // Animation can be enabled only when an animator exists. Newly enabling it
                // requests a transition, but the animator's own TransitionRequired then replaces
                // that flag.
                if (_animator != null && animationEnabled)
                {
                    if (!_isAnimationRootEnabled.Value)
                    {
                        _isAnimationRootEnabled.Value = true;
                        _transitionRequired = true;
                    }
                    _animator.ApplyData(data != null ? data.AnimationData : null, applyFull);
                    _transitionRequired = _animator.TransitionRequired;
                }
                else
                {
                    _isAnimationRootEnabled.Value = false;
                    // Otherwise any animator is returned to its default pose.
                    _animator?.ResetToDefault();
                }

                if (expandEnabled)
                {

                    var method = data != null && data.ExpandData != null && data.ExpandData.ExpansionMethod.HasValue ? data.ExpandData.ExpansionMethod.Value : ExpandData.Defaults.ExpansionMethod;
                    var percent = data != null && data.ExpandData != null && data.ExpandData.ExpandPercent.HasValue ? data.ExpandData.ExpandPercent.Value : ExpandData.Defaults.ExpandPercent;
                    var expandPoint = data != null && data.ExpandData != null && data.ExpandData.ExpandPoint != null ? data.ExpandData.ExpandPoint.Value : ExpandData.Defaults.ExpandPoint;
                    var expandAxisCull = data != null && data.ExpandData != null && data.ExpandData.ExpandAxisCull != null ? data.ExpandData.ExpandAxisCull.Value : ExpandData.Defaults.ExpandAxisCull;
                    // expandEnabled is true here, so a transition is requested only when the
                    // expand root was previously off.
                    if (expandEnabled != _isExpandRootEnabled.Value)
                    {
                        _isExpandRootEnabled.Value = expandEnabled;
                        _transitionRequired = true;
                    }
                    _expansionMethod.Value = method;
                    _expandPercent.Value = percent;
                    _expandPoint.Value = expandPoint;
                    _expandAxisCull.Value = expandAxisCull;
                    _isExpandDirty = expandEnabled;
                    // The chosen method and cull axis are also pushed to the expander controller.
                    _modelExpanderController.Method = _expansionMethod.Value;
                    _modelExpanderController.ExpandCullAxis = _expandAxisCull.Value;
                }
                else
                {
                    _isExpandRootEnabled.Value = false;
                }

                // An empty or missing label becomes an empty string.
                _actionLabel = data != null && data.ActionData != null && !string.IsNullOrEmpty(data.ActionData.Label) ? data.ActionData.Label : string.Empty;
                _actionType.Value = data != null && data.ActionData != null && data.ActionData.ActionType.HasValue ? data.ActionData.ActionType.Value : ActionData.Defaults.ActionType;

                //Reset Media
                var oldFildId = _mediaSettings.FileId;
                MediaSettings.PopulateFromMediaSettings(_mediaSettings, data != null ? data.MediaSettings : null);
                // A changed file id forces a material rebuild and drops the saved playback
                // position. Mute and loop are then pushed to any existing video handle, falling
                // back to the defaults.
                if (oldFildId != _mediaSettings.FileId)
                {
                    _isDirty = true;
                    _videoHandlePlaybackTime = null;
                }

                var mute = MediaSettings.Defaults.Mute;
                var loop = MediaSettings.Defaults.PlaybackMode == MediaSettings.PlaybackModes.Loop;
                _videoHandle?.Mute(_mediaSettings.Mute.HasValue ? _mediaSettings.Mute.Value : mute);
                _videoHandle?.Loop(_mediaSettings.PlaybackMode.HasValue ? _mediaSettings.PlaybackMode.Value == MediaSettings.PlaybackModes.Loop : loop);
            }
            else
            {
                // A null delta changes nothing and also skips the pose update and sync below.
                if (data == null)
                    return;

                if (data.OffsetPosition.HasValue && _offsetPosition != data.OffsetPosition.Value)
                {
                    _offsetPosition = data.OffsetPosition.Value;
                    _isOffsetDirty = true;
                }

                if (data.OffsetRotation.HasValue && _offsetRotation != data.OffsetRotation.Value)
                {
                    _offsetRotation = data.OffsetRotation.Value;
                    _isOffsetDirty = true;
                }

                if (data.OffsetScale.HasValue && _offsetScale != data.OffsetScale.Value)
                {
                    _offsetScale = data.OffsetScale.Value;
                    _isOffsetDirty = true;
                }

                // Overlay type is compared before anything is dirtied, but color, intensity and
                // opacity mark the materials dirty whenever they are present.
                if (data.OverlayType.HasValue && _overlayType != data.OverlayType.Value)
                {
                    _overlayType = data.OverlayType.Value;
                    _isDirty = true;
                }

                if (data.OverlayColor.HasValue)
                {
                    _overlayColor = data.OverlayColor.Value;
                    _isDirty = true;
                }

                if (data.Intensity.HasValue)
                {
                    _intensity = data.Intensity.Value;
                    _isDirty = true;
                }

                if (data.Opacity.HasValue)
                {
                    _opacity = data.Opacity.Value;
                    _isDirty = true;
                }

                if (data.IsVisible.HasValue)
                {
                    _isVisible.Value = data.IsVisible.Value;
                }

                if (data.IsHighlighted.HasValue)
                {
                    _isHighlighted.Value = data.IsHighlighted.Value;
                }


                if (data.IsTeleportArea.HasValue)
                {
                    _isTeleportable.Value = data.IsTeleportArea.Value;
                }

                // The delta's expand data is copied into a fresh ExpandData. The .Value reads
                // below require PopulateFromExpandData to leave each of these fields set.
                if (data.ExpandData != null)
                {
                    var expandData = new ExpandData();
                    ExpandData.PopulateFromExpandData(expandData, data.ExpandData);

                    if (expandData.ExpandEnabled != _isExpandRootEnabled.Value)
                    {
                        _isExpandRootEnabled.Value = expandData.ExpandEnabled.Value;
                        _transitionRequired = true;
                    }
                    _expansionMethod.Value = expandData.ExpansionMethod.Value;
                    _expandPercent.Value = expandData.ExpandPercent.Value;
                    // A moved expand point marks the controller cache dirty, so expanders are
                    // rebuilt relative to the new point on the next expand.
                    _modelExpanderController.TransformCacheDirty |= _expandPoint.Value != expandData.ExpandPoint.Value;
                    _expandPoint.Value = expandData.ExpandPoint.Value;
                    _expandAxisCull.Value = expandData.ExpandAxisCull.Value;
                    _isExpandDirty = expandData.ExpandEnabled.Value;
                    _modelExpanderController.Method = _expansionMethod.Value;
                    _modelExpanderController.ExpandCullAxis = _expandAxisCull.Value;
                }
                else
                {
                    // A delta without expand data turns the expand root off.
                    _isExpandRootEnabled.Value = false;
                }

                // A delta without an AnimationEnabled value, or a view without an animator, turns
                // the animation root off. An explicit false does not switch an already enabled
                // root off; that root still receives the animation data.
                if (_animator != null && data.AnimationData != null && data.AnimationData.AnimationEnabled.HasValue)
                {
                    if (!_isAnimationRootEnabled.Value && data.AnimationData.AnimationEnabled.Value)
                    {
                        _isAnimationRootEnabled.Value = true;
                        _transitionRequired = true;
                    }

                    if (_isAnimationRootEnabled.Value)
                    {
                        _animator.ApplyData(data.AnimationData, applyFull);
                        _transitionRequired = _animator.TransitionRequired;
                    }
                }
                else
                {
                    _isAnimationRootEnabled.Value = false;
                }

                // An empty label or a missing type leaves the current action value unchanged.
                if (data.ActionData != null)
                {
                    if (!string.IsNullOrEmpty(data.ActionData.Label))
                    {
                        _actionLabel = data.ActionData.Label;
                    }
                    if (data.ActionData.ActionType.HasValue)
                    {
                        _actionType.Value = data.ActionData.ActionType.Value;
                    }
                }

                // Unlike the full path, media settings are merged with Apply instead of being
                // repopulated.
                if (data.MediaSettings != null)
                {
                    var oldFildId = _mediaSettings.FileId;
                    _mediaSettings.Apply(data.MediaSettings);
                    if (oldFildId != _mediaSettings.FileId)
                    {
                        _isDirty = true;
                        _videoHandlePlaybackTime = null;
                    }

                    var mute = MediaSettings.Defaults.Mute;
                    var loop = MediaSettings.Defaults.PlaybackMode == MediaSettings.PlaybackModes.Loop;
                    _videoHandle?.Mute(_mediaSettings.Mute.HasValue ? _mediaSettings.Mute.Value : mute);
                    _videoHandle?.Loop(_mediaSettings.PlaybackMode.HasValue ? _mediaSettings.PlaybackMode.Value == MediaSettings.PlaybackModes.Loop : loop);
                }
            }

            // With a changed offset and no animation or expansion, the desired pose becomes the
            // translation and rotation of the local matrix, model × offset. The dirty flag stays
            // set so that SyncImmediate snaps to the new pose. Example: a model position of
            // (0,1,0) with identity rotation and unit scale, plus an offset of (2,0,0), gives a
            // desired position of (2,1,0).
            if (_isOffsetDirty && !_animating && !_expanding)
            {
                InvalidateMatrices();
                var localMatrix = GetLocalMatrix();
                _desiredPosition = localMatrix.MultiplyPoint(Vector3.zero);
                _desiredRotation = localMatrix.rotation * Quaternion.identity;
                _desiredScale = _modelScale;
            }
            else if (!_transitioning)
            {
                _desiredPosition = _transform.localPosition;
                _desiredRotation = _transform.localRotation;
                _desiredScale = _modelScale;
                _isOffsetDirty = false;
            }

            if (syncImmediate)
            {
                SyncImmediate();
            }
        }

        /// <summary>
        /// Abandons any running transition and lands on the desired pose. Children are synced
        /// before this node's own Tick and LateTick, so transforms and materials are current within
        /// this frame.
        /// </summary>
        public void SyncImmediate()
        {
            if (_transitioning || _isOffsetDirty)
            {
                _transform.localPosition = _desiredPosition;
                _transform.localRotation = _desiredRotation;
                _transform.localScale = _desiredScale;
                _transitioning = false;
                _transitionRequired = false;
                _isOffsetDirty = false;
            }

            foreach (var child in _children)
            {
                child.SyncImmediate();
            }

            Tick();
            LateTick();
        }

        /// <summary>
        /// Blends from a world-space pose back to the current local pose. The global-to-local
        /// matrix, which is the parent's inverse, converts the start into parent space. Scale
        /// starts at the current scale and ends at the model scale, and children are not touched.
        /// </summary>
        public void TransitionFrom(Vector3 fromGlobalPosition, Quaternion fromGlobalRotation, float transitionTime)
        {
            _transitionRequired = false;
            _animating = false;
            _expanding = false;
            _transitioning = true;
            _transitionTime = transitionTime;
            _currentTime = 0f;

            _desiredPosition = _transform.localPosition;
            _desiredRotation = _transform.localRotation;
            _desiredScale = _modelScale;

            var globalToLocal = GetGlobalToLocalMatrix();
            _startPosition = globalToLocal.MultiplyPoint(fromGlobalPosition);
            _startRotation = globalToLocal.rotation * fromGlobalRotation;
            _startScale = _transform.localScale;
        }

        /// <summary>
        /// Sets up a blend into the given state for this node, then for its subtree. Each node
        /// settles its own desired pose before recursing, so children read the parent's updated
        /// _animating and _expanding.
        /// </summary>
        public void StartTransition(StateData.ModelStates state, float transitionTime, bool fullStateTransition, bool invalidateMatrices)
        {
            // invalidate if parent state info has changed
            if (invalidateMatrices)
            {
                InvalidateMatrices();
            }

            var wasAnimating = _animating;
            var wasExpanding = _expanding;

            // Drops any reference transform and clears the mode flags, which the branches below
            // set again.
            SetReferenceTransform(null);
            _transitionRequired = false;
            _animating = false;
            _expanding = false;
            _transitioning = true;
            _transitionTime = transitionTime;
            _currentTime = 0f;

            if (state == StateData.ModelStates.Animation)
            {
                // An animation root stops its animator and sends the end pose of the generated
                // transition down its whole subtree, with offsets reset. A non-root inherits the
                // parent's mode.
                if (_isAnimationRootEnabled.Value)
                {
                    _animating = true;
                    _animator.Stop();
                    var animationTransition = _animator.GenerateAnimationTransition();
                    TransitionToAnimationRecursivly(animationTransition);
                }
                else if (_parent != null)
                {
                    _animating = _parent._animating;
                }

                // Leaving animation or expansion without a full transition keeps the current pose
                // and derives the offset from it. Otherwise the desired pose comes from model ×
                // offset.
                if (!fullStateTransition && !_animating && (wasAnimating || wasExpanding))
                {
                    CalculateOffsetFromLocal();
                }
                else if (!_animating)
                {
                    var transform = GetLocalMatrix();
                    _desiredPosition = transform.MultiplyPoint(Vector3.zero);
                    _desiredRotation = transform.rotation * Quaternion.identity;
                    _desiredScale = _modelScale;
                }
            }
            else
            {
                _animator?.Stop();
            }

            if (state == StateData.ModelStates.Expand)
            {
                // An expand root marks the controller cache dirty, so SetExpander rebuilds
                // expanders for the whole subtree from this root.
                if (_isExpandRootEnabled.Value)
                {
                    _expanding = true;
                    _modelExpanderController.TransformCacheDirty = true;
                    SetExpander(this);
                    ExpandRecursively(this);
                }
                else if (_parent != null)
                {
                    _expanding = _parent._expanding;
                }

                if (!fullStateTransition && !_expanding && (wasAnimating || wasExpanding)) // it's a deep state switch, we already know the final transition values
                {
                    CalculateOffsetFromLocal();
                }
                else if (!_expanding)
                {
                    var transform = GetLocalMatrix();
                    _desiredPosition = transform.MultiplyPoint(Vector3.zero);
                    _desiredRotation = transform.rotation * Quaternion.identity;
                    _desiredScale = _modelScale;
                }
            }

            if (state == StateData.ModelStates.Custom || state == StateData.ModelStates.None)
            {
                if (!fullStateTransition && (wasAnimating || wasExpanding))
                {
                    CalculateOffsetFromLocal();
                }
                else
                {
                    var transform = GetLocalMatrix();
                    _desiredPosition = transform.MultiplyPoint(Vector3.zero);
                    _desiredRotation = transform.rotation * Quaternion.identity;
                    _desiredScale = _modelScale;
                }
            }
            // The blend starts from wherever the transform is now, even mid-transition.
            _startPosition = _transform.localPosition;
            _startRotation = _transform.localRotation;
            _startScale = _transform.localScale;

            foreach (var child in _children)
            {
                child.StartTransition(state, transitionTime, fullStateTransition, invalidateMatrices);
            }

            // Children run this check while this node's _transitioning is still true. As a result
            // every node with a parent keeps its flag set, and only a root with nothing to move
            // skips the blend.
            var parentIsTransitioning = _parent != null && _parent._transitioning;

            if (_startPosition == _desiredPosition && _startRotation == _desiredRotation && _startScale == _desiredScale && !parentIsTransitioning)
            {
                _transitioning = false;
            }
        }

        /// <summary>
        /// Passing null releases control.
        /// </summary>
        public void SetReferenceTransform(IExplorerTransform referenceTransform)
        {
            _referenceTransform = referenceTransform;
            _controlled = referenceTransform != null;
        }

        /// <summary>
        /// The local-to-offset matrix reduces to the inverse model matrix, so the offset becomes
        /// the current local pose seen in the model's frame, and the desired pose becomes the
        /// current pose. Example: a model at (0,1,0) with no rotation and unit scale, and a
        /// transform at (3,1,0), give an offset position of (3,0,0). Scale is not changed.
        /// </summary>
        void CalculateOffsetFromLocal()
        {
            var localToOffsetMatrix = GetLocalToOffsetMatrix();
            _offsetPosition = localToOffsetMatrix.MultiplyPoint(_transform.localPosition);
            _offsetRotation = localToOffsetMatrix.rotation * _transform.localRotation;
            _desiredPosition = _transform.localPosition;
            _desiredRotation = _transform.localRotation;
        }

        /// <summary>
        /// A node missing from the end pose falls back to the model pose. Offsets are zeroed and
        /// matrices cleared because the animation pose replaces them.
        /// </summary>
        void TransitionToAnimationRecursivly(SceneObjectAnimator.AnimationTransition transition)
        {
            SceneObjectAnimator.AnimationSnapshot pose;
            if (transition.EndPose.TryGetValue(Id, out pose))
            {
                _desiredPosition = pose.Position;
                _desiredRotation = pose.Rotation;
                _desiredScale = _modelScale;
            }
            else
            {
                _desiredPosition = _modelPosition;
                _desiredRotation = _modelRotation;
                _desiredScale = _modelScale;
            }

            _offsetPosition = Vector3.zero;
            _offsetRotation = Quaternion.identity;
            InvalidateMatrices();

            foreach (var child in _children)
            {
                child.TransitionToAnimationRecursivly(transition);
            }
        }

        /// <summary>
        /// Does nothing unless the controller reports a dirty cache. Otherwise it assigns an
        /// expander to every node of the subtree, keyed by node id, root id and the root's expand
        /// point, then clears the flag.
        /// </summary>
        void SetExpander(SceneObjectView rootView)
        {
            if (!_modelExpanderController.TransformCacheDirty)
                return;

            SetExpanderRecursively(rootView);
            _modelExpanderController.TransformCacheDirty = false;
        }

        void SetExpanderRecursively(SceneObjectView rootView)
        {
            _modelExpander = _modelExpanderController.GetModelExpander(Id, rootView.Id, rootView.ExpandPoint.Value);

            foreach (var child in _children)
            {
                child.SetExpanderRecursively(rootView);
            }
        }

        /// <summary>
        /// Refuses to run, and does not descend, while the cache is dirty or no expander is set.
        /// Non-root nodes take their pose from the expander at the root's expand percent. A node
        /// that is itself an expand root keeps its model × offset pose.
        /// </summary>
        void ExpandRecursively(SceneObjectView rootView)
        {
            if (_modelExpanderController.TransformCacheDirty || _modelExpander == null)
            {
                Log.Error("model expander cache is dirty, setting the model expander in this state will give you invalid values.");
                return;
            }

            _isExpandDirty = false;
            if (!_isExpandRootEnabled.Value)
            {
                // The out parameters write straight into the desired pose fields.
                _modelExpander.GetTransformData(rootView.ExpandPercent.Value, out _desiredPosition, out _desiredRotation);
                _desiredScale = _modelScale;
                InvalidateMatrices();
            }
            else
            {
                var transform = GetLocalMatrix();
                _desiredPosition = transform.MultiplyPoint(Vector3.zero);
                _desiredRotation = transform.rotation * Quaternion.identity;
                _desiredScale = _modelScale;
            }

            foreach (var child in _children)
            {
                child.ExpandRecursively(rootView);
            }
        }

        /// <summary>
        /// Pushes the render state to the light, particle system, video and every renderer view.
        /// </summary>
        void SetEnabled(bool enable)
        {
            _renderEnabled = enable;

            if (_light != null)
            {
                _light.enabled = _renderEnabled;
            }

            if (_particleSystem != null)
            {
                if (_renderEnabled)
                {
                    _particleSystem.Play();
                }
                else
                {
                    // Stop(false) stops this particle system without its children, and Clear
                    // removes live particles so none remain visible.
                    _particleSystem.Stop(false);
                    _particleSystem.Clear();
                }
            }

            if (_videoHandle != null)
            {
                if (_renderEnabled)
                {

                    _videoHandle.Mute(_mediaSettings.Mute.HasValue ? _mediaSettings.Mute.Value : MediaSettings.Defaults.Mute);
                    // A finished non-looping video is not restarted when rendering is re-enabled.
                    if (_videoHandle.LoopVideo || !_videoHandle.IsLoopPointReached)
                    {
                        _videoHandle.Play();
                    }
                }
                else
                {
                    // Hidden video is muted as well as paused.
                    _videoHandle.Mute(true);
                    _videoHandle.Pause();
                }
            }

            foreach (var renderer in _rendererViews)
            {
                renderer.SetEnabled(_renderEnabled);
            }
        }

        /// <summary>
        /// A change in active state marks materials dirty, so they are rebuilt once the object is
        /// active again, since LateTick skips inactive nodes.
        /// </summary>
        void UpdateActiveInHierarchyState()
        {
            var newState = _gameObject.activeInHierarchy;
            if (newState != _isActiveInHierarchy)
            {
                _isDirty = true;
            }
            _isActiveInHierarchy = newState;
        }

        /// <summary>
        /// Tears down the current texture or video and lets each renderer view rebuild. Media is
        /// then loaded again only for ColoredTexture or NoEffect overlays that have a file id set.
        /// </summary>
        void UpdateMaterials()
        {
            if (_isStatic)
                return;

            //capture playback time before removing the video player
            if (_videoHandle != null && _mediaSettings.FileId == _videoHandle.FileId)
            {
                // The position is saved only while the handle still plays the current file.
                _videoHandlePlaybackTime = _videoHandle.PlaybackTime;
            }

            // Any pending load is cancelled before the handles it would fill are released.
            _cancellationToken?.Cancel();
            _textureHandle?.Dispose();
            _videoHandle?.Dispose();

            _cancellationToken = null;
            _textureHandle = null;
            _videoHandle = null;

            foreach (var renderer in _rendererViews)
            {
                renderer.UpdateMaterials();
            }

            if (_overlayType == SceneObjectChangeData.OverlayTypes.ColoredTexture || _overlayType == SceneObjectChangeData.OverlayTypes.NoEffect)
            {
                if (_mediaSettings.FileId != null && _mediaSettings.FileId.Value != Guid.Empty)
                {
                    _cancellationToken = new CancellationTokenSource();
                    GenerateAssetMaterialOverrides(_cancellationToken.Token);
                }
            }
        }

        /// <summary>
        /// An id without an asset entry is treated as an image. The token is checked once before
        /// loading, and a cancelled token throws OperationCanceledException here. Any other file
        /// type loads nothing.
        /// </summary>
        void GenerateAssetMaterialOverrides(CancellationToken token)
        {
            var assetId = (EntryKey)_mediaSettings.FileId.Value;
            var entry = _assetManager.FindEntry(assetId);
            var fileType = entry?.FileType ?? MtFileTypes.Image;
            var idenifier = entry != null ? (Guid)entry.Key : Guid.Empty;

            token.ThrowIfCancellationRequested();
            switch (fileType)
            {
                case MtFileTypes.Image:
                case MtFileTypes.Sprite:
                    _textureHandle = _assetManager.Load<Texture2D>(assetId);
                    // The subscription is added to the handle, so disposing the handle also ends
                    // it.
                    _textureHandle.LoadContentStream.Subscribe(OnTextureContentChanged).AddTo(_textureHandle);
                    break;
                case MtFileTypes.Video:
                    var playbackMode = _mediaSettings?.PlaybackMode ?? MediaSettings.Defaults.PlaybackMode;
                    var mute = _mediaSettings?.Mute ?? MediaSettings.Defaults.Mute;
                    // The last argument is true only when rendering is enabled and mute is
                    // requested.
                    _videoHandle = _videoPlayerManager.GetVideoPlayer(idenifier, _gameObject, playbackMode, _renderEnabled && mute);
                    _videoHandle.IsPrepared.Subscribe(OnVideoPlayerPrepared).AddTo(_videoHandle);
                    break;
            }
        }

        /// <summary>
        /// Teleport areas are marked through the GameObject tag.
        /// </summary>
        void OnIsTeleportableChanged(bool value)
        {
            if (value)
            {
                SetTag("VrTeleport");
            }
            else
            {
                SetTag("Untagged");
            }
        }

        /// <summary>
        /// Skips when the tag is unchanged. Otherwise it sets the tag on this GameObject and on
        /// each renderer view's GameObject.
        /// </summary>
        void SetTag(string tag)
        {
            if (_tag != tag)
            {
                _tag = tag;
                _gameObject.tag = _tag;

                foreach (var renderView in _rendererViews)
                {
                    renderView.GameObject.tag = _tag;
                }
            }
        }

        /// <summary>
        /// Every renderer view receives the same texture each time the load stream emits.
        /// </summary>
        void OnTextureContentChanged(Texture2D texture)
        {
            foreach (var rendererView in _rendererViews)
            {
                rendererView.SetTexture(texture);
            }
        }

        /// <summary>
        /// The saved playback position is restored only when the video is about to play, and a
        /// hidden or disabled node is paused instead. The video texture goes to the renderers in
        /// either case.
        /// </summary>
        void OnVideoPlayerPrepared(bool isPrepared)
        {
            if (isPrepared && _videoHandle != null)
            {
                if (_enabled && _isVisible.Value)
                {
                    if (_videoHandlePlaybackTime != null)
                        _videoHandle.PlaybackTime = _videoHandlePlaybackTime.Value;

                    _videoHandle.Play();
                }
                else
                {
                    _videoHandle.Pause();
                }

                foreach (var rendererView in _rendererViews)
                {
                    rendererView.SetTexture(_videoHandle.VideoTexture);
                }
            }
        }

        /// <summary>
        /// True if any candidate is a strict ancestor. An empty sequence gives false.
        /// </summary>
        public bool HasViewAsParentAny(IEnumerable<SceneObjectView> possibleParents)
        {
            foreach (var possibleParent in possibleParents)
            {
                if (HasViewAsParent(possibleParent))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Walks up the parent chain; the node itself does not count.
        /// </summary>
        public bool HasViewAsParent(SceneObjectView possibleParent)
        {
            var sceneObjParent = _parent;
            while (sceneObjParent != null)
            {
                if (sceneObjParent != null && sceneObjParent == possibleParent)
                    return true;
                sceneObjParent = sceneObjParent._parent;
            }

            return false;
        }

        public bool ViewIsParentOrSelf(SceneObjectView possibleParent)
        {
            if (possibleParent == this)
                return true;
            return HasViewAsParent(possibleParent);
        }

        /// <summary>
        /// True only when this node and every ancestor still hold a cached global matrix. A single
        /// invalidated ancestor forces regeneration, because global matrices chain down from the
        /// root.
        /// </summary>
        bool ValidateGlobal()
        {
            var sceneObjParent = this;
            while (sceneObjParent != null)
            {
                if (!sceneObjParent._globalMatrix.HasValue)
                    return false;
                sceneObjParent = sceneObjParent._parent;
            }
            return true;
        }

        Matrix4x4 GetLocalMatrix()
        {
            if (!_localMatrix.HasValue)
            {
                GenerateLocalMatrices();
            }
            return _localMatrix.Value;
        }

        public Matrix4x4 GetGlobalMatrix()
        {
            if (!ValidateGlobal())
            {
                GenerateGlobalMatrices();
            }
            return _globalMatrix.Value;
        }

        /// <summary>
        /// global = parent global × local. globalToLocal = local × global⁻¹ reduces to the parent's
        /// inverse global matrix, and localToGlobal reduces to the parent's global matrix. Children
        /// are invalidated because their global matrices depend on this one.
        /// </summary>
        void GenerateGlobalMatrices()
        {
            var parentMatrix = _parent != null
                               ? _parent.GetGlobalMatrix()
                               : Matrix4x4.identity;
            _globalMatrix = parentMatrix * GetLocalMatrix();
            _globalToLocalMatrix = _localMatrix.Value * _globalMatrix.Value.inverse;
            _localToGlobalMatrix = _globalToLocalMatrix.Value.inverse;
            foreach (var child in _children)
            {
                child.InvalidateMatrices();
            }
        }

        /// <summary>
        /// local = model × offset, where the offset matrix is built with unit scale. localToOffset
        /// = offset × local⁻¹ reduces to the model's inverse. Children are invalidated because
        /// their global matrices include this local matrix.
        /// </summary>
        void GenerateLocalMatrices()
        {
            var offsetMatrix = Matrix4x4.TRS(_offsetPosition, _offsetRotation, Vector3.one);
            _localMatrix = _modelMatrix * offsetMatrix;
            _localToOffsetMatrix = offsetMatrix * _localMatrix.Value.inverse;

            foreach (var child in _children)
            {
                child.InvalidateMatrices();
            }
        }

        /// <summary>
        /// The next getter call regenerates these caches, and ValidateGlobal makes each descendant
        /// regenerate its global matrix as well.
        /// </summary>
        void InvalidateMatrices()
        {
            _globalToLocalMatrix = null;
            _globalMatrix = null;
            _localMatrix = null;
        }
    }
}
