/*
 * Keeps one avatar object per entry in the client's user dictionary and drives those avatars every
 * frame. Dictionary add, remove and reset events are mirrored into a map of AvatarInfo objects
 * keyed by user id. A subclass calls SyncAvatarPositions every frame, and that call does nothing
 * until Reinitialize has supplied publish data. Each AvatarInfo watches its user's reactive
 * values, mostly records changes as dirty flags, and acts on them in LateTick by rebuilding its
 * pooled model asynchronously, recoloring accent materials or starting a new interpolation window.
 * UpdateTransforms then blends between the last two received poses and fades the name label by
 * distance, while group teleport commands move the local view through the overridable
 * ApplyBeaconPosition.
 */
using System;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using UniRx;
using ModestTree.Mellevo;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using ExCommon;

namespace ModestTree.Mellevo.Explorer
{
    public class AvatarHandlerBase : DisposableCollectorBase, IInitializable
    {
        /// <summary>
        /// Released in Dispose together with the avatars.
        /// </summary>
        private readonly Dictionary<string, CompositeDisposable> _userSubscriptions = new Dictionary<string, CompositeDisposable>();
        /// <summary>
        /// One AvatarInfo per user, keyed by ExplorerUser.UserId. The add, remove and reset
        /// handlers keep it in step with _client.UserDictionary.
        /// </summary>
        private readonly Dictionary<string, AvatarInfo> _avatarInfos = new Dictionary<string, AvatarInfo>();

        private Settings _settings;
        private ExplorerClient _client;
        private AvatarInfo.Factory _avatarInfoFactory;
        private SerializationManager _serializationManager;
        private ExplorerSceneController _sceneController;

        /// <summary>
        /// Set by Reinitialize. Until _initialized is true, SyncAvatarPositions returns at once and
        /// the non-VR subclass sends no player state.
        /// </summary>
        protected PublishData _publishData;
        protected bool _initialized;

        /// <summary>
        /// Zenject calls this method after the constructor, so subclasses can keep their own
        /// constructor parameters while the base still receives its shared services.
        /// </summary>
        [Inject]
        public void Construct(
            Settings settings,
            ExplorerClient client,
            AvatarInfo.Factory avatarInfoFactory,
            SerializationManager serializationManager,
            ExplorerSceneController sceneController)
        {
            _settings = settings;
            _client = client;
            _avatarInfoFactory = avatarInfoFactory;
            _serializationManager = serializationManager;
            _sceneController = sceneController;
        }

        protected ExplorerClient Client
        {
            get { return _client; }
        }

        protected Settings CommonSettings
        {
            get { return _settings; }
        }

        public void Initialize()
        {
            // An AR anchor change re-evaluates every avatar's visibility at once instead of
            // waiting for the next sync.
            _sceneController.ArAnchorStatusChanged.Subscribe(_ => UpdateAvatarOnArStateChange()).AddTo(this);
            _client.UserDictionary.ObserveAdd().Subscribe(x => OnUserDictionaryAdd(x)).AddTo(this);
            _client.UserDictionary.ObserveRemove().Subscribe(x => OnUserDictionaryRemove(x)).AddTo(this);
            _client.UserDictionary.ObserveReset().Subscribe(_ => { OnUserDictionaryClear(_); }).AddTo(this);

            // Removed again in Dispose.
            _client.GroupTeleported += ClientGroupTeleportedRecieved;

            // Users present before the subscriptions existed raise no add event, so they are
            // seeded here. The subscriptions are made first so that users added afterwards are
            // still picked up.
            foreach (var kvp in _client.UserDictionary)
            {
                AddUser(kvp.Value);
            }
        }

        /// <summary>
        /// A reset of the user dictionary disposes every avatar, which returns each model to the
        /// pool through Cleanup, and then empties the map.
        /// </summary>
        private void OnUserDictionaryClear(UniRx.Unit obj)
        {
            foreach(var kvp in _avatarInfos)
            {
                kvp.Value.Dispose();
            }

            _avatarInfos.Clear();
        }

        /// <summary>
        /// Detaches the teleport handler, then disposes user subscriptions and avatars and clears
        /// both maps before calling the base Dispose.
        /// </summary>
        public override void Dispose()
        {
            _client.GroupTeleported -= ClientGroupTeleportedRecieved;

            foreach (var subscription in _userSubscriptions.Values)
            {
                subscription.Dispose();
            }

            foreach (var avatarInfo in _avatarInfos.Values)
            {
                avatarInfo.Dispose();
            }

            _userSubscriptions.Clear();
            _avatarInfos.Clear();

            base.Dispose();
        }

