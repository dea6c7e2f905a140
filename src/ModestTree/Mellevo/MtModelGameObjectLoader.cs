/*
 * Builds Unity GameObject hierarchies from stored model assets, including meshes, textured
 * materials, colliders, lights, cameras and legacy animations. Each asset is found by key through
 * the injected file system and deserialized, from XML for models, materials and animations and
 * from binary for meshes. All loading runs as nested enumerators: an inner loader yields null
 * while its read is pending and yields its finished object last, and the outer loop pumps it and
 * then reads Current. Two caches are kept across calls, one for deserialized assets by key and one
 * for built Unity materials by material key; ClearIfCached evicts only from the first. Within each
 * node, model infos are processed before all other infos, so a mesh collider can fall back to the
 * node's MeshFilter.
 */
using System;
using System.Linq;
using System.Security;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Util;
using Zenject;
using System.IO;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// The caches live as long as the instance, so models loaded through one shared loader reuse
    /// each other's deserialized files and built materials.
    /// </summary>
    public class MtModelGameObjectLoader
    {
        /// <summary>
        /// The Id "Output" makes Zenject pick the file system bound under that identifier rather
        /// than any other FileSystemHACK binding.
        /// </summary>
        private readonly FileSystemHACK _filesystem;
        private readonly SerializationManager _serializationManager;

        /// <summary>
        /// Unity materials keyed by the material asset's Guid. Nothing in this class removes
        /// entries, so a material built once is reused by every later model that references the
        /// same key.
        /// </summary>
        private readonly Dictionary<Guid, Material> _materialCache = new Dictionary<Guid, Material>();
        /// <summary>
        /// Deserialized assets keyed by their file key, holding models, meshes, materials and
        /// animations alike. Textures are not stored here.
        /// </summary>
        private readonly Dictionary<Guid, object> _loadedCache = new Dictionary<Guid, object>();

        [Inject]
        public MtModelGameObjectLoader([Inject(Id = "Output")] FileSystemHACK filesystem, SerializationManager serializationManager)
        {
            _filesystem = filesystem;
            _serializationManager = serializationManager;
        }

        /// <summary>
        /// Resolves the path to its file-system entry and loads by that entry's key. Because the
        /// Guid overload is an iterator, its body does not run here, so the profiling block times
        /// only the lookup and the creation of the enumerator. The actual loading happens later, as
        /// the caller advances it.
        /// </summary>
        public IEnumerator<GameObject> Load(string projectPath, bool skipRootNode = false)
        {
            using (ProfileBlock.Start("Loading MT Gameobject"))
            {
                var entry = _filesystem.GetEntry(projectPath, false);

                return Load(entry.Key, skipRootNode);
            }
        }

        /// <summary>
        /// Yields null while the file read is pending, then yields the deserialized object once. A
        /// cache hit yields it at once without touching the file system. The cast to T throws if
        /// the same key was cached earlier as a different type.
        /// </summary>
        private IEnumerator<T> LoadAsync<T>(bool isBinary, Guid key) where T : class
        {
            object mtFile = null;
            // On a hit nothing is read, so the returned object is the same instance that earlier
            // callers received.
            if (_loadedCache.TryGetValue(key, out mtFile))
            {
                yield return (T)mtFile;
                yield break;
            }

            if (isBinary)
            {
                var fileLoader = _filesystem.ReadBinaryAsync(key);

                // The reader's final value, the file bytes, is only valid after pumping ends, so
                // the MemoryStream is built after the loop.
                while (fileLoader.Pump())
                {
                    yield return null;
                }

                using (var stream = new MemoryStream(fileLoader.Current))
                {
                    mtFile = _serializationManager.DeserializeFromBinary(stream);
                }
            }
            else
            {
                var fileLoader = _filesystem.ReadTextAsync(key);

                while (fileLoader.Pump())
                {
                    yield return null;
                }

                mtFile = _serializationManager.DeserializeFromXml(fileLoader.Current);
            }

            // The object is stored only after it has been fully deserialized, so a failed read or
            // deserialization leaves no entry for this key.
            this._loadedCache.Add(key, mtFile);
            yield return (T)mtFile;
        }

        /// <summary>
        /// Creates one GameObject per model transform, attaches components for each node's infos,
        /// and yields the chosen root last. All earlier yields are null while files load.
        /// </summary>
        public IEnumerator<GameObject> Load(Guid assetKey, bool skipRootNode = false)
        {
            // Built lazily, at most once per call, for submeshes with no usable material index. It
            // is not put in the material cache, so each Load call makes its own.
            Material defaultMaterial = null;

            // using open layout then we store this in the new cache so we won't have to reload these files on the next model as they
            // may share them.

            var loader = this.LoadAsync<MtModel>(false, assetKey);
            while (loader.Pump())
            {
                yield return null;
            }

            var model = loader.Current;

            // Parents are looked up in this array by index, so a transform's parent must come
            // earlier in the model's list. If a parent comes later, its slot is still null when
            // read, and that node becomes a scene root.
            var outputTransforms = new UnityEngine.Transform[model.Transforms.Count];
            for (int index = 0; index < model.Transforms.Count; ++index)
            {
                var z = model.Transforms[index];

                var go = new GameObject(z.Name);

                var parentTransform = ((z.ParentIndex < 0) ? null : outputTransforms[z.ParentIndex]);

                var t = outputTransforms[index] = go.transform;

                // Passing false keeps the stored local values as given rather than converting from
                // world space. The local position, rotation and scale are then set explicitly.
                t.SetParent(parentTransform, false);
                t.localPosition = z.Position;
                t.localRotation = z.Rotation;
                t.localScale = z.Scale;


                // LINQ's OrderBy is stable, so this only moves model infos to the front and keeps
                // every other info in its original order. The MeshFilter must already exist when a
                // mesh collider on the same node reads it.
                var sortedInfo = z.Infoes.OrderBy(x => x, new MtInfoCompareHelper()).ToList();

                foreach (var info in sortedInfo)
                {
                    if (info is MtModelInfo)
                    {
                        var modelInfo = info as MtModelInfo;

                        // A model info with an out-of-range mesh index is skipped silently, and no
                        // renderer is added for it.
                        if (modelInfo.MeshIndex < 0 || modelInfo.MeshIndex >= model.Meshes.Count)
                            continue;

                        {
                            var meshId = modelInfo.Mesh;
                            var tmpMeshKey = model.Meshes[modelInfo.MeshIndex];

                            // A non-empty per-info mesh Guid is rejected with an exception. Meshes
                            // are only accepted through the model's mesh list.
                            if (meshId != Guid.Empty)
                            {
                                // dont think we need this as it'll just be srhunk into a mesh
                                // so will be precrunched automatically
                                throw Assert.CreateException("runtime polycrunching has been depricated");
                            }

                            var meshLoader = LoadAsync<MtMesh>(true, tmpMeshKey);

                            while (meshLoader.Pump())
                            {
                                yield return null;
                            }

                            var mtMesh = meshLoader.Current;

                            var sharedMesh = MtModelUtil.CreateUnityMesh(mtMesh);

                            // There is one material slot per submesh, filled in submesh order. For
                            // example, with 3 submeshes, MaterialIndicies [0, 5] and 2 model
                            // materials, slot 0 gets material 0, while slots 1 and 2 get the
                            // default material. Index 5 is out of range, and slot 2 has no index
                            // at all.
                            var submeshMaterials = new Material[mtMesh.Submeshes.Count];

                            for (var j = 0; j < mtMesh.Submeshes.Count; ++j)
                            {
                                var submeshMaterialIndex = -1;

                                if (j < modelInfo.MaterialIndicies.Length)
                                {
                                    submeshMaterialIndex = modelInfo.MaterialIndicies[j];
                                }

                                if (submeshMaterialIndex < 0 || submeshMaterialIndex >= model.Materials.Count)
                                {
                                    if (defaultMaterial == null)
                                        defaultMaterial = this.CreateUnityMaterial(new MtMaterial() { Name = "No Name" });

                                    submeshMaterials[j] = defaultMaterial;
                                }
                                else
                                {
                                    Material material;

                                    // Cache hits skip both deserialization and texture loading, so
                                    // a cached material keeps the textures and settings from when
                                    // it was first built.
                                    if (!_materialCache.TryGetValue(model.Materials[submeshMaterialIndex], out material))
                                    {

                                        var materialLoader = LoadAsync<MtMaterial>(false, model.Materials[submeshMaterialIndex]);
                                        while (materialLoader.Pump())
                                        {
                                            yield return null;
                                        }

                                        var mtMaterial = materialLoader.Current;

                                        material = CreateUnityMaterial(mtMaterial);

                                        // These map the Standard-shader texture property names to
                                        // the material's texture keys. Each slot is handled the
                                        // same way: either cleared or loaded.
                                        var maps = new Dictionary<string, Guid>
                                {
                                    { "_MainTex", mtMaterial.AlbedoMapGuid },
                                    { "_SpecGlossMap", mtMaterial.SpecularMapGuid },
                                    { "_MetallicGlossMap", mtMaterial.MetallicMapGuid },
                                    { "_BumpMap", mtMaterial.BumpMapGuid },
                                    { "_EmissionMap", mtMaterial.EmissionMapGuid },
                                    { "_ParallaxMap", mtMaterial.HeightMapGuid },
                                    { "_OcclusionMap", mtMaterial.OcclusionMapGuid },
                                    { "_DetailMask", mtMaterial.DetailMaskGuid },
                                    { "_DetailAlbedoMap", mtMaterial.DetailAlbedoMapGuid },
                                    { "_DetailNormalMap", mtMaterial.DetailNormalMapGuid }
                                };

                                        foreach (var kvp in maps)
                                        {
                                            // An empty Guid explicitly clears the slot, so the
                                            // shader's default texture does not stay bound.
                                            if (kvp.Value == Guid.Empty)
                                            {
                                                material.SetTexture(kvp.Key, null);
                                            }
                                            else
                                            {
                                                // Textures are loaded fresh for each newly built
                                                // material, so two materials using the same texture
                                                // key each get a separate Texture2D.
                                                var textureLoader = LoadTextureAsync(kvp.Value);

                                                while (textureLoader.Pump())
                                                {
                                                    yield return null;
                                                }

                                                material.SetTexture(kvp.Key, textureLoader.Current);
                                                // Every loaded map gets the same tiling and offset
                                                // from the material, so per-map tiling cannot be
                                                // expressed.
                                                material.SetTextureScale(kvp.Key, mtMaterial.Tiling);
                                                material.SetTextureOffset(kvp.Key, mtMaterial.Offset);
                                            }
                                        }

                                        // The material is cached only after all its textures are
                                        // applied, so later lookups get a complete material.
                                        this._materialCache.Add(model.Materials[submeshMaterialIndex], material);
                                    }

                                    submeshMaterials[j] = material;
                                    material = null;
                                }
                            }

                            var meshFilter = go.AddComponent<MeshFilter>();
                            var meshRenderer = go.AddComponent<MeshRenderer>();
                            meshFilter.sharedMesh = sharedMesh;
                            // Renderer slots line up with submesh indices, so slot j draws submesh
                            // j.
                            meshRenderer.sharedMaterials = submeshMaterials;
                        }
                    }
                    else if (info is MtColliderInfo)
                    {
                        var collInfo = info as MtColliderInfo;

                        var collType = collInfo.ColliderType;

                        switch (collType)
                        {
                            // Collider types other than the four listed have no case and add
                            // nothing.
                            case MtColliderInfo.UnityColliderType.BoxCollider:
                                var boxCollider = go.AddComponent<BoxCollider>();
                                boxCollider.center = collInfo.Center;
                                boxCollider.size = collInfo.Size;
                                break;
                            case MtColliderInfo.UnityColliderType.CapsuleCollider:
                                var capsuleCollider = go.AddComponent<CapsuleCollider>();
                                capsuleCollider.center = collInfo.Center;
                                capsuleCollider.radius = collInfo.Radius;
                                capsuleCollider.height = collInfo.Height;
                                capsuleCollider.direction = collInfo.Direction;
                                break;
                            case MtColliderInfo.UnityColliderType.SphereCollider:
                                var sphereCollider = go.AddComponent<SphereCollider>();
                                sphereCollider.center = collInfo.Center;
                                sphereCollider.radius = collInfo.Radius;
                                break;
                            case MtColliderInfo.UnityColliderType.MeshCollider:
                                var meshCollider = go.AddComponent<MeshCollider>();

                                //hack to get round FBX/Collada import shenanigans
                                var colliderMeshIndex = collInfo.ColliderMeshIndex;
                                var colliderMesh = collInfo.ColliderMesh;
                                // A -1 index means the mesh was given by Guid. If that Guid is
                                // found in the model's mesh list, its position is used and the
                                // Guid is cleared so the check below does not throw. For example,
                                // with Meshes [A, B], index -1 and Guid B, the index becomes 1 and
                                // mesh B is loaded.
                                if (colliderMeshIndex == -1)
                                {
                                    int meshIndex = model.Meshes.IndexOf(colliderMesh);
                                    if (meshIndex != -1)
                                    {
                                        colliderMeshIndex = meshIndex;
                                        colliderMesh = Guid.Empty;
                                    }
                                }

                                Mesh sharedMesh;
                                // If the index is still out of range, including a Guid that was
                                // not found, no file is loaded. The collider uses the node's
                                // MeshFilter mesh if one exists, otherwise an empty Mesh.
                                if (colliderMeshIndex >= 0 && colliderMeshIndex < model.Meshes.Count)
                                {
                                    var meshId = colliderMesh;
                                    var tmpMeshKey = model.Meshes[colliderMeshIndex];

                                    if (meshId != Guid.Empty)
                                    {
                                        // same reason as above.
                                        throw Assert.CreateException("runtime polycrunching has been depricated");
                                    }

                                    var meshLoader = LoadAsync<MtMesh>(true, tmpMeshKey);

                                    while (meshLoader.Pump())
                                    {
                                        yield return null;
                                    }

                                    sharedMesh = MtModelUtil.CreateUnityMesh(meshLoader.Current);
                                }
                                else
                                {
                                    // This relies on model infos having been sorted first, so any
                                    // MeshFilter for this node is already attached.
                                    var meshFilter = go.GetComponent<MeshFilter>();
                                    if (meshFilter != null)
                                    {
                                        sharedMesh = meshFilter.sharedMesh;
                                    }
                                    else
                                    {
                                        sharedMesh = new Mesh();
                                    }
                                }

                                // The cooking options are set before sharedMesh, so the assignment
                                // that cooks the mesh uses them.
                                meshCollider.cookingOptions = MeshColliderCookingOptions.None;
                                meshCollider.sharedMesh = sharedMesh;
                                break;
                        }
                    }
                    else if (info is MtLightInfo)
                    {
                        var lightInfo = info as MtLightInfo;

                        var light = go.AddComponent<Light>();
                        light.type = lightInfo.LightType;
                        light.color = lightInfo.Color;
                        light.range = lightInfo.Range;
                        light.spotAngle = lightInfo.SpotAngle;
                        light.intensity = lightInfo.Intensity;
                        light.bounceIntensity = lightInfo.BounceIntensity;
                        light.shadows = lightInfo.ShadowType;
                        light.shadowStrength = lightInfo.ShadowStrength;
                        light.shadowBias = lightInfo.ShadowBias;
                        light.shadowNormalBias = lightInfo.ShadowNormalBias;
                        light.shadowNearPlane = lightInfo.ShadowNearPlane;
                        light.cookieSize = lightInfo.CookieSize;
                        light.renderMode = lightInfo.RenderMode;
                        light.cullingMask = lightInfo.CullingMask;
                    }
                    else if (info is MtCameraInfo)
                    {
                        var camInfo = info as MtCameraInfo;

                        var cam = go.AddComponent<Camera>();
                        cam.orthographic = camInfo.Orthographic;
                        cam.fieldOfView = camInfo.FieldOfView;
                        cam.orthographicSize = camInfo.OrthographicSize;
                        cam.clearFlags = camInfo.ClearFlags;
                        cam.backgroundColor = camInfo.BackgroundColor;
                        cam.depth = camInfo.Depth;
                        cam.cullingMask = camInfo.CullingMask;
                        cam.nearClipPlane = camInfo.NearClipPlane;
                        cam.farClipPlane = camInfo.FarClipPlane;
                        cam.rect = camInfo.NormalizedViewPortRect;
                        cam.allowHDR = camInfo.HDR;
                        cam.useOcclusionCulling = camInfo.OcclusionCulling;
                        cam.renderingPath = camInfo.RenderingPath;
                    }
                    else if (info is MtAnimationInfo)
                    {
                        var animInfo = info as MtAnimationInfo;

                        // Children are attached only as later transforms are created, so the child
                        // count seen here is what exists at this point in the outer loop.
                        var go2 = ((go.transform.childCount > 0) ? go.transform.GetChild(0).gameObject : go);
                        var animation = go2.AddComponent<UnityEngine.Animation>();

                        var animationIndicies = animInfo.AnimationIndicies;

                        foreach (var animationIndex in animationIndicies)
                        {
                            // Out-of-range animation indices are skipped without error.
                            if (animationIndex >= 0 && animationIndex < model.Animations.Count)
                            {
                                var animationLoader = LoadAsync<MtAnimation>(false, model.Animations[animationIndex]);
                                while (animationLoader.Pump())
                                {
                                    yield return null;
                                }

                                var mtAnimation = animationLoader.Current;
                                // One clip is built per animation and added once per clip name, so
                                // every name refers to the same AnimationClip. If Clips is null,
                                // the Animation component is left with no clips.
                                var animationClip = this.CreateUnityAnimation(mtAnimation);

                                if (mtAnimation.Clips != null)
                                {
                                    foreach (var mtClip in mtAnimation.Clips)
                                    {
                                        animation.AddClip(animationClip, mtClip.Name);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            GameObject outputObj;

            // With no transforms at all, an empty object named "InvalidSkeleton" is returned
            // instead of failing.
            if (outputTransforms.Length > 0)
            {

                if (skipRootNode)
                {
                    // When skipping is requested and the root has exactly one child, the transform
                    // at index 1 is returned. Otherwise the root is returned. The root object is
                    // neither detached nor destroyed, so the returned object stays parented under
                    // it.
                    if (outputTransforms[0].childCount == 1)
                    {
                        outputObj = outputTransforms[1].gameObject;
                    }
                    else
                    {
                        outputObj = outputTransforms[0].gameObject;
                    }
                }
                else
                {
                    outputObj = outputTransforms[0].gameObject;
                }
            }
            else
            {
                outputObj = new GameObject("InvalidSkeleton");
                outputObj.transform.SetParent(null, false);
            }

            // This is the last value yielded. Callers read it from Current after pumping finishes.
            yield return outputObj;
        }



        /// <summary>
        /// Evicts only the deserialized asset. A Unity material already built from the same key
        /// stays in the material cache and keeps being reused.
        /// </summary>
        public bool ClearIfCached(Guid assetKey)
        {
            object cachedObj;
            if (this._loadedCache.TryGetValue(assetKey, out cachedObj))
            {
                this._loadedCache.Remove(assetKey);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks a shader from the workflow, applies blend state, then sets keywords, properties
        /// and emissive GI flags from the stored material values.
        /// </summary>
        private Material CreateUnityMaterial(MtMaterial mtMaterial)
        {
            string shaderName = "";

            // Workflows that match no case fall back to the Standard shader, the same as Metallic.
            switch (mtMaterial.Workflow)
            {
                case MtMaterial.WorkflowModes.Specular:
                    shaderName = "Standard (Specular setup)";
                    break;
                case MtMaterial.WorkflowModes.Metallic:
                    shaderName = "Standard";
                    break;
                case MtMaterial.WorkflowModes.Glow:
                    shaderName = "Heathen/Standard [SG basic]";
                    break;
                default:
                    shaderName = "Standard";
                    break;
            }

            // try to find the shader on the client
            var shader = Shader.Find(shaderName);

            // A missing shader is logged and replaced with Standard. The assert below fails only
            // if Standard is also missing.
            if (shader == null)
            {
                Log.Warn("Shader '{0}' not included in the build. Falling back to 'Standard'", shaderName);
                shader = Shader.Find("Standard");
            }

            Assert.IsNotNull(
                shader,
                "Shader '{0}' and fallbacks are not included in the build!",
                shaderName);

            var material = new Material(shader);

            material.name = mtMaterial.Name;

            // The Glow workflow uses its own blend setup, which tags every mode "StandardGlow"
            // instead of the usual RenderType values.
            if (mtMaterial.Workflow == MtMaterial.WorkflowModes.Glow)
            {
                this.ApplyBlendModeGlow(mtMaterial, material);
            }
            else
            {
                this.ApplyBlendMode(mtMaterial, material);
            }

            bool normalMap = mtMaterial.BumpMapGuid != Guid.Empty || mtMaterial.DetailNormalMapGuid != Guid.Empty;
            // The specular and metallic map keywords depend on the workflow too. For example, a
            // Metallic material with only a specular map gets neither keyword enabled.
            bool specularMap = mtMaterial.Workflow == MtMaterial.WorkflowModes.Specular && mtMaterial.SpecularMapGuid != Guid.Empty;
            bool metallicMap = mtMaterial.Workflow == MtMaterial.WorkflowModes.Metallic && mtMaterial.MetallicMapGuid != Guid.Empty;
            bool heightMap = mtMaterial.HeightMapGuid != Guid.Empty;
            bool detailTexture = mtMaterial.DetailAlbedoMapGuid != Guid.Empty || mtMaterial.DetailNormalMapGuid != Guid.Empty;
            bool emission = IsEmissionColorEnabled(mtMaterial.EmissionColor);

            this.SetKeyword(material, "_NORMALMAP", normalMap);
            this.SetKeyword(material, "_SPECGLOSSMAP", specularMap);
            this.SetKeyword(material, "_METALLICGLOSSMAP", metallicMap);
            this.SetKeyword(material, "_PARALLAXMAP", heightMap);
            this.SetKeyword(material, "_DETAIL_MULX2", detailTexture);
            this.SetKeyword(material, "_EMISSION", emission);

            // The blend mode enum's numeric value is written as the shader's _Mode float.
            material.SetFloat("_Mode", (float)mtMaterial.BlendMode);
            material.SetColor("_Color", this.GetColorWithFactor(mtMaterial.AlbedoColor, mtMaterial.AlbedoFactor));
            material.SetFloat("_Cutoff", mtMaterial.AlphaCutoff);
            material.SetColor("_SpecColor", this.GetColorWithFactor(mtMaterial.SpecularColor, mtMaterial.SpecularFactor));
            material.SetFloat("_Metallic", mtMaterial.Metallic);
            material.SetFloat("_Glossiness", mtMaterial.Smoothness);
            // Smoothness is written to both the base glossiness and the gloss-map scale.
            material.SetFloat("_GlossMapScale", mtMaterial.Smoothness);
            material.SetFloat("_BumpScale", mtMaterial.BumpScale);
            material.SetFloat("_Parallax", mtMaterial.HeightMapScale);
            material.SetFloat("_OcclusionStrength", mtMaterial.OcclusionStrength);
            material.SetColor("_EmissionColor", mtMaterial.EmissionColor * mtMaterial.EmissionFactor);
            material.SetFloat("_UVSec", mtMaterial.SecondaryUvSet);

            var currentFlags = material.globalIlluminationFlags;

            // GI flags are adjusted only when baked or realtime emission is already set.
            // EmissiveIsBlack is cleared first and then set again only if emission is off.
            if ((currentFlags & (MaterialGlobalIlluminationFlags.BakedEmissive | MaterialGlobalIlluminationFlags.RealtimeEmissive)) != 0)
            {
                currentFlags &= ~MaterialGlobalIlluminationFlags.EmissiveIsBlack;

                if (!emission)
                {
                    currentFlags |= MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                }

                material.globalIlluminationFlags = currentFlags;
            }

            return material;
        }

        /// <summary>
        /// Sets blend factors, depth writing, alpha keywords and render queue for each blend mode.
        /// A mode with no case leaves the shader's defaults.
        /// </summary>
        private void ApplyBlendMode(MtMaterial mtMaterial, Material material)
        {
            switch (mtMaterial.BlendMode)
            {
                case MtMaterial.BlendModes.Opaque:
                    material.SetOverrideTag("RenderType", "");
                    material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                    material.SetInt("_ZWrite", 1);
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    // A render queue of -1 makes the material use its shader's own queue.
                    material.renderQueue = -1;
                    break;
                case MtMaterial.BlendModes.Cutout:
                    material.SetOverrideTag("RenderType", "TransparentCutout");
                    material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                    material.SetInt("_ZWrite", 1);
                    material.EnableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
                    break;
                case MtMaterial.BlendModes.Fade:
                    material.SetOverrideTag("RenderType", "Transparent");
                    material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    material.SetInt("_ZWrite", 0);
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.EnableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    break;
                case MtMaterial.BlendModes.Transparent:
                    material.SetOverrideTag("RenderType", "Transparent");
                    material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    material.SetInt("_ZWrite", 0);
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHABLEND_ON");
                    material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    break;
            }
        }


        /// <summary>
        /// Uses the same per-mode values as ApplyBlendMode, except that every mode gets the
        /// "StandardGlow" RenderType tag.
        /// </summary>
        private void ApplyBlendModeGlow(MtMaterial mtMaterial, Material material)
        {
            switch (mtMaterial.BlendMode)
            {
                case MtMaterial.BlendModes.Opaque:
                    material.SetOverrideTag("RenderType", "StandardGlow");
                    material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                    material.SetInt("_ZWrite", 1);
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = -1;
                    break;
                case MtMaterial.BlendModes.Cutout:
                    material.SetOverrideTag("RenderType", "StandardGlow");
                    material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                    material.SetInt("_ZWrite", 1);
                    material.EnableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
                    break;
                case MtMaterial.BlendModes.Fade:
                    material.SetOverrideTag("RenderType", "StandardGlow");
                    material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    material.SetInt("_ZWrite", 0);
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.EnableKeyword("_ALPHABLEND_ON");
                    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    break;
                case MtMaterial.BlendModes.Transparent:
                    material.SetOverrideTag("RenderType", "StandardGlow");
                    material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    material.SetInt("_ZWrite", 0);
                    material.DisableKeyword("_ALPHATEST_ON");
                    material.DisableKeyword("_ALPHABLEND_ON");
                    material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                    material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    break;
            }
        }

        /// <summary>
        /// Reads raw image bytes and decodes them into a compressed texture without mipmaps.
        /// Results are not cached.
        /// </summary>
        public IEnumerator<Texture2D> LoadTextureAsync(Guid textureKey)
        {
            var textureLoader = _filesystem.ReadBinaryAsync(textureKey);
            while (textureLoader.Pump())
            {
                yield return null;
            }

            var rawTexture = textureLoader.Current;

            // upload the image to Unity.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage resizes the 2x2 placeholder to the decoded image's size.
            texture.LoadImage(rawTexture);
            // Apply comes before Compress so the decoded pixels are uploaded before compression.
            texture.Apply();

            // compress the texture to save on memory
            texture.Compress(true);

            yield return texture;
        }
        /// <summary>
        /// Builds a legacy clip, since the loader attaches clips to the legacy Animation component.
        /// </summary>
        private AnimationClip CreateUnityAnimation(MtAnimation mtAnimation)
        {
            var animClip = new UnityEngine.AnimationClip();
            animClip.legacy = true;

            foreach (var curve in mtAnimation.Curves)
            {
                var keyframes = new Keyframe[curve.Keyframes.Length];

                for (var i = 0; i < curve.Keyframes.Length; ++i)
                {
                    // Stored key times are scaled by the animation length. For example, a time of
                    // 0.5 with Length 2 becomes 1 second.
                    keyframes[i] = new Keyframe(
                        curve.Keyframes[i].time * mtAnimation.Length,
                        curve.Keyframes[i].value,
                        curve.Keyframes[i].inTangent,
                        curve.Keyframes[i].outTangent);
                }

                var animationCurve = new AnimationCurve(keyframes);

                try
                {
                    // Curves whose property cannot be mapped or applied are skipped, and the rest
                    // of the clip is still built.
                    var actualProperty = MtAnimationUtil.GetPropertyEnum(curve.Property);

                    animClip.SetCurve(
                        curve.Path,
                        MtAnimationUtil.GetPropertyType(actualProperty),
                        MtAnimationUtil.GetPropertyName(actualProperty),
                        animationCurve);
                }
                catch
                {
                    // this will throw if the propertyname is invalid for a property type
                    // not easy to detect without hardocing all types of property in here.
                    continue;
                }
            }

            // This runs after all curves are set, so the rotation curves added above are the ones
            // it adjusts.
            animClip.EnsureQuaternionContinuity();
            animClip.name = mtAnimation.Name;
            animClip.frameRate = mtAnimation.Framerate;

            return animClip;
        }

        /// <summary>
        /// Enables or disables the keyword according to the flag, so both states are always
        /// written.
        /// </summary>
        private void SetKeyword(Material m, string keyword, bool state)
        {
            if (state)
                m.EnableKeyword(keyword);
            else
                m.DisableKeyword(keyword);
        }

        /// <summary>
        /// Emission needs some positive RGB channel and a positive alpha. For example, (0.2, 0, 0,
        /// 0) counts as off.
        /// </summary>
        private bool IsEmissionColorEnabled(Color color)
        {
            return (color.r > 0.0f || color.g > 0.0f || color.b > 0.0f) && color.a > 0.0f;
        }

        /// <summary>
        /// The factor is converted to gamma space and applied to RGB only, leaving alpha unchanged.
        /// For example, a factor of 0.5 scales RGB by about 0.735, and a factor of 1 leaves the
        /// color as it is.
        /// </summary>
        private Color GetColorWithFactor(Color color, float factor)
        {
            var linearFactor = Mathf.LinearToGammaSpace(factor);

            return new Color(color.r * linearFactor, color.g * linearFactor, color.b * linearFactor, color.a);
        }

        /// <summary>
        /// Orders model infos before every other info and treats all other pairs as equal, so
        /// together with a stable sort only model infos move.
        /// </summary>
        class MtInfoCompareHelper : IComparer<MtInfo>
        {
            public int Compare(MtInfo x, MtInfo y)
            {
                var xIsAMtModel = x is MtModelInfo;
                var yIsAMtModel = y is MtModelInfo;

                if (xIsAMtModel && yIsAMtModel)
                    return 0;
                else if (xIsAMtModel && !yIsAMtModel)
                    return -1;
                else if (!xIsAMtModel && yIsAMtModel)
                    return 1;

                return 0;
            }
        }
    }
}
