/*
 * Keeps one animated avatar per user in the explorer user dictionary and handles group teleport
 * commands for the local client. The outer handler creates an AvatarInfo through a factory for
 * each user already present at Initialize and for each user added later, and disposes it when that
 * user is removed or the dictionary is reset. Subclasses drive per-frame work by calling
 * SyncAvatarPositions once Reinitialize has run, and must override ApplyBeaconPosition, whose base
 * version throws. Each AvatarInfo turns user change events into dirty flags, applies them in
 * LateTick, and then interpolates the body, hands, nametag and colors between the last two
 * received poses in UpdateTransforms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using UniRx;
using Mgui = ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    public class AvatarHandlerBase : DisposableCollectorBase, IInitializable
    {
        /// <summary>
        /// Disposed and cleared in Dispose along with the avatars.
        /// </summary>
        private readonly Dictionary<string, CompositeDisposable> _userSubscriptions = new Dictionary<string, CompositeDisposable>();
        /// <summary>
        /// One avatar per user, keyed by UserId; AddUser uses Dictionary.Add, so a second add for
        /// the same id throws instead of replacing the existing entry.
        /// </summary>
        private readonly Dictionary<string, AvatarInfo> _avatarInfos = new Dictionary<string, AvatarInfo>();

        private ExplorerSceneController _sceneController;
        private SerializationManager _serializationManager;
        private AvatarInfo.Factory _avatarInfoFactory;
        private ModelManager _modelManager;

        protected ExplorerUserManager _explorerUserManager;
        protected ExplorerClient _explorerClient;
        protected Settings _settings;
        protected PublishData _publishData;
        /// <summary>
        /// Set only by Reinitialize; until then SyncAvatarPositions returns without touching any
        /// avatar.
        /// </summary>
        protected bool _initialized;
        
        [Inject]
        public void Construct(
            ExplorerSceneController sceneController,
            SerializationManager serializationManager,
            ExplorerUserManager explorerUserManager,
            AvatarInfo.Factory avatarInfoFactory,
            ExplorerClient explorerClient,
            Settings settings,
            ModelManager modelManager)
        {
            _sceneController = sceneController;
            _serializationManager = serializationManager;
            _explorerUserManager = explorerUserManager;
            _avatarInfoFactory = avatarInfoFactory;
            _explorerClient = explorerClient;
            _settings = settings;
            _modelManager = modelManager;
        }
        
        /// <summary>
        /// The subscriptions are made before the loop over existing users, so users added after the
        /// loop are still picked up. Avatars are built here for users who were already present,
        /// because ObserveAdd only reports later additions.
        /// </summary>
        public virtual void Initialize()
        {
            // Listen for stream updates
            _sceneController.ArAnchorStatusChanged
                .Subscribe(UpdateAvatarOnArStateChange)
                .AddTo(this);

            // Listen to users joining/leaving
            _explorerUserManager.UserDictionary.ObserveAdd()
                .Subscribe(OnUserDictionaryAdd)
                .AddTo(this);
            // Removal disposes the user's AvatarInfo, which returns its model to the pool.
            _explorerUserManager.UserDictionary.ObserveRemove()
                .Subscribe(OnUserDictionaryRemove)
                .AddTo(this);
            // A reset gives no per-user events, so every avatar is torn down at once.
            _explorerUserManager.UserDictionary.ObserveReset()
                .Subscribe(OnUserDictionaryClear)
                .AddTo(this);

            // Join situation
            _explorerClient.SubscribeToCommand(CommandTypes.GroupTeleport, ClientGroupTeleportedReceived);
            foreach (var user in _explorerUserManager.UserDictionary)
            {
                AddUser(user.Value);
            }
        }

        public override void Dispose()
        {
            // Unsubscribing first stops teleport commands from arriving while the avatars below
            // are being disposed.
            _explorerClient.UnsubscribeFromCommand(CommandTypes.GroupTeleport, ClientGroupTeleportedReceived);
            foreach (var userSubscriptions in _userSubscriptions.Values)
            {
                userSubscriptions.Dispose();
            }
            foreach (var avatarInfos in _avatarInfos.Values)
            {
                avatarInfos.Dispose();
            }

            _userSubscriptions.Clear();
            _avatarInfos.Clear();
            // The base call runs last and disposes the subscriptions that Initialize added with
            // AddTo(this).
            base.Dispose();
        }

        /// <summary>
        /// Stores the publish data and enables SyncAvatarPositions; it can be called again to
        /// replace the data.
        /// </summary>
        public void Reinitialize(PublishData publishData)
        {
            _publishData = publishData;
            _initialized = true;
        }

        private void OnUserDictionaryAdd(DictionaryAddEvent<string, ExplorerUser> addEvent)
        {
            AddUser(addEvent.Value);
        }

        private void OnUserDictionaryRemove(DictionaryRemoveEvent<string, ExplorerUser> removeEvent)
        {
            var user = removeEvent.Value;

            // A user with no tracked avatar is ignored, so a remove for an unknown id does
            // nothing.
            if (_avatarInfos.TryGetValue(user.UserId, out var avatarInfo))
            {
                _avatarInfos.Remove(user.UserId);
                avatarInfo.Dispose();
            }
        }
        
        private void OnUserDictionaryClear(Unit obj)
        {
            foreach (var avatarInfo in _avatarInfos)
            {
                avatarInfo.Value.Dispose();
            }
            _avatarInfos.Clear();
        }
        
        /// <summary>
        /// The factory resolves the AvatarInfo's other dependencies from the container and passes
        /// in this user; no model is built here, because the avatar loads later in LateTick once
        /// connected.
        /// </summary>
        private void AddUser(ExplorerUser user)
        {
            // Build the avatar
            var avatarInfo = _avatarInfoFactory.Create(user);
            _avatarInfos.Add(user.UserId, avatarInfo);
        }
        
        private void ClientGroupTeleportedReceived(CommandMessage msg)
        {
            // The payload is a binary list of per-user beacon entries, and only the entry for this
            // client's UserId matters.
            var userBeacon = _serializationManager
                .DeserializeFromBinary<List<BeaconTeleportData>>(msg.Bytes)
                .FirstOrDefault(curr => curr.UserId == _explorerClient.UserId);
            // Covers the case where no entry matches this client: the command is marked complete
            // and nothing moves.
            if (userBeacon.UserId != _explorerClient.UserId)
            {
                _explorerClient.CommandComplete();
                return;
            }
            
            // Not in AR mode
            if (_sceneController.ActiveSceneMode.Value != SceneManager.SceneMode.Ar)
            {
                // Stored beacon positions are scaled component-wise into model space, so (2, 0, 4)
                // with a ScaleVector of (0.5, 0.5, 0.5) becomes (1, 0, 2). In AR mode this step is
                // skipped, but the command is still completed below.
                ApplyBeaconPosition(msg.Position, Vector3.Scale(userBeacon.Position, _modelManager.ScaleVector), userBeacon.LookAt);
            }

            _explorerClient.CommandComplete();
        } 
        
        /// <summary>
        /// Subclasses must override this before a teleport reaches a non-AR scene, because the base
        /// version always throws.
        /// </summary>
        protected virtual void ApplyBeaconPosition(Vector3 beaconPosition, Vector3 userPosition, Vector3 facingDirection)
        {
            throw Assert.CreateException("ClientBeaconAppliedReceived not implemented");
        }
        
        /// <summary>
        /// Each avatar first runs LateTick, so pending model, color and pose changes are applied,
        /// and then UpdateTransforms interpolates with the new state in the same frame.
        /// </summary>
        protected void SyncAvatarPositions(Vector3 cameraPosition)
        {
            if (!_initialized)
            {
                return;
            }
            
            foreach (var avatarInfo in _avatarInfos.Values)
            {
                avatarInfo.LateTick();
                avatarInfo.UpdateTransforms(cameraPosition);

                // The local user's own avatar is always hidden; other avatars are hidden while AR
                // is searching for its anchor.
                if (avatarInfo.ExplorerUser.UserId == _explorerClient.UserId)
                {
                    avatarInfo.SetVisibility(false);
                }
                else
                {
                    avatarInfo.SetVisibility(!_sceneController.IsArSearching);
                }
            }
        }
        
        /// <summary>
        /// Runs on every AR anchor status change and applies the same searching rule as
        /// SyncAvatarPositions. For the local user's avatar this can turn it on until the next sync
        /// hides it again.
        /// </summary>
        private void UpdateAvatarOnArStateChange()
        {
            foreach (var avatarInfo in _avatarInfos.Values)
            {
                avatarInfo.SetVisibility(!_sceneController.IsArSearching);
            }
        }

        /// <summary>
        /// Owns the pooled model for one user. Its event handlers only set flags, and LateTick
        /// turns those flags into a rebuild, a recolor or a new interpolation segment.
        /// </summary>
        public class AvatarInfo : DisposableCollectorBase, ILateTickable
        {
            private const string _accentColorNameBase = "AccentColor";

            private readonly RenderingPipelineManager _renderingPipelineManager;
            private readonly AvatarModelPool _avatarModelPool;
            private readonly AsyncProcessor _asyncProcessor;
            private readonly ExplorerClient _explorerClient;
            private readonly MaterialCache _materialCache;
            private readonly ExplorerUser _explorerUser;
            private readonly Settings _settings;
            private readonly IInstantiator _instantiator;
            private readonly ModelManager _modelManager;

            /// <summary>
            /// Scratch map reused on every recolor and handed to MaterialCache.GetPalette; only the
            /// single color key for the current pipeline is written each time.
            /// </summary>
            private readonly SortedList<string, object> _materialProperties = new SortedList<string, object>();
            /// <summary>
            /// One entry per MeshRenderer on the current model, holding its original materials so
            /// Cleanup can restore them.
            /// </summary>
            private readonly List<RendererInfo> _rendererInfos = new List<RendererInfo>();

            private Transform _root;
            private Transform _body;
            private Transform _leftHand;
            private Transform _rightHand;
            private Transform _nameTransform;

            private Mgui.MgCanvas _canvas;
            private Mgui.IMgText _text;

            /// <summary>
            /// Start and end poses of the current interpolation segment; LateTick swaps the two
            /// objects instead of allocating new ones.
            /// </summary>
            private AvatarPosition _start;
            private AvatarPosition _end;

            private bool _isModelDirty;
            private bool _isColorDirty;
            private bool _isPositionDirty;
            /// <summary>
            /// Nametag alpha computed in UpdateTransforms and applied to the text in UpdateColor.
            /// </summary>
            private float _fade;
            private bool _isLoaded;
            private bool _isInvited;
            private bool _isPresenter;
            private bool _isConnected;
            private string _avatarType;
            private RenderPipelineType _pipelineType;

            private DateTime _startTime;
            private DateTime _endTime;
            /// <summary>
            /// The nametag anchor's local position on the model when it was built, used both as an
            /// offset from the body and as the value restored in Cleanup.
            /// </summary>
            private Vector3 _nameOffset;

            public AvatarInfo(
                RenderingPipelineManager renderingPipelineManager,
                AvatarModelPool avatarModelPool,
                AsyncProcessor asyncProcessor,
                ExplorerClient explorerClient,
                MaterialCache materialCache,
                ExplorerUser explorerUser,
                Settings settings,
                IInstantiator instantiator,
                ModelManager modelManager)
            {
                _renderingPipelineManager = renderingPipelineManager;
                _avatarModelPool = avatarModelPool;
                _asyncProcessor = asyncProcessor;
                _explorerClient = explorerClient;
                _materialCache = materialCache;
                _explorerUser = explorerUser;
                _settings = settings;
                _instantiator = instantiator;
                _modelManager = modelManager;

                // Both poses start from the same data, so the first interpolation begins with no
                // jump.
                _start = new AvatarPosition(_explorerUser.Avatar);
                _end = new AvatarPosition(_explorerUser.Avatar);

                _avatarType = _explorerUser.Avatar.AvatarType.Value;
                _isPresenter = _explorerUser.IsPresenter.Value;

                _renderingPipelineManager.RenderPipelineChangedStream
                    .Subscribe(OnRenderPipelineChanged)
                    .AddTo(this);
                _explorerUser.IsConnected
                    .Subscribe(OnIsConnectedChanged)
                    .AddTo(this);
                _explorerUser.IsPresenter
                    .Subscribe(OnIsPresenterChanged)
                    .AddTo(this);
                _explorerUser.IsInvited
                    .Subscribe(OnIsInvitedChanged)
                    .AddTo(this);
                _explorerUser.Username
                    .Subscribe(OnUsernameChanged)
                    .AddTo(this);
                _explorerUser.Avatar.PositionChangedStream
                    .Subscribe(OnAvatarPositionUpdated)
                    .AddTo(this);
                _explorerUser.Avatar.AvatarType
                    .Subscribe(OnAvatarTypeChanged)
                    .AddTo(this);
                _explorerUser.Avatar.AvatarColor1
                    .Subscribe(OnAvatarColorsUpdated)
                    .AddTo(this);
                _explorerUser.Avatar.AvatarColor2
                    .Subscribe(OnAvatarColorsUpdated)
                    .AddTo(this);
                _explorerUser.Avatar.AvatarColor3
                    .Subscribe(OnAvatarColorsUpdated)
                    .AddTo(this);
                _explorerUser.Avatar.AvatarColor4
                    .Subscribe(OnAvatarColorsUpdated)
                    .AddTo(this);
                _explorerUser.Avatar.AvatarColor5
                    .Subscribe(OnAvatarColorsUpdated)
                    .AddTo(this);
            }

            /// <summary>
            /// Returns the model to the pool before the base call disposes the event subscriptions.
            /// </summary>
            public override void Dispose()
            {
                Cleanup();
                base.Dispose();
            }

            public bool IsPresenter => _isPresenter;
            public ExplorerUser ExplorerUser => _explorerUser;

            /// <summary>
            /// Zenject placeholder factory: Create(user) builds an AvatarInfo with that user and
            /// resolves its other constructor arguments from the container.
            /// </summary>
            public class Factory : PlaceholderFactory<ExplorerUser, AvatarInfo>
            {
            }

            [Serializable]
            public class Settings
            {
                public GameObject UsernamePrefab;
                /// <summary>
                /// Both distances are multiplied by the magnitude of the body's local scale in
                /// UpdateTransforms.
                /// </summary>
                public float BeginFadeDistance;
                public float CompleteFadeDistance;
            }

            public void LateTick()
            {
                // While disconnected, the dirty flags are kept but not applied; a reconnect also
                // sets _isModelDirty.
                if (!_isConnected)
                    return;
                
                // The rebuild runs before the color step, so its _isLoaded and _isColorDirty
                // settings let the new model be recolored in this same call.
                if (_isModelDirty)
                {
                    RebuildAvatar();
                    _isModelDirty = false;
                }

                if (_isLoaded && _isColorDirty)
                {
                    UpdateColor();
                    _isColorDirty = false;
                }

                if (_isPositionDirty)
                {
                    // A new segment lasts one sync interval: with SyncIntervalMs at 100, the
                    // avatar reaches the new pose 100 ms after this tick.
                    _startTime = DateTime.Now;
                    _endTime = _startTime + TimeSpan.FromMilliseconds(_explorerClient.SyncIntervalMs);

                    // The old end becomes the new start and the freed object receives the latest
                    // data. Motion therefore resumes from the previous target, not from the pose
                    // drawn mid-way through it.
                    var temp = _start;
                    _start = _end;
                    _end = temp;

                    _end.Apply(_explorerUser.Avatar);

                    _isPositionDirty = false;
                }
            }

            public void UpdateTransforms(Vector3 cameraPosition)
            {
                // Nothing is drawn without a loaded model, including after Cleanup on disconnect.
                if (!_isLoaded || !_isConnected)
                {
                    return;
                }

                // Fraction of the segment elapsed, capped at 1 once the end time passes. For
                // example, 50 ms into a 100 ms segment gives 0.5.
                var progress = DateTime.Now >= _endTime
                    ? 1
                    : (float) ((DateTime.Now - _startTime).TotalSeconds / (_endTime - _startTime).TotalSeconds);

                if (_body != null)
                {
                    // The body's scale is interpolated between the values OneOver returns for the
                    // two base scales.
                    _body.localScale = Vector3.Lerp(
                        _start.BaseScale.OneOver(),
                        _end.BaseScale.OneOver(),
                        progress
                    );
                    _body.localPosition = Vector3.Lerp(_start.BasePosition, _end.BasePosition, progress);
                    _body.localRotation = Quaternion.Slerp(_start.BaseRotation, _end.BaseRotation, progress);

                    // Update the fade based on distance to camera
                    var globalScale = _body.localScale.magnitude;
                    var beginFade = _settings.BeginFadeDistance * globalScale;
                    var completeFade = _settings.CompleteFadeDistance * globalScale;
                    var distance = Vector3.Distance(cameraPosition, _body.position);
                    // Presenters, and any avatar at or beyond beginFade, get 1. Nearer avatars
                    // fall off linearly: with beginFade 2 and completeFade 1, a distance of 1.5
                    // gives 0.5. The value is not clamped, so a distance of 0.5 gives -0.5.
                    var fade = (_isPresenter || distance >= beginFade ? 1f : (distance - completeFade) / (beginFade - completeFade));
                    _fade = fade;

                    // Nametag always faces user
                    if (_nameTransform != null)
                    {
                        var bodyPosition = _body.position;
                        // The vertical component is dropped so the tag only turns about the up
                        // axis, with its forward pointing horizontally from the camera toward the
                        // avatar.
                        var vectorToCamera = new Vector3(bodyPosition.x - cameraPosition.x, 0, bodyPosition.z - cameraPosition.z);

                        _nameTransform.localScale = _body.localScale;

                        // A zero vector means the camera is directly above or below; the tag's
                        // position and rotation then stay as they were, since LookRotation has no
                        // direction to use.
                        if (vectorToCamera != Vector3.zero)
                        {
                            // The offset scales with the body: an offset of (0, 2, 0) on a body
                            // scaled to 0.5 puts the tag 1 unit above the body's local position.
                            _nameTransform.localPosition = _body.localPosition + Vector3.Scale(_nameOffset, _body.localScale);
                            _nameTransform.rotation = Quaternion.LookRotation(vectorToCamera, Vector3.up);
                        }
                    }
                }

                if (_leftHand != null)
                {
                    // The active state changes only when it differs from the enabled flag, so
                    // SetActive is not called every frame.
                    if (_explorerUser.Avatar.LeftHandEnabled && !_leftHand.gameObject.activeSelf)
                    {
                        _leftHand.gameObject.SetActive(true);
                    }
                    else if (!_explorerUser.Avatar.LeftHandEnabled && _leftHand.gameObject.activeSelf)
                    {
                        _leftHand.gameObject.SetActive(false);
                    }

                    // Hands are placed in world space, unlike the body, which is placed in local
                    // space.
                    _leftHand.position = Vector3.Lerp(_start.LeftHandPosition, _end.LeftHandPosition, progress);
                    _leftHand.rotation = Quaternion.Slerp(_start.LeftHandRotation, _end.LeftHandRotation, progress);
                }

                if (_rightHand != null)
                {
                    if (_explorerUser.Avatar.RightHandEnabled && !_rightHand.gameObject.activeSelf)
                    {
                        _rightHand.gameObject.SetActive(true);
                    }
                    else if (!_explorerUser.Avatar.RightHandEnabled && _rightHand.gameObject.activeSelf)
                    {
                        _rightHand.gameObject.SetActive(false);
                    }

                    _rightHand.position = Vector3.Lerp(_start.RightHandPosition, _end.RightHandPosition, progress);
                    _rightHand.rotation = Quaternion.Slerp(_start.RightHandRotation, _end.RightHandRotation, progress);
                }

                // Materials are recolored on every call, not only when colors change, so the text
                // alpha tracks _fade each frame.
                UpdateColor();
            }

            public void SetVisibility(bool visible)
            {
                if (!_isLoaded || !_isConnected)
                {
                    return;
                }

                // Uninvited users stay hidden whatever is asked; the visible argument only matters
                // for invited ones.
                if (_isInvited)
                {
                    _root.gameObject.SetActive(visible);
                }
                else
                {
                    _root.gameObject.SetActive(false);
                }
            }

            private void OnRenderPipelineChanged()
            {
                _isModelDirty = true;
            }

            /// <summary>
            /// Disconnecting returns the model to the pool at once; connecting only flags a
            /// rebuild, which LateTick performs.
            /// </summary>
            private void OnIsConnectedChanged(bool isConnected)
            {
                _isConnected = isConnected;
                if (_isConnected)
                {
                    _isModelDirty = true;
                }
                else
                {
                    Cleanup();
                }
            }
            
            private void OnIsPresenterChanged(bool isPresenter)
            {
                _isPresenter = isPresenter;
                RefreshUsername();
            }

            private void OnIsInvitedChanged(bool isInvited)
            {
                _isInvited = isInvited;
                SetVisibility(!_isInvited);
            }

            private void OnUsernameChanged(string username)
            {
                RefreshUsername();
            }

            private void OnAvatarPositionUpdated()
            {
                _isPositionDirty = true;
            }

            private void OnAvatarTypeChanged()
            {
                _isModelDirty = true;
            }

            private void OnAvatarColorsUpdated()
            {
                _isColorDirty = true;
            }

            /// <summary>
            /// Does nothing before BuildAvatar has found a text component; BuildAvatar calls this
            /// once the text exists.
            /// </summary>
            private void RefreshUsername()
            {
                if (_text == null)
                {
                    return;
                }
                
                if (_explorerUser.IsPresenter.Value)
                {
                    // Presenters get a "Presenter " prefix before their username.
                    _text.Text = $"Presenter {_explorerUser.Username.Value}";
                }
                else
                {
                    _text.Text = _explorerUser.Username.Value;
                }
            }

            private void UpdateColor()
            {
                foreach (var rendererInfo in _rendererInfos)
                {
                    // The loop starts from the stored original materials, so each recolor replaces
                    // slots from the originals and not from palette copies made by an earlier
                    // pass.
                    var materials = rendererInfo.Materials.ToArray();

                    for (var index = 0; index < rendererInfo.IsColorable.Length; index++)
                    {
                        var isColorable = rendererInfo.IsColorable[index];

                        if (isColorable)
                        {
                            // The built-in pipeline reads the color from _Color, while other
                            // pipelines read _BaseColor.
                            if (_pipelineType == RenderPipelineType.BuiltIn)
                            {
                                _materialProperties["_Color"] = GetColorFromId(rendererInfo.AccentId[index]);
                            }
                            else
                            {
                                _materialProperties["_BaseColor"] = GetColorFromId(rendererInfo.AccentId[index]);
                            }

                            materials[index] = _materialCache.GetPalette(materials[index], _materialProperties);
                        }
                    }

                    // Non-colorable slots keep their original materials.
                    rendererInfo.Renderer.sharedMaterials = materials;
                }

                if (_text != null)
                {
                    _text.Color = _text.Color.ChangeAlpha(_fade);
                }
            }

            /// <summary>
            /// Accent ids 1 to 5 map to the user's five avatar colors; any other id, such as one
            /// from a material named AccentColor0, throws.
            /// </summary>
            private Color GetColorFromId(int id)
            {
                switch (id)
                {
                    case 1:
                        return _explorerUser.Avatar.AvatarColor1.Value;
                    case 2:
                        return _explorerUser.Avatar.AvatarColor2.Value;
                    case 3:
                        return _explorerUser.Avatar.AvatarColor3.Value;
                    case 4:
                        return _explorerUser.Avatar.AvatarColor4.Value;
                    case 5:
                        return _explorerUser.Avatar.AvatarColor5.Value;
                    default:
                        throw Assert.CreateException("Avatar color doesn't exist for id '{0}'", id);
                }
            }

            /// <summary>
            /// Must run before a rebuild reads the new avatar type, because the model is returned
            /// to the pool under the type and pipeline it was allocated with.
            /// </summary>
            private void Cleanup()
            {
                _isLoaded = false;

                if (_root != null)
                {
                    foreach (var rendererInfo in _rendererInfos)
                    {
                        // The original materials are put back so the pooled model carries none of
                        // this user's palette materials.
                        rendererInfo.Renderer.sharedMaterials = rendererInfo.Materials;
                    }

                    // A model without a nametag anchor got no canvas.
                    if (_nameTransform != null)
                    {
                        GameObject.Destroy(_canvas.gameObject);
                        // The anchor's local transform is restored because UpdateTransforms moved
                        // and rotated it.
                        _nameTransform.localPosition = _nameOffset;
                        _nameTransform.localRotation = Quaternion.identity;
                    }
                    _avatarModelPool.Return(_avatarType, _pipelineType, _root.gameObject);
                    _root = null;
                    _nameTransform = null;
                    _rendererInfos.Clear();
                }
            }

            /// <summary>
            /// A null or empty avatar type leaves no model, so _isLoaded stays false and the
            /// drawing methods return early.
            /// </summary>
            private void RebuildAvatar()
            {
                Cleanup();

                _avatarType = _explorerUser.Avatar.AvatarType.Value;
                _isPresenter = _explorerUser.IsPresenter.Value;

                if (!string.IsNullOrEmpty(_avatarType))
                {
                    BuildAvatar(_avatarType);
                }
            }

            private void BuildAvatar(string avatarType)
            {
                // The pool also reports the render pipeline the model was made for; Cleanup later
                // returns the model under that pipeline.
                var model = _avatarModelPool.Alloc(avatarType, out var pipelineType);
                var usernameTransform = _instantiator.InstantiatePrefab(_settings.UsernamePrefab).transform;

                _pipelineType = pipelineType;

                _root = model.transform;
                _root.name = $"Avatar - {_explorerUser.UserId}";
                _root.SetParent(_modelManager.ScalarRoot.transform);
                _root.transform.localScale = Vector3.one;
                _root.gameObject.SetLayerRecursively(LayerMask.NameToLayer("VisibleLit"));

                // GetComponentsInChildren includes the root itself, and a missing Body, HandLeft,
                // HandRight or Username part is left null and skipped when drawing.
                var transforms = model.GetComponentsInChildren<Transform>();
                _body = GetTrandformWithName("Body", transforms);
                _leftHand = GetTrandformWithName("HandLeft", transforms);
                _rightHand = GetTrandformWithName("HandRight", transforms);
                _nameTransform = GetTrandformWithName("Username", transforms);

                if (_nameTransform != null)
                {
                    // The anchor's current local position is taken as the nametag offset and is
                    // restored to the anchor in Cleanup.
                    _nameOffset = _nameTransform.localPosition;

                    usernameTransform.SetParent(_nameTransform);
                    usernameTransform.localPosition = Vector3.zero;
                    usernameTransform.localRotation = Quaternion.identity;
                    _canvas = usernameTransform.GetComponent<Mgui.MgCanvas>();
                    _text = usernameTransform.Find("Text").GetComponent<Mgui.IMgText>();
                }

                // Store original material and find elements that should change colors
                var meshRenderers = _root.GetComponentsInChildren<MeshRenderer>();
                foreach (var meshRenderer in meshRenderers)
                {
                    // The presenter highlight column is never recolored, and its materials are not
                    // restored by Cleanup.
                    if (meshRenderer.gameObject.name == "PresenterHighlightColumn")
                    {
                        continue;
                    }

                    var rendererInfo = new RendererInfo
                    {
                        Materials = meshRenderer.sharedMaterials,
                        Renderer = meshRenderer
                    };

                    rendererInfo.IsColorable = new bool[rendererInfo.Materials.Length];
                    rendererInfo.AccentId = new int[rendererInfo.Materials.Length];

                    for (var index = 0; index < rendererInfo.Materials.Length; index++)
                    {
                        // A material named AccentColor3 becomes colorable with accent id 3. A name
                        // with no numeric suffix after the prefix makes int.Parse throw.
                        if (rendererInfo.Materials[index].name.StartsWith(_accentColorNameBase))
                        {
                            rendererInfo.IsColorable[index] = true;
                            rendererInfo.AccentId[index] =
                                int.Parse(rendererInfo.Materials[index].name
                                    .Substring(_accentColorNameBase.Length));
                        }
                    }

                    _rendererInfos.Add(rendererInfo);
                }

                RefreshUsername();
                // Colors are applied in LateTick right after this build, because LateTick checks
                // the color flag after the model flag.
                _isColorDirty = true;
                _isLoaded = true;
            }

            /// <summary>
            /// Returns the first transform whose name matches exactly, in the order of the array,
            /// or null when none matches.
            /// </summary>
            private Transform GetTrandformWithName(string name, Transform[] transforms)
            {
                foreach (var childTransform in transforms)
                {
                    if (childTransform.name == name)
                    {
                        return childTransform;
                    }
                }

                return null;
            }

            /// <summary>
            /// IsColorable and AccentId run parallel to Materials, one entry per material slot of
            /// the renderer.
            /// </summary>
            private class RendererInfo
            {
                public Renderer Renderer;
                public Material[] Materials;
                public bool[] IsColorable;
                public int[] AccentId;
            }

            /// <summary>
            /// Snapshot of one received pose, copied field by field so later changes to the user's
            /// data do not alter a segment already under way.
            /// </summary>
            private class AvatarPosition
            {
                public Vector3 BasePosition;
                public Quaternion BaseRotation;
                public Vector3 LeftHandPosition;
                public Quaternion LeftHandRotation;
                public Vector3 RightHandPosition;
                public Quaternion RightHandRotation;
                public Vector3 BaseScale;

                public AvatarPosition(ExplorerUser.AvatarData avatarData)
                {
                    Apply(avatarData);
                }

                public void Apply(ExplorerUser.AvatarData avatarData)
                {
                    BasePosition = avatarData.BasePosition;
                    BaseRotation = avatarData.BaseRotation;
                    LeftHandPosition = avatarData.LeftHandPosition;
                    LeftHandRotation = avatarData.LeftHandRotation;
                    RightHandPosition = avatarData.RightHandPosition;
                    RightHandRotation = avatarData.RightHandRotation;
                    BaseScale = avatarData.BaseScale;
                }
            }
        }
        
        [Serializable]
        public class Settings
        {
            public float DefaultEyeHeight;

            public Vector3 DefaultLeftHandPosition;
            public Vector3 DefaultLeftHandRotation;
            public Vector3 DefaultRightHandPosition;
            public Vector3 DefaultRightHandRotation;
        }
    }
}