        /// <summary>
        /// Stores the publish data and turns on per-frame syncing. A later call only replaces the
        /// stored data.
        /// </summary>
        public void Reinitialize(PublishData publishData)
        {
            _publishData = publishData;
            _initialized = true;
        }

        private void OnUserDictionaryAdd(UniRx.DictionaryAddEvent<string , ExplorerUser> addEvent)
        {
            AddUser(addEvent.Value);          
        }

        /// <summary>
        /// Dictionary.Add throws if an avatar already exists for the same UserId, so a user id must
        /// not be added twice without a removal in between.
        /// </summary>
        private void AddUser(ExplorerUser user)
        {
            AvatarInfo avatarInfo = _avatarInfoFactory.Create(user);
            _avatarInfos.Add(user.UserId, avatarInfo);
        }

        /// <summary>
        /// Removing an unknown user is ignored. A known user is unmapped first and then disposed,
        /// which cancels any pending build and returns the model to the pool.
        /// </summary>
        private void OnUserDictionaryRemove(UniRx.DictionaryRemoveEvent<string, ExplorerUser> removeEvent)
        {
            var user = removeEvent.Value;
            AvatarInfo avatarInfo;
            if (_avatarInfos.TryGetValue(user.UserId, out avatarInfo))
            {
                _avatarInfos.Remove(user.UserId);
                avatarInfo.Dispose();
            }
        }

        /// <summary>
        /// Handles a group teleport command. Only the entry for the local user is used, and
        /// _client.CommandComplete is called on both paths.
        /// </summary>
        private void ClientGroupTeleportedRecieved(ExCommandMessage msg)
        {
            // BeaconTeleportData is a struct, so FirstOrDefault gives an entry with a null UserId
            // when this user is not in the list, and the test below treats it as another user's.
            var data = _serializationManager.DeserializeFromBinary<List<BeaconTeleportData>>(msg.Bytes).FirstOrDefault(curr => curr.UserId == _client.UserId);
            if (data.UserId != _client.UserId)
            {
                _client.CommandComplete();
                return;
            }

            // In AR mode the local view is not moved, but the command still completes.
            if(_sceneController.ActiveSceneMode.Value != ExplorerSceneController.SceneMode.Ar)
            {
                ApplyBeaconPosition(msg.LocalPosition, data.Position, data.LookAt);
            }

            _client.CommandComplete();
        }

        /// <summary>
        /// The base class has no way to move the view, so reaching this method throws. Each
        /// concrete handler overrides it.
        /// </summary>
        protected virtual void ApplyBeaconPosition(Vector3 beaconPosition, Vector3 userPosition, Vector3 facingDirection)
        {
            throw Assert.CreateException("ClientBeaconAppliedRecieved not implemented");
        }

