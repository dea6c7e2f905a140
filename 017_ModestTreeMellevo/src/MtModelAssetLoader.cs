using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using UniRx;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Loads a model and the meshes, materials and animations it refers to. These are shared
    /// through caches by every attached handle. Each handle gets its own GameObject hierarchy. The
    /// loader reloads when the key becomes available again and drops its data when the key becomes
    /// unavailable.
    /// </summary>
    public class MtModelAssetLoader : DisposableCollectorBase, IAssetLoader
    {
        private readonly List<LoaderReference> _handles = new List<LoaderReference>();
        private readonly Dictionary<Guid, Material> _materialCache = new Dictionary<Guid, Material>();
        private readonly Dictionary<Guid, Mesh> _meshCache = new Dictionary<Guid, Mesh>();
        private readonly Dictionary<Guid, Texture2D> _textureCache = new Dictionary<Guid, Texture2D>();
        private readonly Dictionary<Guid, AnimationClip> _animationCache = new Dictionary<Guid, AnimationClip>();

        private CancellationTokenSource _cancelSource;
        private Material _defaultMaterial;
        private MtModel _content;
        private bool _isLoading;
        private SerializationManager _serializationManager;
        private Settings _settings;

        protected IAssetManager _assetManager;
        protected AsyncProcessor _asyncProcessor;

        protected Guid _fileKey;
        private bool _cachedIsLoading;
        private object _cachedValue;
        private Exception _cachedException;

        [Inject]
        public void InjectMtModelAssetLoader(
            Guid fileKey,
            AsyncProcessor asyncProcessor,
            IAssetManager assetManager,
            SerializationManager serializationManager,
            Settings settings)
        {
            _asyncProcessor = asyncProcessor;
            _assetManager = assetManager;
            _fileKey = fileKey;
            _serializationManager = serializationManager;
            _settings = settings;
        }

        /// <summary>
        /// Cancels any load in flight and destroys every cached Unity object. Handle hierarchies
        /// still in use keep references to these objects.
        /// </summary>
        private void Cleanup()
        {
            // The load is cancelled first, so that an async step still running does not refill the
            // caches after they are cleared.
            _cancelSource?.Cancel();

            foreach (var mat in _materialCache.Values)
            {
                Object.Destroy(mat);
            }

            foreach (var tex in _textureCache.Values)
            {
                Object.Destroy(tex);
            }

            foreach (var mesh in _meshCache.Values)
            {
                Object.Destroy(mesh);
            }

            foreach (var an in _animationCache.Values)
            {
                Object.Destroy(an);
            }
            
            _materialCache.Clear();
            _textureCache.Clear();
            _meshCache.Clear();
            _animationCache.Clear();
        }

        public override void Dispose()
        {
            Cleanup();
            base.Dispose();
        }

        public bool IsCompatableWith(Type type)
        {
            return type.IsAssignableFrom(typeof(ModelLoadResult));
        }

        public Guid AssetKey
        {
            get { return _fileKey; }
        }

        public int ReferenceCount
        {
            get { return _handles.Count; }
        }

        public void Initialize()
        {
            // Only real changes in availability count. Replacing a value with the same value is
            // filtered out, so it starts no new reload.
            _assetManager.AvailableKeys.ObserveReplace()
                .Where(cur => cur.OldValue != cur.NewValue)
                .Subscribe(args => OnAnyKeyAvailabilityChanged(args.Key, args.NewValue)).AddTo(this);

            // A key not yet in the map reads as false, which runs Cleanup instead of a load.
            _assetManager.AvailableKeys.TryGetValue(_fileKey, out var containsKey);
            OnAnyKeyAvailabilityChanged(_fileKey, containsKey);
        }

        protected virtual void OnAnyKeyAvailabilityChanged(Guid key, bool isAvailable)
        {
            if (key == _fileKey)
            {
                // An "available" signal that arrives during a load falls into the else branch and
                // cancels it through Cleanup.
                if (isAvailable && !_isLoading)
                {
                    StartLoading();
                }
                else
                {
                    Cleanup();
                }
            }
        }

        public void Attach(IAssetHandle handle)
        {
            var matchedRef = new LoaderReference(this, handle);
            // LoaderTag holds the per-handle reference, which Detatch reads back.
            handle.LoaderTag = matchedRef;
            _handles.Add(matchedRef);

            // A handle that attaches while a load runs waits in the loading state. LoadContent
            // completes it when the load finishes.
            if (_isLoading)
            {
                matchedRef.StartLoading();
            }
            else
            {
                matchedRef.CompleteLoading();
            }
        }

        public void Detatch(IAssetHandle handle)
        {
            var refer = (LoaderReference) handle.LoaderTag;
            refer.DestroyTransform();
            _handles.Remove(refer);
        }

        private void StartLoading()
        {
            Log.Info("'{0}' begin reloading {1}", GetType(), _fileKey);

            _isLoading = true;
            // A new token is made for each load. The one before is cancelled only by Cleanup.
            _cancelSource = new CancellationTokenSource();
            _asyncProcessor.Process(LoadContent(_cancelSource.Token));
        }

        private async Task LoadContent(CancellationToken cancelToken)
        {
            _isLoading = true;
            // Before the new content is read, every attached hierarchy is torn down and its handle
            // is marked as loading.
            foreach (var refer in _handles)
            {
                refer.StartLoading();
            }

            // If this read fails or is cancelled, _isLoading stays true and handles are never
            // completed or given an error here. SetLoadingError is not called from this method.
            _content = await LoadXmlAsset<MtModel>(_fileKey, cancelToken);

            if (_defaultMaterial == null)
            {
                _defaultMaterial = MtModelUtil.CreateUnityMaterial(new MtMaterial()
                {
                    Name = "No Name"
                });
            }

            // Meshes and materials are loaded fully before any handle completes. CreateTransform
            // indexes the caches directly and would throw on a missing key.
            foreach (var meshKey in _content.Meshes)
            {
                await LoadMesh(meshKey, cancelToken);
            }

            foreach (var matKey in _content.Materials)
            {
                await LoadMaterial(matKey, cancelToken);
            }

            foreach (var animKey in _content.Animations)
            {
                await LoadAnimation(animKey, cancelToken);
            }

            _isLoading = false;
            foreach (var refer in _handles)
            {
                refer.CompleteLoading();
            }
        }

        private async Task<T> LoadBinaryAsset<T>(Guid assetKey, CancellationToken cancelToken)
        {
            var data = await _assetManager.ReadBytes(assetKey, cancelToken);
            // A cancelled read can still return data, so the check after the await stops a stale
            // result from being used.
            cancelToken.ThrowIfCancellationRequested();

            T result;
            using (var memStream = new MemoryStream(data))
            {
                result = _serializationManager.DeserializeFromBinary<T>(memStream);
            }

            return result;
        }

        private async Task<T> LoadXmlAsset<T>(Guid assetKey, CancellationToken cancelToken)
        {
            var content = await _assetManager.ReadText(assetKey, cancelToken);
            cancelToken.ThrowIfCancellationRequested();

            return _serializationManager.DeserializeFromXml<T>(content);
        }

        private async Task<Texture2D> LoadTexture(Guid assetKey, CancellationToken cancelToken)
        {
            if (!_textureCache.TryGetValue(assetKey, out var tex))
            {
                var bytes = await _assetManager.ReadBytes(assetKey, cancelToken);
                cancelToken.ThrowIfCancellationRequested();

                // Unity needs a size to build a texture. LoadImage replaces the 0x0 size with the
                // image's real size.
                tex = new Texture2D(0, 0);
                tex.LoadImage(bytes);

                _textureCache[assetKey] = tex;
            }

            return tex;
        }

        private async Task<Material> LoadMaterial(Guid assetKey, CancellationToken cancelToken)
        {
            if (_materialCache.TryGetValue(assetKey, out var mat))
            {
                return mat;
            }

            var mtMaterial = await LoadXmlAsset<MtMaterial>(assetKey, cancelToken);

            mat = MtModelUtil.CreateUnityMaterial(mtMaterial);

            // Each shader texture slot maps to the stored texture key. An empty key clears the
            // slot.
            var mapProperties = new Dictionary<string, Guid>
            {
                {"_MainTex", mtMaterial.AlbedoMapGuid},
                {"_SpecGlossMap", mtMaterial.SpecularMapGuid},
                {"_MetallicGlossMap", mtMaterial.MetallicMapGuid},
                {"_BumpMap", mtMaterial.BumpMapGuid},
                {"_EmissionMap", mtMaterial.EmissionMapGuid},
                {"_ParallaxMap", mtMaterial.HeightMapGuid},
                {"_OcclusionMap", mtMaterial.OcclusionMapGuid},
                {"_DetailMask", mtMaterial.DetailMaskGuid},
                {"_DetailAlbedoMap", mtMaterial.DetailAlbedoMapGuid},
                {"_DetailNormalMap", mtMaterial.DetailNormalMapGuid},
            };

            foreach (var kvp in mapProperties)
            {
                // skip null guid.
                if (kvp.Value == Guid.Empty)
                {
                    mat.SetTexture(kvp.Key, null);
                    continue;
                }

                var tex = await LoadTexture(kvp.Value, cancelToken);

                mat.SetTexture(kvp.Key, tex);
                // One tiling and offset from the material is applied to every map it has.
                mat.SetTextureScale(kvp.Key, mtMaterial.Tiling);
                mat.SetTextureOffset(kvp.Key, mtMaterial.Offset);
            }

            // Add throws on a duplicate key. Two loads of the same material at once could both
            // miss the cache before either adds it.
            _materialCache.Add(assetKey, mat);

            return mat;
        }

        private async Task<Mesh> LoadMesh(Guid assetKey, CancellationToken cancelToken)
        {
            if (_meshCache.TryGetValue(assetKey, out var mesh))
            {
                return mesh;
            }

            var mtMesh = await LoadBinaryAsset<MtMesh>(assetKey, cancelToken);

            mesh = MtModelUtil.CreateUnityMesh(mtMesh);

            _meshCache.Add(assetKey, mesh);

            return mesh;
        }

        private async Task<AnimationClip> LoadAnimation(Guid assetKey, CancellationToken cancelToken)
        {
            if (_animationCache.TryGetValue(assetKey, out var anim))
            {
                return anim;
            }

            var mtAnim = await LoadXmlAsset<MtAnimation>(assetKey, cancelToken);

            anim = MtModelUtil.CreateUnityAnimation(mtAnim);

            _animationCache.Add(assetKey, anim);

            return anim;
        }

        /// <summary>
        /// Links one handle to the hierarchy built for it. It owns that hierarchy and destroys it
        /// on reload or detach.
        /// </summary>
        private class LoaderReference
        {
            private MtModelAssetLoader _owner;
            private ModelLoadResult _transform;
            private IAssetHandle _handle;

            public LoaderReference(MtModelAssetLoader owner, IAssetHandle handle)
            {
                _owner = owner;
                _handle = handle;
            }

            public void DestroyTransform()
            {
                if (_transform != null)
                {
                    // The handle is cleared before the objects are destroyed, so it never exposes
                    // a destroyed hierarchy.
                    _handle.SetContent(null);
                    UnityEngine.Object.Destroy(_transform.RootObject.gameObject);
                    _transform = null;
                }
            }

            private ModelLoadResult CreateTransform()
            {
                // not loaded !
                if (_owner._content == null) return null;

                var model = _owner._content;
                // Model.Transforms must list each parent before its children. A ParentIndex that
                // points later in the list reads a null slot, which leaves that object at the
                // root.
                var transforms = new Transform[model.Transforms.Count];

                Log.Info("creating MtModel transform handle");

                for (var i = 0; i < model.Transforms.Count; i++)
                {
                    var mtTrans = model.Transforms[i];

                    var gameObject = new GameObject(mtTrans.Name);

                    var parentTrans = mtTrans.ParentIndex >= 0
                        ? transforms[mtTrans.ParentIndex]
                        : null;

                    transforms[i] = gameObject.transform;
                    // worldPositionStays is false, so the stored values are treated as local to
                    // the parent.
                    transforms[i].SetParent(parentTrans, false);
                    transforms[i].localPosition = mtTrans.Position;
                    transforms[i].localRotation = mtTrans.Rotation;
                    transforms[i].localScale = mtTrans.Scale;

                    // Infos are applied in the comparer's order. This matters because a Mesh
                    // collider without its own mesh reuses the MeshFilter that a model info added
                    // earlier.
                    var sortedInfoes = mtTrans.Infoes
                                       .OrderBy(x => x, new MtModelUtil.MtInfoCompareHelper())
                        .ToList();

                    // sort by order

                    foreach (var info in sortedInfoes)
                    {
                        if (info is MtModelInfo)
                        {
                            var modelInfo = info as MtModelInfo;

                            // An out-of-range mesh index skips this info quietly instead of
                            // throwing.
                            if (modelInfo.MeshIndex < 0 || modelInfo.MeshIndex >= model.Meshes.Count) continue;

                            var meshGuid = modelInfo.Mesh;
                            var polyload = modelInfo.Percent;
                            var meshKey = model.Meshes[modelInfo.MeshIndex];

                            Assert.That(meshGuid == Guid.Empty, "runtime polycrunching has been depricated");

                            var mesh = _owner._meshCache[meshKey];
                            // There is one material slot per submesh. For example, a mesh with 3
                            // submeshes but only 2 material indices gets the default material in
                            // slot 2.
                            var materials = new Material[mesh.subMeshCount];

                            for (int j = 0; j < mesh.subMeshCount; j++)
                            {
                                int matIndex = -1;

                                if (j < modelInfo.MaterialIndicies.Length)
                                {
                                    matIndex = modelInfo.MaterialIndicies[j];
                                }

                                // no material
                                if (matIndex < 0 || matIndex >= model.Materials.Count)
                                {
                                    materials[j] = _owner._defaultMaterial;
                                }
                                else
                                {
                                    materials[j] = _owner._materialCache[model.Materials[matIndex]];
                                }
                            }

                            var filter = gameObject.AddComponent<MeshFilter>();
                            var renderer = gameObject.AddComponent<MeshRenderer>();

                            filter.sharedMesh = mesh;
                            renderer.sharedMaterials = materials;
                        }
                        else if (info is MtColliderInfo)
                        {
                            var colliderInfo = info as MtColliderInfo;

                            switch (colliderInfo.ColliderType)
                            {
                                case MtColliderInfo.UnityColliderType.Box:
                                {
                                    var col = gameObject.AddComponent<BoxCollider>();
                                    col.center = colliderInfo.Center;
                                    col.size = colliderInfo.Size;
                                    break;
                                }
                                case MtColliderInfo.UnityColliderType.Capsule:
                                {
                                    var col = gameObject.AddComponent<CapsuleCollider>();
                                    col.center = colliderInfo.Center;
                                    col.radius = colliderInfo.Radius;
                                    col.height = colliderInfo.Height;
                                    col.direction = colliderInfo.Direction;
                                    break;
                                }
                                case MtColliderInfo.UnityColliderType.Sphere:
                                {
                                    var col = gameObject.AddComponent<SphereCollider>();
                                    col.center = colliderInfo.Center;
                                    col.radius = colliderInfo.Radius;
                                    break;
                                }
                                case MtColliderInfo.UnityColliderType.Mesh:
                                {
                                    var col = gameObject.AddComponent<MeshCollider>();
                                    // With no cooking options, the collider mesh is used without
                                    // extra processing.
                                    col.cookingOptions = MeshColliderCookingOptions.None;
                                    
                                    Mesh mesh;
                                    if (colliderInfo.ColliderMeshIndex >= 0 &&
                                        colliderInfo.ColliderMeshIndex < model.Meshes.Count)
                                    {
                                        var polyload = colliderInfo.ColliderMesh;
                                        Assert.IsEqual(polyload, Guid.Empty,
                                            "runtime polycrunching has been depricated");

                                        var matKey = model.Meshes[colliderInfo.ColliderMeshIndex];
                                        mesh = _owner._meshCache[matKey];
                                    }
                                    else
                                    {
                                        // When the index is out of range, the collider falls back
                                        // to this object's rendered mesh. If there is none, it
                                        // uses an empty mesh.
                                        var filter = gameObject.GetComponent<MeshFilter>();
                                        if (filter != null)
                                        {
                                            mesh = filter.sharedMesh;
                                        }
                                        else
                                        {
                                            mesh = new Mesh();
                                        }
                                    }

                                    col.sharedMesh = mesh;

                                    break;
                                }
                            }
                        }
                        else if (info is MtLightInfo)
                        {
                            var light = info as MtLightInfo;
                            var lightObject = gameObject.AddComponent<Light>();

                            lightObject.type = light.LightType;
                            lightObject.color = light.Color;
                            lightObject.range = light.Range;
                            lightObject.spotAngle = light.SpotAngle;
                            lightObject.intensity = light.Intensity;
                            lightObject.bounceIntensity = light.BounceIntensity;
                            lightObject.shadows = light.ShadowType;
                            lightObject.shadowStrength = light.ShadowStrength;
                            lightObject.shadowBias = light.ShadowBias;
                            lightObject.shadowNormalBias = light.ShadowNormalBias;
                            lightObject.shadowNearPlane = light.ShadowNearPlane;
                            lightObject.cookieSize = light.CookieSize;
                            lightObject.renderMode = light.RenderMode;
                            lightObject.cullingMask = light.CullingMask;
                        }
                        else if (info is MtCameraInfo)
                        {
                            var cameraInfo = info as MtCameraInfo;
                            var cameraObject = gameObject.AddComponent<Camera>();

                            cameraObject.orthographic = cameraInfo.Orthographic;
                            cameraObject.fieldOfView = cameraInfo.FieldOfView;
                            cameraObject.orthographicSize = cameraInfo.OrthographicSize;

                            cameraObject.clearFlags = cameraInfo.ClearFlags;
                            cameraObject.backgroundColor = cameraInfo.BackgroundColor;

                            cameraObject.depth = cameraInfo.Depth;
                            cameraObject.cullingMask = cameraInfo.CullingMask;
                            cameraObject.nearClipPlane = cameraInfo.NearClipPlane;
                            cameraObject.farClipPlane = cameraInfo.FarClipPlane;
                            cameraObject.rect = cameraInfo.NormalizedViewPortRect;

                            cameraObject.allowHDR = cameraInfo.HDR;
                            cameraObject.useOcclusionCulling = cameraInfo.OcclusionCulling;
                            cameraObject.renderingPath = cameraInfo.RenderingPath;
                        }
                    else if (info is MtAnimationInfo)
                        {
                            var animInfo = info as MtAnimationInfo;

                            // The Animation component is placed on the first child when there is
                            // one, not on the object that holds the info.
                            var animationContainer = gameObject.transform.childCount > 0
                                ? gameObject.transform.GetChild(0).gameObject : gameObject;

                        var animationObject = animationContainer.AddComponent<Animation>();

                            foreach (var animationIndex in animInfo.AnimationIndicies)
                            {
                                if (animationIndex < 0 || animationIndex >= model.Animations.Count) continue;
                                
                                var animationKey = model.Animations[animationIndex];
                                var animationRaw = _owner._animationCache[animationKey];
                                // Clips are added under their own names. A second clip with the
                                // same name replaces the first.
                                animationObject.AddClip(animationRaw, animationRaw.name);
                            }
                        }
                    }
                }

                return new ModelLoadResult
                {
                    InteractiveTransforms = transforms,
                    Materials = _owner._materialCache.Values.ToArray(),
                    Animations = _owner._animationCache.Values.ToArray(),
                    RootObject = transforms[0].gameObject
                };
            }

            public void StartLoading()
            {
                _handle.SetIsLoading(true);
                DestroyTransform();
            }

            public void SetLoadingError(Exception ex)
            {
                _handle.SetLoadException(ex);
                _handle.SetIsLoading(false);
            }

            /// <summary>
            /// This also runs when nothing has loaded yet, and then sets content to null while
            /// marking the handle as not loading.
            /// </summary>
            public void CompleteLoading()
            {
                _transform = CreateTransform();
                _handle.SetContent(_transform);
                _handle.SetIsLoading(false);
            }
        }

        [Serializable]
        public class Settings
        {
            public Transform LoadingTransform;
            public Transform ErrorTransform;
            public Material StandardMaterial;
            public Material SpecularMaterial;
            public Material GlowMaterial;
        }
    }
}
