/*
 * Loads a model described by an XML MtModel record, then fetches every mesh (binary), material
 * (XML plus image textures) and animation clip it lists, turning each into a Unity object held in
 * a per-Guid cache. After loading, each instance request builds a fresh GameObject hierarchy from
 * the model's transform list. It attaches renderers, colliders, lights, cameras and animations
 * that point at the shared cached objects rather than at copies. LoadImpl must finish before
 * instances are requested; until then CreateInstanceImpl yields null. UnloadImpl and Dispose
 * destroy the cached objects and empty the caches.
 */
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
    public class MtModelAssetLoader : FileLoaderBase<ModelLoadResult>
    {
        /// <summary>
        /// Caches keyed by asset Guid, so a key listed several times is converted once and shared
        /// by every hierarchy. CreateTransform reads them with the indexer, which throws
        /// KeyNotFoundException for a key that LoadImpl did not load.
        /// </summary>
        private readonly Dictionary<Guid, Material> _materialCache = new Dictionary<Guid, Material>();
        private readonly Dictionary<Guid, Mesh> _meshCache = new Dictionary<Guid, Mesh>();
        private readonly Dictionary<Guid, Texture2D> _textureCache = new Dictionary<Guid, Texture2D>();
        private readonly Dictionary<Guid, AnimationClip> _animationCache = new Dictionary<Guid, AnimationClip>();

        /// <summary>
        /// Built on the first LoadImpl and kept outside the caches, so UnloadImpl leaves it alone
        /// and later loads reuse it. It fills submesh slots that have no valid material index.
        /// </summary>
        private Material _defaultMaterial;
        /// <summary>
        /// Null until LoadImpl has deserialized the model; CreateTransform checks it to decide
        /// whether anything can be built.
        /// </summary>
        private MtModel _content;
        private SerializationManager _serializationManager;
        private Settings _settings;

        [Inject]
        public void InjectMtModelAssetLoader(
            SerializationManager serializationManager,
            Settings settings)
        {
            _serializationManager = serializationManager;
            _settings = settings;
        }

        /// <summary>
        /// Destroys every cached Unity object. Hierarchies still in use keep references to these
        /// objects.
        /// </summary>
        protected override void UnloadImpl()
        {
            // Unity's Object.Destroy takes effect at the end of the current frame, so the objects
            // are still valid for the rest of this call.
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
            
            // The keys are cleared so that a later load's TryGetValue checks miss and rebuild,
            // instead of returning destroyed objects.
            _materialCache.Clear();
            _textureCache.Clear();
            _meshCache.Clear();
            _animationCache.Clear();
        }

        public override void Dispose()
        {
            UnloadImpl();
            base.Dispose();
        }

        /// <summary>
        /// A new LoaderReference is made per call, and nothing is awaited. The result is null when
        /// no model has been loaded yet.
        /// </summary>
        protected override Task<ModelLoadResult> CreateInstanceImpl(CancellationToken cancel)
        {
            // Each handle gets a hierarchy of its own over the shared meshes and materials.
            return Task.FromResult(new LoaderReference(this).CreateTransform());
        }

        protected override void ReturnInstanceImpl(ModelLoadResult instance)
        {
            // Skips the null that CreateInstanceImpl returns before loading. Destroying the root
            // GameObject also destroys its children and their components, but not the shared
            // cached meshes and materials.
            if (instance != null)
            {
                UnityEngine.Object.Destroy(instance.RootObject.gameObject);
            }
        }

        protected override async Task LoadImpl(Guid referenceKey, CancellationToken cancelToken)
        {
            // The model record is read first because its Meshes, Materials and Animations key
            // lists drive the rest of the load.
            _content = await LoadXmlAsset<MtModel>(referenceKey, cancelToken);

            if (_defaultMaterial == null)
            {
                _defaultMaterial = MtModelUtil.CreateUnityMaterial(new MtMaterial()
                {
                    Name = "No Name"
                });
            }

            // Each await completes before the next key starts, so a key repeated in a list finds
            // the first result already cached. Meshes, materials and animations are loaded in this
            // order, one at a time.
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
        }

        /// <summary>
        /// Reads the raw bytes for the key and deserializes them into T through a MemoryStream that
        /// is disposed once deserialization ends.
        /// </summary>
        private async Task<T> LoadBinaryAsset<T>(Guid assetKey, CancellationToken cancelToken)
        {
            var data = await Request.ReadBytes(assetKey, cancelToken);
            // Stops before deserializing when cancellation was requested while the read was in
            // flight.
            cancelToken.ThrowIfCancellationRequested();

            T result;
            using (var memStream = new MemoryStream(data))
            {
                result = _serializationManager.DeserializeFromBinary<T>(memStream);
            }

            return result;
        }

        /// <summary>
        /// Reads the key as text and deserializes it as XML into T, checking cancellation between
        /// the read and the parse.
        /// </summary>
        private async Task<T> LoadXmlAsset<T>(Guid assetKey, CancellationToken cancelToken)
        {
            var content = await Request.ReadText(assetKey, cancelToken);
            cancelToken.ThrowIfCancellationRequested();

            return _serializationManager.DeserializeFromXml<T>(content);
        }

        /// <summary>
        /// Textures are cached by their own Guid, so two materials that use the same image share
        /// one Texture2D. The 0x0 texture is resized by LoadImage to the decoded image's size.
        /// </summary>
        private async Task<Texture2D> LoadTexture(Guid assetKey, CancellationToken cancelToken)
        {
            if (!_textureCache.TryGetValue(assetKey, out var tex))
            {
                var bytes = await Request.ReadBytes(assetKey, cancelToken);
                cancelToken.ThrowIfCancellationRequested();

                tex = new Texture2D(0, 0);
                tex.LoadImage(bytes);

                _textureCache[assetKey] = tex;
            }

            return tex;
        }

        /// <summary>
        /// Returns a cached material when present. Otherwise it builds one from the XML description
        /// and loads each referenced map as a texture. It caches the material only after every
        /// texture has loaded, so a failure or cancellation midway leaves no partly built entry
        /// cached.
        /// </summary>
        private async Task<Material> LoadMaterial(Guid assetKey, CancellationToken cancelToken)
        {
            if (_materialCache.TryGetValue(assetKey, out var mat))
            {
                return mat;
            }

            var mtMaterial = await LoadXmlAsset<MtMaterial>(assetKey, cancelToken);

            mat = MtModelUtil.CreateUnityMaterial(mtMaterial);

            // Pairs Unity Standard shader texture property names with the Guid of the map that
            // should fill each one.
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
                    // An empty Guid leaves the slot without a texture and applies no tiling or
                    // offset to it.
                    mat.SetTexture(kvp.Key, null);
                    continue;
                }

                var tex = await LoadTexture(kvp.Value, cancelToken);

                mat.SetTexture(kvp.Key, tex);
                // Every map that is present gets the material's single Tiling and Offset values.
                mat.SetTextureScale(kvp.Key, mtMaterial.Tiling);
                mat.SetTextureOffset(kvp.Key, mtMaterial.Offset);
            }

            _materialCache.Add(assetKey, mat);

            return mat;
        }

        /// <summary>
        /// Meshes come from binary data, unlike materials and animations, which come from XML.
        /// </summary>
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

        /// <summary>
        /// Converted clips are cached per Guid, like meshes and materials.
        /// </summary>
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
        /// Nested, so it can read the owner's private caches, content and default material while
        /// building one hierarchy.
        /// </summary>
        private class LoaderReference
        {
            private MtModelAssetLoader _owner;

            public LoaderReference(MtModelAssetLoader owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Builds one GameObject per entry of model.Transforms and adds components from each
            /// entry's info records. It relies on every mesh, material and animation key of the
            /// model being in the owner's caches.
            /// </summary>
            public ModelLoadResult CreateTransform()
            {
                // not loaded !
                if (_owner._content == null) return null;

                var model = _owner._content;
                // Array index i matches model.Transforms[i]. A parent is looked up while entry i
                // is built, so it must appear earlier in the list. For example, with [root(-1),
                // arm(0), hand(1)], hand is parented to arm; a ParentIndex pointing past i would
                // find null and leave that object without a parent.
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
                    // Passing false keeps the local values, which the next lines then set from the
                    // record.
                    transforms[i].SetParent(parentTrans, false);
                    transforms[i].localPosition = mtTrans.Position;
                    transforms[i].localRotation = mtTrans.Rotation;
                    transforms[i].localScale = mtTrans.Scale;

                    // The order matters here: a Mesh collider without its own mesh index looks for
                    // a MeshFilter on the same object, which exists only if that object's
                    // MtModelInfo was handled first.
                    var sortedInfoes = mtTrans.Infoes
                                       .OrderBy(x => x, new MtModelUtil.MtInfoCompareHelper())
                        .ToList();

                    // sort by order

                    foreach (var info in sortedInfoes)
                    {
                        if (info is MtModelInfo)
                        {
                            var modelInfo = info as MtModelInfo;

                            // A mesh index outside the model's Meshes list skips this info, so the
                            // object gets no filter or renderer.
                            if (modelInfo.MeshIndex < 0 || modelInfo.MeshIndex >= model.Meshes.Count) continue;

                            var meshGuid = modelInfo.Mesh;
                            var meshKey = model.Meshes[modelInfo.MeshIndex];

                            // Only meshes referenced by index are accepted, so the info's own Mesh
                            // Guid is asserted to be empty.
                            Assert.That(meshGuid == Guid.Empty, "runtime polycrunching has been depricated");

                            var mesh = _owner._meshCache[meshKey];
                            var materials = new Material[mesh.subMeshCount];

                            // Gives one material per submesh. For example, with 3 submeshes and
                            // MaterialIndicies [2], submesh 0 gets model.Materials[2], and
                            // submeshes 1 and 2 get the default because the array is shorter. An
                            // index past the Materials list also falls back to the default.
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

                            // The shared properties point every hierarchy at the same cached mesh
                            // and materials without per-object copies, so UnloadImpl destroying
                            // the caches affects hierarchies still alive.
                            filter.sharedMesh = mesh;
                            renderer.sharedMaterials = materials;
                        }
                        else if (info is MtColliderInfo)
                        {
                            var colliderInfo = info as MtColliderInfo;

                            // A collider type not listed among the cases adds no collider.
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
                                    col.cookingOptions = MeshColliderCookingOptions.None;
                                    
                                    Mesh mesh;
                                    // The mesh comes from the cached mesh at a valid
                                    // ColliderMeshIndex. Failing that, it is the MeshFilter mesh
                                    // already on this object. Failing both, it is a new empty Mesh
                                    // made for this hierarchy alone and kept in no cache.
                                    if (colliderInfo.ColliderMeshIndex >= 0 &&
                                        colliderInfo.ColliderMeshIndex < model.Meshes.Count)
                                    {
                                        Assert.IsEqual(colliderInfo.ColliderMesh, Guid.Empty,
                                            "runtime polycrunching has been depricated");

                                        var matKey = model.Meshes[colliderInfo.ColliderMeshIndex];
                                        mesh = _owner._meshCache[matKey];
                                    }
                                    else
                                    {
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
                            // Copies every light setting from the record unchanged onto a new
                            // Light component.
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
                            // Copies projection, clearing, viewport and rendering settings from
                            // the record onto a new Camera component.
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

                            var animationContainer = gameObject.transform.childCount > 0
                                ? gameObject.transform.GetChild(0).gameObject : gameObject;

                        var animationObject = animationContainer.AddComponent<Animation>();

                            foreach (var animationIndex in animInfo.AnimationIndicies)
                            {
                                // An animation index outside the model's Animations list is
                                // skipped. Each valid clip is added under its own name.
                                if (animationIndex < 0 || animationIndex >= model.Animations.Count) continue;
                                
                                var animationKey = model.Animations[animationIndex];
                                var animationRaw = _owner._animationCache[animationKey];
                                animationObject.AddClip(animationRaw, animationRaw.name);
                            }
                        }
                    }
                }

                // The root is taken from transforms[0], so a model with no transforms throws
                // IndexOutOfRangeException here. Materials and Animations list every cached entry,
                // not only those used by this hierarchy.
                return new ModelLoadResult
                {
                    InteractiveTransforms = transforms,
                    Materials = _owner._materialCache.Values.ToArray(),
                    Animations = _owner._animationCache.Values.ToArray(),
                    RootObject = transforms[0].gameObject
                };
            }
        }

        /// <summary>
        /// Serializable so that Unity can store and edit it as plain data, holding fallback
        /// transforms and materials.
        /// </summary>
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
