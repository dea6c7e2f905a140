/*
 * Draws outline-and-fill highlights over a camera image for scene object views that are
 * highlighted, selected, hovered or lasered. Initialize builds one stencil layer per highlight
 * type, each with its own bit and material copy, and subscribes to the scene manager's enable flag
 * and camera. Reinitialize then subscribes to each view's four state streams, and the change
 * handlers keep per-type Pid dictionaries and layer view sets in step. On each call
 * ApplyImageEffect draws every layer's meshes into one scaled R8 texture, publishes it as a global
 * shader texture, and blits the source through the blit material, which reads the bits. Cleanup
 * drops subscriptions and tracked views, and Dispose also destroys the layers and detaches from
 * the camera.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using ModestTree.Profiling;
using UnityEngine.Rendering;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class HighlightManager : DisposableCollectorBase, IInitializable, IHighlightManager, ICameraImageEffect
	{
        /// <summary>
        /// Each member's integer value becomes its stencil bit through 1 &lt;&lt; value in
        /// AddLayer, so Highlighted=1, Selected=2, Hovered=4 and Lasered=8; a new member must stay
        /// within the count checked in Initialize.
        /// </summary>
        public enum HighlightTypes
        {
            Highlighted,
            Selected,
            Hovered,
            Lasered,
        }

        private readonly RenderingPipelineManager _renderingPipelineManager;
        private readonly SceneManager _sceneManager;
        private readonly Settings _settings;
        /// <summary>
        /// Per-type sets of the views currently showing that highlight, keyed by Pid; they let the
        /// change handlers ignore repeated true or false events, so layer view sets get no
        /// duplicate adds or stray removes.
        /// </summary>
        private readonly Dictionary<Pid, SceneObjectView> _highlightedSceneObjects = new Dictionary<Pid, SceneObjectView>();
        private readonly Dictionary<Pid, SceneObjectView> _selectedSceneObjects = new Dictionary<Pid, SceneObjectView>();
        private readonly Dictionary<Pid, SceneObjectView> _hoveredSceneObjects = new Dictionary<Pid, SceneObjectView>();
        private readonly Dictionary<Pid, SceneObjectView> _laseredSceneObjects = new Dictionary<Pid, SceneObjectView>();
        /// <summary>
        /// Holds the per-view stream subscriptions made by Reinitialize; Cleanup clears it so a
        /// later Reinitialize does not subscribe twice.
        /// </summary>
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        
        /// <summary>
        /// Camera this effect is currently registered with; UpdateEffect detaches from the old one
        /// before storing a new one, and ApplyImageEffect reads its pixel size.
        /// </summary>
        private IMtCamera _camera;
        /// <summary>
        /// Runtime enable flag driven by the scene manager; rendering and subscribing also require
        /// Settings.IsEnabled, so both must be true.
        /// </summary>
        private bool _isEnabled = true;
        /// <summary>
        /// Scale factor for the stencil texture size, chosen per platform in Initialize.
        /// </summary>
        private float _qualityLevel;

        /// <summary>
        /// Layers looked up by type for adding and removing views, and the same layers kept sorted
        /// by stencil bit for rendering.
        /// </summary>
        private readonly Dictionary<HighlightTypes, HighlightStencilLayer> _stencilLayers = new Dictionary<HighlightTypes, HighlightStencilLayer>();
        private readonly List<HighlightStencilLayer> _orderedStencilLayers = new List<HighlightStencilLayer>();

        /// <summary>
        /// When false, ApplyImageEffect skips the Selected layer, so selected views stay tracked
        /// but show no selection highlight.
        /// </summary>
        public bool IsSelectionHighlightEnabled { get; set; }

        private ZoneHandle _zoneRenderHighlightEffect = new ZoneHandle("HighlightManager.RenderHighlightEffect");

        public HighlightManager(
            SceneManager sceneManager,
            Settings settings)
        {
            _sceneManager = sceneManager;
            _settings = settings;
        }

        /// <summary>
        /// Must run before the first image effect call, since it sets the quality level and creates
        /// the layers that ApplyImageEffect draws.
        /// </summary>
        public void Initialize()
		{
            _isEnabled = _settings.IsEnabled;

            Assert.That(Enum.GetValues(typeof(HighlightTypes)).Length < 5, "HighlightTypes enum cannot have more than 4 elements due to stencil buffer bit limitations");

            // Unlisted platforms fall back to the PC quality level and log a warning.
            switch (UnityPlatformHelper.CurrentPlatform)
            {
                case UnityPlatformHelper.Platform.Windows:
                    _qualityLevel = _settings.QualityLevelPc;
                    break;
                case UnityPlatformHelper.Platform.Android:
                    _qualityLevel = _settings.QualityLevelAndroid;
                    break;
                case UnityPlatformHelper.Platform.Ios:
                    _qualityLevel = _settings.QualityLevelIos;
                    break;
                case UnityPlatformHelper.Platform.WebGL:
                    _qualityLevel = _settings.QualityLevelWebgl;
                    break;
                default:
                    _qualityLevel = _settings.QualityLevelPc;
                    Log.Warn(string.Format("Quality Settings for Platform {0} missing.", UnityPlatformHelper.CurrentPlatform));
                    break;
            }

            // Registration order here does not set draw order, because AddLayer re-sorts the
            // layers by stencil bit.
            AddLayer(HighlightTypes.Highlighted, _settings.HighlightedColorOutline, _settings.HighlightedColorFill);
            AddLayer(HighlightTypes.Selected, _settings.SelectedColorOutline, _settings.SelectedColorFill);
            AddLayer(HighlightTypes.Hovered, _settings.HoveredColorOutline, _settings.HoveredColorFill);
            AddLayer(HighlightTypes.Lasered, _settings.LaseredColorOutline, _settings.LaseredColorFill);

            // These go to AddTo(this) rather than _subscriptions, so Cleanup leaves them active
            // and enable and camera changes keep arriving while highlights are off.
            _sceneManager.HighlightsEnabled.Subscribe(OnHighlightsEnabledChanged).AddTo(this);
            _sceneManager.SceneCamera.Subscribe(OnSceneCameraChanged).AddTo(this);
		}

		/// <summary>
		/// Destroys each layer's material copy first, then detaches from the camera through
		/// UpdateEffect(null) so no later ApplyImageEffect call reaches the emptied layers; Cleanup
		/// then only drops subscriptions and tracked views, as the layer dictionary is already
		/// empty.
		/// </summary>
		public override void Dispose()
		{
		    foreach (var stencilLayer in _stencilLayers.Values)
		    {
		        stencilLayer.Dispose();
		    }

            _stencilLayers.Clear();
            _orderedStencilLayers.Clear();

            UpdateEffect(null);

            Cleanup();
			base.Dispose ();
		}

	    /// <summary>
	    /// Starts tracking from scratch: Cleanup empties the tracked dictionaries and layer view
	    /// sets first, and nothing is subscribed while either enable flag is false.
	    /// </summary>
	    public void Reinitialize()
		{
            Cleanup();

		    if (!(_isEnabled && _settings.IsEnabled))
		    {
		        return;
		    }

			// Each view gets four subscriptions, one per highlight type, each passing the captured
			// view to the matching handler.
			for (int i = 0; i < _sceneManager.SceneObjectViews.Count; ++i)
			{
				var view = _sceneManager.SceneObjectViews[i];

                view.IsHighlightedChangedStream.Subscribe((bool value) =>
                {
                    OnIsHighlightedChanged(view, value);

                }).AddTo(_subscriptions);

                view.IsSelectedChangedStream.Subscribe((bool value) =>
                {
                    OnIsSelectedChanged(view, value);

                }).AddTo(_subscriptions);

                view.IsHoveredChangedStream.Subscribe((bool value) =>
                {
                    OnIsHoveredChanged(view, value);

                }).AddTo(_subscriptions);

                view.IsLaseredChangedStream.Subscribe((bool value) =>
                {
                    OnIsLaseredChanged(view, value);

                }).AddTo(_subscriptions);
            }
        }

        /// <summary>
        /// Leaves the stencil layers and their materials in place, so highlighting can resume
        /// through Reinitialize without calling AddLayer again.
        /// </summary>
        public void Cleanup()
        {
            _subscriptions.Clear();
            _highlightedSceneObjects.Clear();
            _selectedSceneObjects.Clear();
            _hoveredSceneObjects.Clear();
            _laseredSceneObjects.Clear();
            ClearRenderers();
        }

        public void ClearRenderers()
        {
            foreach (var stencilLayer in _stencilLayers)
            {
                stencilLayer.Value.ClearRenderers();
            }
        }

        /// <summary>
        /// Duplicate types are ignored with a warning. Example: Hovered has value 2, so its bit is
        /// 4 and the blit material receives _StencilBit4ColorOutline and _StencilBit4ColorFill.
        /// </summary>
        private void AddLayer(HighlightTypes highlightType, Color highlightColorOutline, Color highlightColorFill)
        {
            if (_stencilLayers.ContainsKey(highlightType))
            {
                Log.Warn(string.Format("Attempted to add highlight type '{0}' more than once", highlightType));
                return;
            }

            var stencilBit = 1 << (int) highlightType;
            var stencilLayer = new HighlightStencilLayer(highlightType, stencilBit, _settings.HighlightRenderMaterial);
            _stencilLayers.Add(highlightType, stencilLayer);

            _orderedStencilLayers.Add(stencilLayer);
            // Sorting after every add keeps the list in ascending bit order whatever order
            // AddLayer is called in.
            _orderedStencilLayers.Sort((layer1, layer2) => layer1.StencilBit.CompareTo(layer2.StencilBit));

            _settings.HighlightBlitMaterial.SetVector(string.Format("_StencilBit{0}ColorOutline", stencilBit), highlightColorOutline);
            _settings.HighlightBlitMaterial.SetVector(string.Format("_StencilBit{0}ColorFill", stencilBit), highlightColorFill);
        }

        private void RemoveLayer(HighlightTypes highlightType)
        {
            if (_stencilLayers.Remove(highlightType, out var stencilLayer))
            {
                _orderedStencilLayers.Remove(stencilLayer);
                stencilLayer.Dispose();
            }
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException if the type has no layer, for example
        /// after Dispose has cleared the layers.
        /// </summary>
        public void AddRenderer(HighlightTypes highlightType, SceneObjectView view)
        {
            _stencilLayers[highlightType].AddRenderer(view);
        }

        public void RemoveRenderer(HighlightTypes highlightType, SceneObjectView view)
        {
            _stencilLayers[highlightType].RemoveRenderer(view);
        }
        
        /// <summary>
        /// Called by the camera this effect is registered with; with highlighting off or no layers
        /// it copies source to destination unchanged.
        /// </summary>
        public void ApplyImageEffect(RenderTexture source, RenderTexture destination)
        {
            using var profilerScope = _zoneRenderHighlightEffect.Auto();

            if (!(_isEnabled && _settings.IsEnabled))
            {
                Graphics.Blit(source, destination);
                return;
            }

            if (_orderedStencilLayers.Count == 0)
            {
                //nothing to highlight -- we have to do this because graphics.clear with a clear color of alpha 0 for some reason clears the image in Unity 2018.4
                Graphics.Blit(source, destination);
                return;
            }

            // Stencil size is the camera's pixel size times the quality level, floored; for
            // example 1920x1080 at 0.5 gives 960x540. R8 stores 8 bits per texel, enough for the
            // four layer bits.
            var stencilDescription = new RenderTextureDescriptor(Mathf.FloorToInt(_camera.PixelWidth * _qualityLevel), 
                Mathf.FloorToInt(_camera.PixelHeight * _qualityLevel), 
                RenderTextureFormat.R8, 
                depthBufferBits: 0,
                mipCount: 0);
            var stencilRender = RenderTexture.GetTemporary(stencilDescription);
            stencilRender.name = "UnifiedHighlightStencil";
            // The previous render target is saved so it can be restored after the stencil pass and
            // before the final blit.
            var prevRender = RenderTexture.active;

            //use a single RenderTexture and command buffer for all unique stencil values
            //  -- do not clear targets before drawing, since each cutout will mask appropriately and
            //  each bitmask will not use the bits used by a previous highlight type.
            //  Note: Order does not matter because each highlight type's bit does not overlap with any other
            //  -- shaders for each type of highlight will handle consumption of their intended bit value.
            Graphics.SetRenderTarget(stencilRender);
            // Clearing once up front gives every texel a zero mask before the layers add their
            // bits.
            GL.Clear(true, true, Color.clear);
            foreach (var stencilLayer in _orderedStencilLayers)
            {
                //allow selection highlights to be independently disabled
                if (stencilLayer.HighlightType == HighlightTypes.Selected && !IsSelectionHighlightEnabled) continue;
                RenderLayerToStencil(stencilLayer, stencilRender);
            }
            Graphics.SetRenderTarget(prevRender);

            // Global so the blit material's shader can sample the combined mask; the step vector
            // below gives it the texel size, for example 1/960 and 1/540 for a 960x540 texture.
            Shader.SetGlobalTexture("_UNIFIED_HIGHLIGHT_STENCIL", stencilRender);

            //Setup 1/width and 1/height
            var highlightStencilStep = new Vector2(1f / stencilDescription.width, 1f / stencilDescription.height);
            Shader.SetGlobalVector("_HIGHLIGHT_STENCIL_STEP", highlightStencilStep);

            Graphics.Blit(source, destination, _settings.HighlightBlitMaterial);

            // Released only after the blit that samples it.
            RenderTexture.ReleaseTemporary(stencilRender);
        }

        /// <summary>
        /// SetPass(0) binds the layer's material copy, whose _StencilValue is this layer's bit, for
        /// every following DrawMeshNow. Hidden views and renderer views without a mesh are skipped,
        /// and each submesh is drawn separately with the renderer's current world matrix.
        /// </summary>
        private void RenderLayerToStencil(HighlightStencilLayer layer, RenderTexture stencilBuffer)
        {
            layer.RenderMaterial.SetPass(0);
            foreach (var view in layer.Views)
            {
                if (view.IsVisible)
                {
                    for (var i = 0; i < view.RendererViews.Count; ++i)
                    {
                        var rendererView = view.RendererViews[i];
                        if (rendererView.Mesh == null)
                        {
                            continue;
                        }

                        for (var ii = 0; ii < rendererView.Mesh.subMeshCount; ++ii)
                        {
                            Graphics.DrawMeshNow(rendererView.Mesh, rendererView.Renderer.localToWorldMatrix, ii);
                        }
                    }
                }
            }
        }

        private void OnSceneCameraChanged(IMtCamera camera)
        {
            UpdateEffect(camera);
        }

        /// <summary>
        /// Moves this effect from the previous camera to the new one; a null camera only detaches,
        /// which Dispose relies on.
        /// </summary>
        private void UpdateEffect(IMtCamera camera)
        {
            if (_camera != null)
            {
                _camera.RemoveImageEffect(this);
            }
            
            _camera = camera;

            if (_camera != null)
            {
                _camera.AddImageEffect(this, 0);
            }
        }

		/// <summary>
		/// Ignores repeated values and refuses to enable while Settings.IsEnabled is false, leaving
		/// _isEnabled false. Enabling subscribes to all views again; disabling drops subscriptions
		/// and tracked views but keeps the layers.
		/// </summary>
		private void OnHighlightsEnabledChanged(bool enabled)
		{
			if(enabled == _isEnabled)
			{
				//no change
				return;
			}

			if (enabled && !_settings.IsEnabled)
			{
			    return;
			}

			_isEnabled = enabled;

			if (_isEnabled)
			{
				Reinitialize();
			}
			else
			{
				Cleanup();
			}
		}

		/// <summary>
		/// Adds only for true on an untracked Pid and removes only when the Pid was tracked, so
		/// repeated values leave the layer unchanged. The other three handlers follow the same
		/// pattern for their own type.
		/// </summary>
		private void OnIsHighlightedChanged(SceneObjectView view, bool value)
		{
            if (value && !_highlightedSceneObjects.ContainsKey(view.Id))
            {
				_highlightedSceneObjects.Add(view.Id, view);
                AddRenderer(HighlightTypes.Highlighted, view);
            }
            else if (!value && _highlightedSceneObjects.Remove(view.Id))
            {
                RemoveRenderer(HighlightTypes.Highlighted, view);
            }
		}

		private void OnIsSelectedChanged(SceneObjectView view, bool value)
		{
            if(value && !_selectedSceneObjects.ContainsKey(view.Id))
            {
				_selectedSceneObjects.Add(view.Id, view);
                AddRenderer(HighlightTypes.Selected, view);
            }
            else if(!value && _selectedSceneObjects.Remove(view.Id))
            {
                RemoveRenderer(HighlightTypes.Selected, view);
            }
		}

		private void OnIsHoveredChanged(SceneObjectView view, bool value)
		{
            if(value && !_hoveredSceneObjects.ContainsKey(view.Id))
            {
				_hoveredSceneObjects.Add(view.Id, view);
                AddRenderer(HighlightTypes.Hovered, view);
            }
            else if(!value && _hoveredSceneObjects.Remove(view.Id))
            {
                RemoveRenderer(HighlightTypes.Hovered, view);
            }
		}

		private void OnIsLaseredChanged(SceneObjectView view, bool value)
		{
            if(value && !_laseredSceneObjects.ContainsKey(view.Id))
            {
				_laseredSceneObjects.Add(view.Id, view);
                AddRenderer(HighlightTypes.Lasered, view);
            }
            else if(!value && _laseredSceneObjects.Remove(view.Id))
            {
                RemoveRenderer(HighlightTypes.Lasered, view);
            }
		}

        /// <summary>
        /// Draw data for one highlight type: its bit, a private copy of the render material, and
        /// the set of views drawn into the stencil for it.
        /// </summary>
        public class HighlightStencilLayer : IDisposable
        {
            public HighlightTypes HighlightType { get; private set; }
            public int StencilBit { get; private set; }
            public Material RenderMaterial { get; private set; }
            public HashSet<SceneObjectView> Views { get; private set; } = new HashSet<SceneObjectView>();

            public HighlightStencilLayer(HighlightTypes highlightType, int stencilBit, Material renderMaterial)
            {
                HighlightType = highlightType;
                StencilBit = stencilBit;
                // Copying the shared material lets each layer hold its own _StencilValue without
                // overwriting the others; Dispose destroys this copy.
                RenderMaterial = new Material(renderMaterial);
                RenderMaterial.name = $"Highlight Stencil (Layer {highlightType})";
                //set _StencilValue for Stencil Layer
                RenderMaterial.SetInt("_StencilValue", stencilBit);
            }

            public void Dispose()
            {
                ClearRenderers();

                if (RenderMaterial != null)
                {
                    UnityEngine.Object.DestroyImmediate(RenderMaterial);
                }
            }

            public void AddRenderer(SceneObjectView view)
            {
                Views.Add(view);
            }

            public void RemoveRenderer(SceneObjectView view)
            {
                Views.Remove(view);
            }

            public void ClearRenderers()
            {
                Views.Clear();
            }
        }

        /// <summary>
        /// Serializable for Unity serialization; the color pairs are pushed to the blit material in
        /// AddLayer.
        /// </summary>
        [Serializable]
        public class Settings
		{
            public bool IsEnabled = true;
		    public Color HighlightedColorFill;
            public Color HighlightedColorOutline;
            public Color HoveredColorFill;
            public Color HoveredColorOutline;
            public Color SelectedColorFill; 
            public Color SelectedColorOutline; 
            public Color LaseredColorFill; 
            public Color LaseredColorOutline; 
            public Material HighlightBlitMaterial;
            public Material HighlightRenderMaterial;
            /// <summary>
            /// Per-platform multipliers on the camera pixel size for the stencil texture; the PC
            /// value is also the fallback for platforms not listed in Initialize.
            /// </summary>
            public float QualityLevelPc;
            public float QualityLevelAndroid;
            public float QualityLevelIos;
            public float QualityLevelWebgl;
        }
	}
}
