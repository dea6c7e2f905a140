
/*
 * Wraps one Unity Renderer so overlay effects can swap its materials, lightmap indices and layer,
 * and later put its original materials back. The constructor records the renderer's original
 * materials, lightmap indices, layer and enabled state, and sizes one staging slot per material.
 * Each public effect call runs the same sequence: ResetMaterials clears the staging, then
 * SetSourceMaterial, SetMaterialOverrides or SetMaterialProperty fill it, and ApplyMaterials
 * builds the final materials and assigns them. Built materials are borrowed from and returned to
 * MaterialCache. The GameObject's layer follows the enabled flag and whether baked lightmapping is
 * in use.
 */
using System;
using ModestTree.Common;
using UnityEngine;
using System.Collections.Generic;
using Zenject;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    public class RendererView : IDisposable
    {
        readonly RenderingPipelineManager _renderingPipelineManager;
        readonly SceneObjectView _sceneObjectView;
        readonly MaterialCache _materialCache;
        readonly Settings _settings;
        /// <summary>
        /// Materials the renderer had at construction. Dispose restores them, and each slot falls
        /// back to them when nothing replaces it.
        /// </summary>
        Material[] _originalMaterials;
        /// <summary>
        /// Per slot, a material to build on instead of the original. Null means the original is
        /// used.
        /// </summary>
        Material[] _sourceMaterials;
        /// <summary>
        /// What the renderer currently shows, slot by slot. A slot stays null when its original
        /// material is null.
        /// </summary>
        Material[] _currentMaterials;
        /// <summary>
        /// True where the current material came from MaterialCache.GetPalette and must be handed
        /// back to the cache before it is replaced.
        /// </summary>
        bool[] _freeMaterials;
        /// <summary>
        /// Per-slot property overrides keyed by name. SetMaterialProperty writes the same key to
        /// every slot. A non-empty list makes ApplyMaterials request a palette material.
        /// </summary>
        SortedList<string, object>[] _materialProperties;
        MgControlBase _control;
        GameObject _gameObject;
        Renderer _renderer;
        Mesh _mesh;
        /// <summary>
        /// Set by SetLightmapIndex and read by UpdateLayer to choose the lit or unlit visible
        /// layer.
        /// </summary>
        bool _useRealTimeLighting;
        /// <summary>
        /// Captured once so baked and realtime lightmaps can be switched back on after being set to
        /// -1.
        /// </summary>
        int _originalLightmapIndex;
        int _originalRealtimeLightmapIndex;
        int _desiredLayer;
        /// <summary>
        /// Last layer written, so UpdateLayer only touches gameObject.layer when the layer actually
        /// changes.
        /// </summary>
        int _currentLayer;
        bool _enabled;

        public GameObject GameObject
        {
            get
            {
                return _gameObject;
            }
        }

        public Renderer Renderer
        {
            get
            {
                return _renderer;
            }
        }

        /// <summary>
        /// Read live from the renderer, so it is valid only until Dispose nulls the renderer.
        /// </summary>
        public Bounds Bounds
        {
            get
            {
                return _renderer.bounds;
            }
        }

        public Mesh Mesh
        {
            get
            {
                return _mesh;
            }
        }

        /// <summary>
        /// Zenject supplies the pipeline manager, cache and settings. The factory caller supplies
        /// the SceneObjectView and Renderer.
        /// </summary>
        public RendererView(
            RenderingPipelineManager renderingPipelineManager,
            SceneObjectView sceneObjectView,
            MaterialCache materialCache,
            Renderer renderer,
            Settings settings)
        {
            _renderingPipelineManager = renderingPipelineManager;
            _sceneObjectView = sceneObjectView;
            _materialCache = materialCache;
            _renderer = renderer;
            _settings = settings;

            _originalLightmapIndex = _renderer.lightmapIndex;
            _originalRealtimeLightmapIndex = _renderer.realtimeLightmapIndex;

            _gameObject = _renderer.gameObject;
            _currentLayer = _gameObject.layer;
            _enabled = _renderer.enabled;

            // The component is fetched or added here and destroyed again in Dispose, whichever
            // case applied.
            _control = _gameObject.GetOrAddComp<MgControlBase>();
            var meshFilter = _gameObject.GetComponent<MeshFilter>();

            _originalMaterials = _renderer.sharedMaterials;
            _sourceMaterials = new Material[_originalMaterials.Length];
            _currentMaterials = new Material[_originalMaterials.Length];
            _freeMaterials = new bool[_originalMaterials.Length];
            _materialProperties = new SortedList<string, object>[_originalMaterials.Length];
            // Renderers without a MeshFilter leave _mesh null, and both DrawMeshNow overloads then
            // do nothing.
            if (meshFilter != null)
            {
                _mesh = meshFilter.sharedMesh;
            }

            // Current materials start equal to the originals. Source materials stay null and no
            // slot is flagged as cache-owned, so Dispose before any effect returns nothing to the
            // cache.
            for (int materialIndex = 0; materialIndex < _originalMaterials.Length; materialIndex++)
            {
                _currentMaterials[materialIndex] = _originalMaterials[materialIndex];
                _materialProperties[materialIndex] = new SortedList<string, object>();
            }

            // Restores the original lightmap indices and derives the lighting mode from them,
            // which also sets the initial layer. For example, an original lightmapIndex of 2 gives
            // baked lighting, so an enabled renderer lands on VisibleUnlitLayer.
            SetLightmapIndex(true, true, null);
        }

        public void Dispose()
        {
            // Return materials onto our cache so that they can be re-used
            // This is kind of the whole point of why we dispose
            for (int i = 0; i < _currentMaterials.Length; i++)
            {
                // Only palette materials are cache-owned. Source and original materials belong
                // elsewhere and are never returned.
                if (_freeMaterials[i])
                {
                    _materialCache.ReturnMaterial(_currentMaterials[i]);
                }
            }

            // Restore original materials
            _renderer.sharedMaterials = _originalMaterials;

            // Everything is nulled, so Dispose must be the last call made on this view.
            _materialProperties = null;
            _originalMaterials = null;
            _currentMaterials = null;
            _sourceMaterials = null;
            _freeMaterials = null;

            if (_control != null)
            {
                UnityEngine.Object.Destroy(_control);
            }

            _gameObject = null;
            _renderer = null;
            _mesh = null;
        }

        /// <summary>
        /// Disabling moves the object to HiddenLayer. Re-enabling picks the lit or unlit layer from
        /// the current lighting mode.
        /// </summary>
        public void SetEnabled(bool value)
        {
            _enabled = value;
            _renderer.enabled = value;
            UpdateLayer();
        }

        /// <summary>
        /// Video overload. It keeps both lightmaps restored by ResetMaterials and tints white
        /// unless the overlay type is ColoredTexture. Because properties are always set, every
        /// non-null slot becomes a palette built from its original material.
        /// </summary>
        public void SetTexture(Texture videoTexture)
        {
            ResetMaterials();

            var overlayColor = Color.white;
            if (_sceneObjectView.OverlayType == SceneObjectChangeData.OverlayTypes.ColoredTexture)
            {
                overlayColor = _sceneObjectView.OverlayColor;
            }

            SetMaterialProperty("Name", _sceneObjectView.DisplayName + "Video");

            // Video doesn't respond well to the standard material because it doesn't update
            // the lighting, even with GI light probes and such
            SetMaterialProperty("Shader", _settings.UnlitColorTextureShader);
            SetMaterialProperty("_MainTex", videoTexture);
            SetMaterialProperty("_Color", overlayColor);

            ApplyMaterials();
        }

        /// <summary>
        /// Image overload. Slot 0's original shader decides the path for all slots.
        /// </summary>
        public void SetTexture(Texture2D imageTexture)
        {
            ResetMaterials();
            // Drops the baked lightmap but keeps the realtime one. lightmapIndex becomes -1, so
            // lighting turns real-time and the object moves to the lit layer.
            SetLightmapIndex(false, true, null);

            var overlayColor = Color.white;
            if (_sceneObjectView.OverlayType == SceneObjectChangeData.OverlayTypes.ColoredTexture)
            {
                overlayColor = _sceneObjectView.OverlayColor;
            }

            // 2d canvas materials are not lit correctly, use custom unlit shader instead
            string currentShaderName = null;
            if (_originalMaterials != null
                && _originalMaterials.Length > 0
                && _originalMaterials[0] != null)
            {
                currentShaderName = _originalMaterials[0].shader.name;
            }

            // An Unlit/Texture original keeps its own material with the shader swapped. Otherwise
            // every slot is rebuilt from the pipeline's image material. URP shaders expect
            // _BaseMap and _BaseColor instead of _MainTex and _Color.
            if (currentShaderName == "Unlit/Texture")
            {
                SetMaterialProperty("Shader", _settings.UnlitColorTextureShader);
                SetMaterialProperty("_MainTex", imageTexture);
                SetMaterialProperty("_Color", overlayColor);
            }
            else if (_renderingPipelineManager.ActivePipeline == RenderPipelineType.BuiltIn)
            {
                SetSourceMaterial(_settings.BrpImageMaterial);
                SetMaterialProperty("_MainTex", imageTexture);
                SetMaterialProperty("_Color", overlayColor);
            }
            else
            {
                SetSourceMaterial(_settings.UrpImageMaterial);
                SetMaterialProperty("_BaseMap", imageTexture);
                SetMaterialProperty("_BaseColor", overlayColor);
            }

            ApplyMaterials();
        }

        /// <summary>
        /// Rebuilds all slots from the SceneObjectView's current overlay settings. ResetMaterials
        /// first, so effects never stack on each other.
        /// </summary>
        public void UpdateMaterials()
        {
            ResetMaterials();

            var overlayColor = _sceneObjectView.OverlayColor;

            switch (_sceneObjectView.OverlayType)
            {
                // The staging is empty and sources are null, so ApplyMaterials simply reassigns
                // the original materials.
                case SceneObjectChangeData.OverlayTypes.NoEffect:
                {
                    break;
                }
                case SceneObjectChangeData.OverlayTypes.ColoredTexture:
                {
                    // Both names are written so that Built-in and URP shaders each find the colour
                    // under their own property name.
                    SetMaterialProperty("_Color", overlayColor);
                    SetMaterialProperty("_BaseColor", overlayColor);
                    break;
                }
                // Replaces every slot with the pipeline's solid-colour material and clears its
                // texture maps, so only the overlay colour shows.
                case SceneObjectChangeData.OverlayTypes.FlatColor:
                {
                    if (_renderingPipelineManager.ActivePipeline == RenderPipelineType.BuiltIn)
                    {
                        SetSourceMaterial(_settings.BrpSolidColorMaterial);
                        SetMaterialProperty("_Color", overlayColor);

                        // In 2018, there is no special shader to ignore lightmapping  - just make the base texture
                        // black as well.
                        SetMaterialProperty("_MainTex", null);
                    }
                    else
                    {
                        SetSourceMaterial(_settings.UrpSolidColorMaterial);
                        SetMaterialProperty("_BaseColor", overlayColor);
                        SetMaterialProperty("_BaseMap", null);
                    }

                    SetMaterialProperty("_MetallicGlossMap", null);
                    SetMaterialProperty("_BumpMap", null);
                    SetMaterialProperty("_ParallaxMap", null);
                    SetMaterialProperty("_OcclusionMap", null);
                    SetMaterialProperty("_EmmissionMap", null);
                    SetMaterialProperty("_DetailMask", null);
                    SetMaterialProperty("_DetailAlbedoMap", null);
                    SetMaterialProperty("_DetailNormalMap", null);
                    // Zero metallic and gloss keep the flat colour from picking up reflections.
                    SetMaterialProperty("_Metallic", 0.0f);
                    SetMaterialProperty("_Glossiness", 0.0f);
                    // Without the baked lightmap, the object is lit in real time on the lit layer.
                    SetLightmapIndex(false, true, null);
                    break;
                }
                case SceneObjectChangeData.OverlayTypes.Xray:
                {
                    if (_renderingPipelineManager.ActivePipeline == RenderPipelineType.BuiltIn)
                    {
                        // Only the shader is swapped. The original material's other properties
                        // remain, and the colour and opacity property names come from Settings.
                        SetMaterialProperty("Shader", _settings.BrpXrayShader.Shader);
                        SetMaterialProperty(_settings.BrpXrayShader.ColorName, overlayColor);
                        SetMaterialProperty(_settings.BrpXrayShader.OpacityName, _sceneObjectView.Opacity);
                    }
                    else
                    {
                        SetMaterialProperty("Shader", _settings.UrpXrayShader.Shader);
                        SetMaterialProperty(_settings.UrpXrayShader.ColorName, overlayColor);
                        SetMaterialProperty(_settings.UrpXrayShader.OpacityName, _sceneObjectView.Opacity);
                    }
                    SetLightmapIndex(false, true, null);
                    break;
                }
                case SceneObjectChangeData.OverlayTypes.EmissionColor:
                {
                    if (_renderingPipelineManager.ActivePipeline == RenderPipelineType.BuiltIn)
                    {
                        // Slots whose original has an override in the cache get that override as
                        // their source, with the original's properties copied across.
                        SetMaterialOverrides(MaterialCache.Effects.Emission);
                    }
                    else
                    {
                        SetMaterialOverrides(MaterialCache.Effects.EmissionUrp);
                    }

                    // Ignore lightmapping, because our emission color may not match the original emission
                    SetLightmapIndex(false, true, null);

                    // The colour is rebuilt with alpha 1 and then scaled, alpha included. For
                    // example, overlay (1, 0.5, 0) with Intensity 2 gives (2, 1, 0, 2). This key
                    // is written to every slot, including slots that got no override.
                    SetMaterialProperty("_EmissionColor", new Color(overlayColor.r, overlayColor.g, overlayColor.b) * _sceneObjectView.Intensity);
                    break;
                }
                case SceneObjectChangeData.OverlayTypes.Glow:
                {
                    // Same emission colour as EmissionColor, but with no override materials and
                    // with lightmaps left as ResetMaterials restored them.
                    SetMaterialProperty("_EmissionColor", new Color(overlayColor.r, overlayColor.g, overlayColor.b) * _sceneObjectView.Intensity);
                    break;
                }
                default:
                {
                    // Throwing here skips ApplyMaterials, so the renderer keeps whatever materials
                    // it had before this call.
                    throw Assert.CreateException("Overlay type '{0}' not supported by SceneObjectRenderHandler.", _sceneObjectView.OverlayType);
                }
            }

            ApplyMaterials();
        }

        /// <summary>
        /// Draws one submesh immediately with the renderer's transform. Graphics.DrawMeshNow draws
        /// with whatever material pass is active, so the caller must set one first.
        /// </summary>
        public void DrawMeshNow(int materialIndex)
        {
            if (_mesh == null)
            {
                return;
            }
            Graphics.DrawMeshNow(_mesh, _renderer.localToWorldMatrix, materialIndex);
        }

        public void DrawMeshNow()
        {
            if (_mesh == null)
            {
                return;
            }
            Graphics.DrawMeshNow(_mesh, _renderer.localToWorldMatrix);
        }

        /// <summary>
        /// Example: enabled with lightmapIndex -1 gives VisibleLitLayer, enabled with a baked
        /// lightmap gives VisibleUnlitLayer, and disabled always gives HiddenLayer.
        /// </summary>
        void UpdateLayer()
        {
            if (_enabled)
            {
                if (_useRealTimeLighting)
                {
                    _desiredLayer = ExplorerConstants.LayerConstants.VisibleLitLayer;
                }
                else
                {
                    _desiredLayer = ExplorerConstants.LayerConstants.VisibleUnlitLayer;
                }
            }
            else
            {
                _desiredLayer = ExplorerConstants.LayerConstants.HiddenLayer;
            }

            if (_desiredLayer != _currentLayer)
            {
                _currentLayer = _desiredLayer;
                _gameObject.layer = _desiredLayer;
            }
        }

        /// <summary>
        /// Fills the staging from MaterialCache per slot. A slot with a null original, or one for
        /// which the cache has no override, keeps a null source and an unchanged property list.
        /// </summary>
        void SetMaterialOverrides(MaterialCache.Effects effect)
        {
            for (int materialIndex = 0; materialIndex < _materialProperties.Length; materialIndex++)
            {
                if (_originalMaterials[materialIndex] != null)
                {
                    var overrideMaterial = _materialCache.GetOverrideMaterial(
                        effect, _originalMaterials[materialIndex]);

                    if (overrideMaterial != null)
                    {
                        _sourceMaterials[materialIndex] = overrideMaterial;
                        _materialCache.ExtractOverrideProperties(
                            _originalMaterials[materialIndex], _materialProperties[materialIndex]);

                        if (effect == MaterialCache.Effects.Emission
                            || effect == MaterialCache.Effects.EmissionUrp)
                        {
                            // The emissive shader overrides the glow shader features
                            // If this material did not have the emission keyword enabled
                            // then the EmissionMap should be cleared to 'erase' the glow
                            // shader from showing up.
                            // Some materials are modified, but have the emission map
                            // set to white - need to remember to set the emission
                            // keyword or else the emission will not show
                            if (!_originalMaterials[materialIndex].IsKeywordEnabled("_EMISSION"))
                            {
                                // A null EmissionMap entry is written into the staged properties
                                // for originals without the _EMISSION keyword. Originals that have
                                // the keyword keep the map copied from them.
                                _materialProperties[materialIndex]["_EmissionMap"] = null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the same material into every slot. Passing null clears all sources, as
        /// ResetMaterials does.
        /// </summary>
        void SetSourceMaterial(Material sourceMaterial)
        {
            for (int materialIndex = 0; materialIndex < _sourceMaterials.Length; materialIndex++)
            {
                _sourceMaterials[materialIndex] = sourceMaterial;
            }
        }

        /// <summary>
        /// Turns the staging into renderer materials. A slot with properties gets a palette built
        /// from its source material, or from its original when the source is null. A slot with only
        /// a source uses that source. Any other slot gets its original back.
        /// </summary>
        void ApplyMaterials()
        {
            for (int materialIndex = 0; materialIndex < _currentMaterials.Length; materialIndex++)
            {
                // Always return materials to the cache after we're finished using them
                if (_freeMaterials[materialIndex])
                {
                    // The previous palette is returned before a new one is requested, so repeated
                    // effect calls do not accumulate cache materials.
                    _materialCache.ReturnMaterial(_currentMaterials[materialIndex]);
                }

                _freeMaterials[materialIndex] = false;
                _currentMaterials[materialIndex] = null;

                if (_originalMaterials[materialIndex] != null)
                {
                    if (_materialProperties[materialIndex].Count > 0)
                    {
                        // Materials with properties use our palettes
                        if (_sourceMaterials[materialIndex] != null)
                        {
                            _currentMaterials[materialIndex] = _materialCache.GetPalette(
                                _sourceMaterials[materialIndex], _materialProperties[materialIndex]);
                        }
                        else
                        {
                            _currentMaterials[materialIndex] = _materialCache.GetPalette(
                                _originalMaterials[materialIndex], _materialProperties[materialIndex]);
                        }

                        _freeMaterials[materialIndex] = true;
                        // Marks the palette as in use; the matching ReturnMaterial happens on the
                        // next ApplyMaterials or in Dispose.
                        _materialCache.UseMaterial(_currentMaterials[materialIndex]);
                    }
                    else if (_sourceMaterials[materialIndex] != null)
                    {
                        // There may be a source material even when no properties are set
                        _currentMaterials[materialIndex] = _sourceMaterials[materialIndex];
                    }
                    else
                    {
                        _currentMaterials[materialIndex] = _originalMaterials[materialIndex];
                    }
                }
            }

            // Apply result to rendering
            _renderer.sharedMaterials = _currentMaterials;
        }

        /// <summary>
        /// Must run before any staging step. It also restores both original lightmap indices, so
        /// each effect starts from the original lighting.
        /// </summary>
        void ResetMaterials()
        {
            SetSourceMaterial(null);
            foreach (var dictionary in _materialProperties)
            {
                dictionary.Clear();
            }

            SetLightmapIndex(true, true, null);
        }

        /// <summary>
        /// Passing false writes -1 to that index. A null realTime, which every call here passes,
        /// makes lighting real-time exactly when the baked index ends up -1. The layer is then
        /// refreshed.
        /// </summary>
        void SetLightmapIndex(bool useLightmap, bool useRealtimeLightmap, bool? realTime)
        {
            _renderer.lightmapIndex = useLightmap ? _originalLightmapIndex : -1;
            _renderer.realtimeLightmapIndex = useRealtimeLightmap ? _originalRealtimeLightmapIndex : -1;

            // If we are using lightmaps, and this mesh has a lightmap index assigned, try to use them
            // otherwise, lighting should be done in real time
            if (realTime != null)
            {
                _useRealTimeLighting = (bool)realTime;
            }
            else
            {
                _useRealTimeLighting = (_renderer.lightmapIndex == -1);
            }

            UpdateLayer();
        }

        /// <summary>
        /// Overwrites the key in every slot's list, so a later write for the same key wins.
        /// </summary>
        void SetMaterialProperty(string key, object value)
        {
            for (int materialIndex = 0; materialIndex < _materialProperties.Length; materialIndex++)
            {
                _materialProperties[materialIndex][key] = value;
            }
        }

        /// <summary>
        /// Serialized configuration holding separate image, solid-colour and x-ray assets for the
        /// Built-in and URP pipelines.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public Material BrpImageMaterial;
            public Material BrpSolidColorMaterial;
            public XrayShaderInfo BrpXrayShader;

            public Material UrpImageMaterial;
            public Material UrpSolidColorMaterial;
            public XrayShaderInfo UrpXrayShader;

            // Used for 2d canvas images and video overlays
            public Shader UnlitColorTextureShader;

            [Serializable]
            public class XrayShaderInfo
            {
                public Shader Shader;
                /// <summary>
                /// Default property names, used unless the serialized settings override them.
                /// </summary>
                public string ColorName = "_Color";
                public string OpacityName = "_XRayInside";
            }
        }

        /// <summary>
        /// Zenject factory: callers pass the SceneObjectView and Renderer, and the remaining
        /// constructor arguments are injected.
        /// </summary>
        public class Factory : PlaceholderFactory<SceneObjectView, Renderer, RendererView>
        {
        }
    }
}