        /// <summary>
        /// Calls each avatar's LateTick here, so dirty state is consumed just before the transforms
        /// are blended. The local user's own avatar is always hidden. Every other avatar is hidden
        /// while the scene controller reports an AR search.
        /// </summary>
        protected void SyncAvatarPositions(Vector3 cameraPosition, Vector3 viewPosition)
        {
            if (!_initialized)
            {
                return;
            }

            foreach (AvatarInfo avatarInfo in _avatarInfos.Values)
            {
                avatarInfo.LateTick();
                avatarInfo.UpdateTransforms(cameraPosition, viewPosition);

                if(avatarInfo.ExplorerUser.UserId == _client.UserId)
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
        /// Applies to every avatar, including the local user's, which the next SyncAvatarPositions
        /// call hides again.
        /// </summary>
        private void UpdateAvatarOnArStateChange()
        {
            foreach (AvatarInfo avatarInfo in _avatarInfos.Values)
            {
                avatarInfo.SetVisibility(!_sceneController.IsArSearching);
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

        /// <summary>
        /// Presentation state for one user: a pooled model, its colorable materials, a name label,
        /// and two pose snapshots used for interpolation. Factory creates it with the ExplorerUser
        /// as the runtime argument, and the handler disposes it when the user leaves.
        /// </summary>
        public class AvatarInfo : DisposableCollectorBase, ILateTickable
        {
            [Serializable]
            public class Settings
            {
                public GameObject UsernamePrefab;
                public float BeginFadeDistance;
                public float CompleteFadeDistance;
            }

            public class Factory : PlaceholderFactory<ExplorerUser, AvatarInfo> { }

            /// <summary>
            /// Materials holds the renderer's original shared materials, which Cleanup restores.
            /// IsColorable and AccentId are parallel arrays indexed like Materials.
            /// </summary>
            private class RendererInfo
            {
                public Renderer Renderer;
                public Material[] Materials;
                public bool[] IsColorable;
                public int[] AccentId;
            }

            /// <summary>
            /// Snapshot of one received pose. Two instances are swapped to serve as the
            /// interpolation start and end.
            /// </summary>
            private class AvatarPosition
            {
                public AvatarPosition(ExplorerUser.AvatarData avatarData) { Apply(avatarData); }

                public Vector3 BasePosition;
                public Quaternion BaseRotation;
                public Vector3 LeftHandPosition;
                public Quaternion LeftHandRotation;
                public Vector3 RightHandPosition;
                public Quaternion RightHandRotation;

                public void Apply(ExplorerUser.AvatarData avatarData)
                {
                    BasePosition = avatarData.BasePosition;
                    BaseRotation = avatarData.BaseRotation;
                    LeftHandPosition = avatarData.LeftHandPosition;
                    LeftHandRotation = avatarData.LeftHandRotation;
                    RightHandPosition = avatarData.RightHandPosition;
                    RightHandRotation = avatarData.RightHandRotation;
                }
            }

            /// <summary>
            /// Materials named with this prefix plus a number are tinted with the matching user
            /// color; for example, AccentColor3 is tinted with AvatarColor3.
            /// </summary>
            private const string _accentColorNameBase = "AccentColor";

            private readonly MgCanvasRegistry _canvasRegistry;
            private readonly AvatarModelPool _avatarModelPool;
            private readonly AsyncProcessor _asyncProcessor;
            private readonly ExplorerClient _client;
            private readonly MaterialCache _materialCache;
            private readonly ExplorerUser _explorerUser;
            private readonly Settings _settings;

            private Transform _root;
            private Transform _body;
            private Transform _leftHand;
            private Transform _rightHand;
            private Transform _nameTransform;
            private MgCanvas _canvas;
            private MgText _text;

            /// <summary>
            /// Reused for every palette lookup; only the _Color entry is ever written.
            /// </summary>
            private SortedList<string, object> _materialProperties = new SortedList<string, object>();
            private List<RendererInfo> _rendererInfos = new List<RendererInfo>();

            /// <summary>
            /// _start is the pose shown at _startTime and _end is the pose reached at _endTime;
            /// UpdateTransforms blends between them.
            /// </summary>
            private AvatarPosition _start;
            private AvatarPosition _end;

            private bool _isModelDirty;
            private bool _isColorDirty;
            private bool _isPositionDirty;
            private float _fade;
            private bool _isLoaded;
            private bool _isKicked;
            private bool _isPresenter;
            private bool _isConnected;
            private bool _hide;
            private string _avatarType;
            private Color _avatarColor;
            private DateTime _startTime;
            private DateTime _endTime;
            /// <summary>
            /// The name anchor's original local position in the model. It serves both as the
            /// label's offset above the body and as the value restored to the anchor before
            /// pooling.
            /// </summary>
            private Vector3 _nameOffset;
            /// <summary>
            /// Cancels the in-flight BuildAvatar when the model is rebuilt or cleaned up.
            /// </summary>
            private CancellationTokenSource _cancelToken;

            public bool IsPresenter
            {
                get { return _isPresenter; }
            }

            public ExplorerUser ExplorerUser
            {
                get { return _explorerUser; }
            }

            public AvatarInfo(
                MgCanvasRegistry canvasRegistry,
                TickableManager tickableManager,
                AvatarModelPool avatarModelPool,
                AsyncProcessor asyncProcessor,
                ExplorerClient client,
                MaterialCache materialCache,
                ExplorerUser explorerUser,
                Settings settings)
            {
                _canvasRegistry = canvasRegistry;
                _avatarModelPool = avatarModelPool;
                _asyncProcessor = asyncProcessor;
                _client = client;
                _materialCache = materialCache;
                _explorerUser = explorerUser;
                _settings = settings;

                // Both snapshots start at the current pose, so the avatar stays still until the
                // first position update arrives.
                _start = new AvatarPosition(_explorerUser.Avatar);
                _end = new AvatarPosition(_explorerUser.Avatar);

                // Stored so that Cleanup returns the model under the type it was allocated with,
                // even after AvatarType has changed.
                _avatarType = _explorerUser.Avatar.AvatarType.Value;
                _isPresenter = _explorerUser.IsPresenter.Value;
                // These callbacks mostly set dirty flags. The heavier work happens in LateTick,
                // which runs inside the handler's per-frame sync.
                _explorerUser.IsConnected.Subscribe(OnIsConnectedChanged).AddTo(this);
                _explorerUser.IsPresenter.Subscribe(OnIsPresenterChanged).AddTo(this);
                _explorerUser.IsKicked.Subscribe(OnIsKickedChanged).AddTo(this);
                _explorerUser.Username.Subscribe(OnUsernameChanged).AddTo(this);
                _explorerUser.Avatar.PositionChangedStream.Subscribe(_ => OnAvatarPositionUpdated()).AddTo(this);
                _explorerUser.Avatar.AvatarType.Subscribe(_ => OnAvatarTypeChanged()).AddTo(this);
                _explorerUser.Avatar.AvatarColor1.Subscribe(_ => OnAvatarColorsUpdated()).AddTo(this);
                _explorerUser.Avatar.AvatarColor2.Subscribe(_ => OnAvatarColorsUpdated()).AddTo(this);
                _explorerUser.Avatar.AvatarColor3.Subscribe(_ => OnAvatarColorsUpdated()).AddTo(this);
                _explorerUser.Avatar.AvatarColor4.Subscribe(_ => OnAvatarColorsUpdated()).AddTo(this);
                _explorerUser.Avatar.AvatarColor5.Subscribe(_ => OnAvatarColorsUpdated()).AddTo(this);
            }

            public override void Dispose()
            {
                Cleanup();
                base.Dispose();
            }

            /// <summary>
            /// Consumes the dirty flags in order: model rebuild first, then color once a model is
            /// loaded, then pose. A finished build sets _isColorDirty again. Nothing runs while the
            /// user is disconnected, so flags set during that time wait for reconnection.
            /// </summary>
            public void LateTick()
            {
                if (!_isConnected)
                {
                    return;
                }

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
                    // The new window spans one sync interval from now; for example, with
                    // SyncIntervalMs at 100, the avatar reaches the new pose 100 ms later.
                    _startTime = DateTime.Now;
                    _endTime = _startTime + TimeSpan.FromMilliseconds(_client.SyncIntervalMs);

                    // The old end becomes the new start, so motion continues from the pose last
                    // targeted. The old start object is reused to hold the new target.
                    AvatarPosition temp = _start;
                    _start = _end;
                    _end = temp;
                    _end.Apply(_explorerUser.Avatar);
                    _isPositionDirty = false;
                }
            }

            /// <summary>
            /// Blends the body and hands between the two snapshots and turns the name label toward
            /// the camera. Does nothing until a model is loaded and the user is connected.
            /// </summary>
            public void UpdateTransforms(Vector3 cameraPosition, Vector3 viewPosition)
            {
                if (!_isLoaded || !_isConnected)
                {
                    return;
                }

                // f is the fraction of the window that has elapsed; for example, 50 ms into a 100
                // ms window gives 0.5. At or after _endTime it is held at 1.
                float f = (DateTime.Now >= _endTime) ? 1 : (float)((DateTime.Now - _startTime).TotalSeconds / (_endTime - _startTime).TotalSeconds);
                float d = Vector3.Distance(_root.position, viewPosition);
                // Label alpha is 1 for the presenter or at BeginFadeDistance and beyond; otherwise
                // it is linear between the two distances. For example, Begin 4, Complete 2 and d =
                // 3 give (3 − 2) / (4 − 2) = 0.5.
                float r = (_isPresenter || d >= _settings.BeginFadeDistance) ? 1 : (d - _settings.CompleteFadeDistance) / (_settings.BeginFadeDistance - _settings.CompleteFadeDistance);

                _fade = r;

                if (_body != null)
                {
                    _body.position = Vector3.Lerp(_start.BasePosition, _end.BasePosition, f);
                    _body.rotation = Quaternion.Slerp(_start.BaseRotation, _end.BaseRotation, f);

                    if (_nameTransform != null)
                    {
                        var position = _body.position;
                        // Only the horizontal direction is used, so the label stays upright. When
                        // the camera is directly above or below, the label is left as it was,
                        // because LookRotation needs a non-zero vector.
                        var lookDirection = new Vector3(position.x - cameraPosition.x, 0, position.z - cameraPosition.z);
                        if (lookDirection != Vector3.zero)
                        {
                            _nameTransform.position = position + _nameOffset;
                            _nameTransform.rotation = Quaternion.LookRotation(lookDirection, Vector3.up);
                        }
                    }
                }

                if (_leftHand != null)
                {
                    // Active state changes only when it differs from the user's hand flag, so
                    // SetActive is not called every frame.
                    if (_explorerUser.Avatar.LeftHandEnabled && !_leftHand.gameObject.activeSelf)
                    {
                        _leftHand.gameObject.SetActive(true);
                    }
                    else if (!_explorerUser.Avatar.LeftHandEnabled && _leftHand.gameObject.activeSelf)
                    {
                        _leftHand.gameObject.SetActive(false);
                    }

                    _leftHand.localPosition = Vector3.Lerp(_start.LeftHandPosition, _end.LeftHandPosition, f);
                    _leftHand.localRotation = Quaternion.Slerp(_start.LeftHandRotation, _end.LeftHandRotation, f);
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

                    _rightHand.localPosition = Vector3.Lerp(_start.RightHandPosition, _end.RightHandPosition, f);
                    _rightHand.localRotation = Quaternion.Slerp(_start.RightHandRotation, _end.RightHandRotation, f);
                }

                // Runs every frame so the label alpha follows _fade; the accent materials are
                // reassigned at the same time.
                UpdateColor();
            }

            /// <summary>
            /// A kicked user stays hidden whatever is requested. Before a model is loaded there is
            /// nothing to show or hide.
            /// </summary>
            public void SetVisibility(bool visible)
            {
                if (!_isLoaded || !_isConnected)
                {
                    return;
                }

                if (_isKicked)
                {
                    _root.gameObject.SetActive(false);
                    return;
                }

                _root.gameObject.SetActive(visible);
            }

            /// <summary>
            /// Connecting schedules a rebuild for the next LateTick; disconnecting releases the
            /// model immediately.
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

            /// <summary>
            /// Hides the avatar right away, and SetVisibility keeps a kicked avatar hidden on every
            /// later call too.
            /// </summary>
            private void OnIsKickedChanged(bool isKicked)
            {
                _isKicked = isKicked;
                SetVisibility(false);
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
            /// Does nothing before a label exists; BuildAvatar calls this again once the label has
            /// been created.
            /// </summary>
            private void RefreshUsername()
            {
                if (_text == null)
                {
                    return;
                }

                if (_explorerUser.IsPresenter.Value)
                {
                    _text.text = "Presenter " + _explorerUser.Username.Value;
                }
                else
                {
                    _text.text = _explorerUser.Username.Value;
                }
            }

            /// <summary>
            /// Works on a ToArray copy, so the originals cached in rendererInfo.Materials are never
            /// overwritten and tints never build on earlier tints. Each colorable slot gets a
            /// cached variant of its original material with _Color set to the user's color. The
            /// whole array is then assigned at once.
            /// </summary>
            private void UpdateColor()
            {
                foreach (RendererInfo rendererInfo in _rendererInfos)
                {
                    Material[] materials = rendererInfo.Materials.ToArray();
                    for (int i = 0; i < rendererInfo.IsColorable.Length; i++)
                    {
                        if (rendererInfo.IsColorable[i])
                        {
                            _materialProperties["_Color"] = GetColorFromId(rendererInfo.AccentId[i]);
                            materials[i] = _materialCache.GetPalette(materials[i], _materialProperties);
                        }
                    }

                    rendererInfo.Renderer.sharedMaterials = materials;
                }

                if (_text != null)
                {
                    _text.color = Valve.VR.InteractionSystem.Util.ColorWithAlpha(_text.color, _fade);
                }
            }

            /// <summary>
            /// Accent ids 1 to 5 map onto AvatarColor1 to AvatarColor5; any other id parsed from a
            /// material name throws.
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
            /// Undoes BuildAvatar before the model goes back to the pool: it restores the original
            /// materials, destroys the label canvas and resets the name anchor, so the pooled
            /// object keeps none of this user's changes. The pending build is cancelled first, so
            /// it cannot install a model after this point.
            /// </summary>
            private void Cleanup()
            {
                _isLoaded = false;

                _cancelToken?.Cancel();

                if (_root != null)
                {
                    foreach (RendererInfo rendererInfo in _rendererInfos)
                    {
                        rendererInfo.Renderer.sharedMaterials = rendererInfo.Materials;
                    }

                    // A root without a "Username" transform has no canvas or name anchor to reset.
                    if (_canvas != null)
                    {
                        UnityEngine.Object.Destroy(_canvas.gameObject);
                    }

                    if (_nameTransform != null)
                    {
                        _nameTransform.localPosition = _nameOffset;
                        _nameTransform.localRotation = Quaternion.identity;
                    }

                    _avatarModelPool.Return(_avatarType, _root.gameObject);
                    _root = null;
                    _nameTransform = null;
                    _rendererInfos.Clear();
                }
            }

            /// <summary>
            /// Always tears down the current model first. An empty avatar type leaves the user with
            /// no model at all.
            /// </summary>
            private void RebuildAvatar()
            {
                Cleanup();

                _avatarType = _explorerUser.Avatar.AvatarType.Value;
                _isPresenter = _explorerUser.IsPresenter.Value;

                if (!String.IsNullOrEmpty(_avatarType))
                {
                    _cancelToken = new CancellationTokenSource();
                    _asyncProcessor.Process(BuildAvatar(_avatarType, _cancelToken.Token));
                }
            }

            /// <summary>
            /// Runs through the async processor. The model comes from the pool for the given type.
            /// A model with no child named Body, HandLeft, HandRight or Username leaves that part
            /// undriven, because the lookup returns null.
            /// </summary>
            private async Task BuildAvatar(string avatarType, CancellationToken token)
            {
                var gameObject = await _avatarModelPool.Alloc(avatarType);
                // A rebuild or a disconnect that happens during the await cancels the token.
                // Cancellation is checked before any state is touched. The model allocated by that
                // cancelled build is returned to the pool here.
                if (token.IsCancellationRequested)
                {
                    _avatarModelPool.Return(avatarType, gameObject);
                }
                token.ThrowIfCancellationRequested();

                var canvasObject = UnityEngine.Object.Instantiate(_settings.UsernamePrefab).transform;

                _root = gameObject.transform;
                _root.name = "Avatar - {0}".Fmt(_explorerUser.UserId);
                _root.gameObject.SetLayerRecursively(LayerMask.NameToLayer("VisibleLit"));

                Transform[] transforms = gameObject.GetComponentsInChildren<Transform>();

                _body = GetTrandformWithName("Body", transforms);
                _leftHand = GetTrandformWithName("HandLeft", transforms);
                _rightHand = GetTrandformWithName("HandRight", transforms);
                _nameTransform = GetTrandformWithName("Username", transforms);
                
                if(_nameTransform != null)
                {
                    _nameOffset = _nameTransform.localPosition;
                    canvasObject.SetParent(_nameTransform);
                    canvasObject.localPosition = Vector3.zero;
                    canvasObject.localRotation = Quaternion.identity;
                    _canvas = canvasObject.GetComponent<MgCanvas>();
                    _text = canvasObject.Find("Text").GetComponent<MgText>();
                }

                foreach (MeshRenderer renderer in _root.GetComponentsInChildren<MeshRenderer>())
                {
                    // This mesh is not collected, so it keeps its own materials and is never
                    // tinted or restored.
                    if (renderer.gameObject.name == "PresenterHighlightColumn")
                    {
                        continue;
                    }

                    RendererInfo rendererInfo = new RendererInfo();
                    rendererInfo.Materials = renderer.sharedMaterials;
                    rendererInfo.Renderer = renderer;
                    rendererInfo.IsColorable = new bool[rendererInfo.Materials.Length];
                    rendererInfo.AccentId = new int[rendererInfo.Materials.Length];

                    for (int i = 0; i < rendererInfo.Materials.Length; i++)
                    {
                        if (rendererInfo.Materials[i].name.StartsWith(_accentColorNameBase))
                        {
                            rendererInfo.IsColorable[i] = true;
                            // For example, AccentColor3 gives 3. A suffix that is not an integer
                            // makes int.Parse throw, which aborts the build.
                            rendererInfo.AccentId[i] = int.Parse(rendererInfo.Materials[i].name.Substring(_accentColorNameBase.Length));
                        }
                    }

                    _rendererInfos.Add(rendererInfo);
                }

                RefreshUsername();

                // Colors are applied on the next LateTick. _isLoaded is set last so that
                // UpdateTransforms and SetVisibility only ever see a fully set-up avatar.
                _isColorDirty = true;
                _isLoaded = true;
            }

            /// <summary>
            /// Returns the first transform whose name matches exactly, or null if there is none.
            /// </summary>
            private Transform GetTrandformWithName(string name, Transform[] transforms)
            {
                foreach (Transform transform in transforms)
                {
                    if (transform.name == name)
                    {
                        return transform;
                    }
                }
                return null;
            }
        }
    }
}
