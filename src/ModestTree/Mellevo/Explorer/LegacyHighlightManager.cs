/*
 * Draws outline and fill highlights over the scene camera image for scene object views in four
 * states: highlighted, selected, hovered and lasered. Reinitialize subscribes to each view's state
 * streams. For each state, the handlers keep a Pid-keyed set of views and a list of those views'
 * renderer GameObjects. On the camera's BeforeRender, OnPreRender renders each list into its own
 * temporary stencil texture through a hidden camera that sees only the highlight layer.
 * ApplyImageEffect blends the four stencils over the image and releases every temporary texture,
 * so the stencils exist only between those two calls. Initialize must run before Reinitialize, and
 * Cleanup drops all per-view state without detaching from the camera.
 */
using System;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo.Explorer
{
    public class LegacyHighlightManager : DisposableCollectorBase, IInitializable, ICameraImageEffect, IHighlightManager
    {
        /// <summary>
        /// Keyed by view Id, so a repeated true for a view already in a state is ignored, and a
        /// false for a view not in it changes nothing.
        /// </summary>
        readonly Dictionary<Pid, SceneObjectView> _highlightedSceneObjects = new Dictionary<Pid, SceneObjectView>();
        readonly Dictionary<Pid, SceneObjectView> _selectedSceneObjects = new Dictionary<Pid, SceneObjectView>();
        readonly Dictionary<Pid, SceneObjectView> _hoveredSceneObjects = new Dictionary<Pid, SceneObjectView>();
        readonly Dictionary<Pid, SceneObjectView> _laseredSceneObjects = new Dictionary<Pid, SceneObjectView>();
        
        /// <summary>
        /// Renderer GameObjects of the views in each state, in the order they were added;
        /// RenderStencil draws these lists, not the dictionaries.
        /// </summary>
        readonly List<GameObject> _highlightedObjects = new List<GameObject>();
        readonly List<GameObject> _selectedObjects = new List<GameObject>();
        readonly List<GameObject> _hoveredObjects = new List<GameObject>();
        readonly List<GameObject> _laseredObjects = new List<GameObject>();
        
        /// <summary>
        /// Scratch list reused by RenderStencil: entry i holds the layer that objects[i] had before
        /// it was moved onto the highlight layer.
        /// </summary>
        readonly List<int> _restoreLayers = new List<int>();

        /// <summary>
        /// Holds only the per-view subscriptions, kept apart from the AddTo(this) ones, so Cleanup
        /// can drop them while the camera and enable-flag subscriptions stay alive.
        /// </summary>
        readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        readonly IInstantiator _instantiator;
        readonly SceneManager _sceneManager;
        readonly Settings _settings;

        /// <summary>
        /// Runtime switch driven by HighlightsEnabled; drawing needs this, _isSupported (fixed by
        /// Initialize) and _settings.IsEnabled to all be true.
        /// </summary>
        bool _isEnabled = true;

        Material _highlightMaterial;
        Camera _shaderCamera;
        IMtCamera _camera;

        bool _isSupported;

        /// <summary>
        /// Layer index that RenderStencil moves objects onto for the length of one hidden-camera
        /// render.
        /// </summary>
        int _highlightLayer;

        float _qualityLevel = 1.0f;

        public bool IsSelectionHighlightEnabled { get; set; }

        /// <summary>
        /// Allocated in OnPreRender and released in ClearTempTextures; they are null outside that
        /// window, which OnPreRender asserts before allocating.
        /// </summary>
        RenderTexture _isHighlightedStencilTex;
        RenderTexture _isSelectedStencilTex;
        RenderTexture _isHoveredStencilTex;
        RenderTexture _isLaseredStencilTex;

        public LegacyHighlightManager(
            IInstantiator instantiator, 
            SceneManager sceneManager,
            Settings settings)
        {
            _instantiator = instantiator;
            _sceneManager = sceneManager;
            _settings = settings;
        }

        /// <summary>
        /// Picks the quality level for the current platform, then attaches to the scene camera and
        /// checks support; platforms not listed keep the default of 1.0.
        /// </summary>
        public void Initialize()
        {
            switch(UnityPlatformHelper.CurrentPlatform)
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
                case UnityPlatformHelper.Platform.Webgl:
                    _qualityLevel = _settings.QualityLevelWebgl;
                    break;
                case UnityPlatformHelper.Platform.Wsa:
                    _qualityLevel = _settings.QualityLevelWsa;
                    break;
                default:
                    break;
            }
            _highlightLayer = ExplorerConstants.LayerConstants.HighlighterLayer;

            // Subscribed before the support check, so the image effect is attached even when
            // highlighting is unsupported; ApplyImageEffect then only copies the image through.
            _sceneManager.SceneCamera.Subscribe(OnSceneCameraChanged).AddTo(this);

            string errorResult;
            if(ValidateConfig(out errorResult))
            {
                _isEnabled = true;
                _isSupported = true;

                // create an invisible camera which will basically replicate the behavior of Unity3d's builtin deferred pipeline
                // then we'll use its optimized deferred GBuffer data to filter the scene and omit any non-opqaue fragments
                // this information could be retrieved through the others way, but this one is the most flexible one
                _shaderCamera = _instantiator.CreateEmptyGameObject("HighlightingCamera").AddComponent<Camera>();
                // Disabled so it never renders on its own; only the explicit Render call in
                // RenderStencil draws through it.
                _shaderCamera.enabled = false;
                // HideAndDontSave objects are not unloaded with the scene, so Dispose has to
                // destroy this one itself.
                _shaderCamera.gameObject.hideFlags = HideFlags.HideAndDontSave;

                // create the effect's material
                _highlightMaterial = new Material(_settings.HighlightShader);
                _highlightMaterial.hideFlags = HideFlags.HideAndDontSave;
            }
            else
            {
                _isEnabled = false;
                _isSupported = false;
                Log.Warn("Failed to initialize HighlightManager: {0}", errorResult);
            }

            // Subscribed last, after _isEnabled holds its validated value, so a first value equal
            // to it is a no-op, and a true on an unsupported setup is refused.
            _sceneManager.HighlightsEnabled.Subscribe(OnHighlightsEnabledChanged).AddTo(this);
        }

        /// <summary>
        /// Cleanup runs first to release any stencil textures and per-view subscriptions before the
        /// camera link, the hidden camera and the material are torn down.
        /// </summary>
        public override void Dispose()
        {
            Cleanup();

            if (_camera != null)
            {
                _camera.BeforeRender -= OnPreRender;
                _camera.RemoveImageEffect(this);
                _camera = null;
            }

            if(_shaderCamera != null)
            {
                Object.Destroy(_shaderCamera.gameObject);
                _shaderCamera = null;
            }

            if (_highlightMaterial != null)
            {
                Object.Destroy(_highlightMaterial);
                _highlightMaterial = null;
            }

            base.Dispose();
        }

        /// <summary>
        /// Always cleans up first, so repeated calls never stack subscriptions; when highlighting
        /// cannot run, it returns with nothing tracked. Only views in SceneObjectViews at call time
        /// are followed, so views added later are ignored until the next call.
        /// </summary>
        public void Reinitialize()
        {
            Cleanup();

            if (!_isSupported || !_isEnabled || !_settings.IsEnabled)
            {
                return;
            }

            for (int i = 0; i < _sceneManager.SceneObjectViews.Count; i++)
            {
                var view = _sceneManager.SceneObjectViews[i];

                // Each lambda captures the view local declared inside the loop body, so every
                // subscription reports its own view.
                view.IsHighlightedChangedStream.Subscribe(value => OnIsHighlightedChanged(view, value)).AddTo(_subscriptions);
                view.IsSelectedChangedStream.Subscribe(value => OnIsSelectedChanged(view, value)).AddTo(_subscriptions);
                view.IsHoveredChangedStream.Subscribe(value => OnIsHoveredChanged(view, value)).AddTo(_subscriptions);
                view.IsLaseredChangedStream.Subscribe(value => OnIsLaseredChanged(view, value)).AddTo(_subscriptions);
            }
        }

        public void Cleanup()
        {
            _subscriptions.Clear();

            _highlightedSceneObjects.Clear();
            _selectedSceneObjects.Clear();
            _hoveredSceneObjects.Clear();
            _laseredSceneObjects.Clear();

            _highlightedObjects.Clear();
            _selectedObjects.Clear();
            _hoveredObjects.Clear();
            _laseredObjects.Clear();

            ClearTempTextures();
        }

        /// <summary>
        /// Checks run in order and the first failure sets errorMsg; success leaves it null.
        /// </summary>
        private bool ValidateConfig(out string errorMsg)
        {
            if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGB32))
            {
                errorMsg = "HighlightingSystem : RenderTextureFormat.ARGB32 is not supported on this platform! Disabling.";
                return false;
            }
            if (!_settings.HighlightShader.isSupported)
            {
                errorMsg = "HighlightingSystem : HighlightingComposite shader is not supported on this platform! Disabling.";
                return false;
            }

            if (!_settings.IsEnabled)
            {
                errorMsg = "HighlightingSystem : Settings has the highlighting disabled.";
                return false;
            }

            errorMsg = null;
            return true;
        }

        /// <summary>
        /// Detaches from the previous camera and releases the stencils allocated from it; a null
        /// camera leaves the manager attached to nothing.
        /// </summary>
        void OnSceneCameraChanged(IMtCamera camera)
        {
            if (_camera != null)
            {
                _camera.BeforeRender -= OnPreRender;
                _camera.RemoveImageEffect(this);
                ClearTempTextures();
            }

            _camera = camera;

            if (_camera != null)
            {
                _camera.BeforeRender += OnPreRender;
                _camera.AddImageEffect(this);
            }
        }

        /// <summary>
        /// Enabling is refused, leaving _isEnabled false, when highlighting is unsupported or
        /// disabled in settings. For example, HighlightsEnabled turning true on a device without
        /// ARGB32 support returns before the flag is touched.
        /// </summary>
        void OnHighlightsEnabledChanged(bool enabled)
        {
            if (enabled == _isEnabled)
            {
                return;
            }

            if (enabled)
            {
                if (!_isSupported || !_settings.IsEnabled)
                {
                    return;
                }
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
        /// The asserts catch a frame whose stencils were never released, meaning neither
        /// ApplyImageEffect nor ClearTempTextures ran since the last allocation.
        /// </summary>
        void OnPreRender()
        {
            if (_isSupported && _isEnabled && _settings.IsEnabled)
            {
                Assert.IsNull(_isHighlightedStencilTex);
                Assert.IsNull(_isSelectedStencilTex);
                Assert.IsNull(_isHoveredStencilTex);
                Assert.IsNull(_isLaseredStencilTex);

                _isHighlightedStencilTex = _camera.AllocateTempTexture();
                _isSelectedStencilTex = _camera.AllocateTempTexture();
                _isHoveredStencilTex = _camera.AllocateTempTexture();
                _isLaseredStencilTex = _camera.AllocateTempTexture();

                _isHighlightedStencilTex.name = "HighlightStencilTex";
                _isSelectedStencilTex.name = "SelectedStencilTex";
                _isHoveredStencilTex.name = "HoveredStencilTex";
                _isLaseredStencilTex.name = "LaseredStencilTex";

                // fetch object renderers from highlightables and renderer highligtable stencil
                Camera refComponent = _camera.GameObject.GetComponent<Camera>();

                RenderStencil(refComponent, _highlightedObjects, _isHighlightedStencilTex);

                if (IsSelectionHighlightEnabled)
                {
                    RenderStencil(refComponent, _selectedObjects, _isSelectedStencilTex);
                }
                else
                {
                    // With selection highlighting off, the selected stencil is cleared to
                    // transparent instead of drawn, so the selected pass still gets a valid
                    // texture; RenderTexture.active is restored afterwards.
                    var prevTex = RenderTexture.active;
                    RenderTexture.active = _isSelectedStencilTex;
                    GL.Clear(true, true, Color.clear);
                    RenderTexture.active = prevTex;
                }

                RenderStencil(refComponent, _hoveredObjects, _isHoveredStencilTex);
                RenderStencil(refComponent, _laseredObjects, _isLaseredStencilTex);
            }
        }

        /// <summary>
        /// Adds or removes all of the view's renderer GameObjects together, guarded by the
        /// dictionary; removal uses List.Remove, which drops the first matching entry.
        /// </summary>
        void OnIsHighlightedChanged(SceneObjectView view, bool value)
        {
            if (value && !_highlightedSceneObjects.ContainsKey(view.Id))
            {
                _highlightedSceneObjects.Add(view.Id, view);

                for (int i = 0; i < view.RendererViews.Count; i++)
                {
                    _highlightedObjects.Add(view.RendererViews[i].GameObject);
                }
            }
            else if (!value && _highlightedSceneObjects.Remove(view.Id))
            {
                for (int i = 0; i < view.RendererViews.Count; i++)
                {
                    _highlightedObjects.Remove(view.RendererViews[i].GameObject);
                }
            }
        }

        void OnIsSelectedChanged(SceneObjectView view, bool value)
        {
            if (value && !_selectedSceneObjects.ContainsKey(view.Id))
            {
                _selectedSceneObjects.Add(view.Id, view);

                for (int i = 0; i < view.RendererViews.Count; i++)
                {
                    _selectedObjects.Add(view.RendererViews[i].GameObject);
                }
            }
            else if (!value && _selectedSceneObjects.Remove(view.Id))
            {
                for (int i = 0; i < view.RendererViews.Count; i++)
                {
                    _selectedObjects.Remove(view.RendererViews[i].GameObject);
                }
            }
        }

        void OnIsHoveredChanged(SceneObjectView view, bool value)
        {
            if (value && !_hoveredSceneObjects.ContainsKey(view.Id))
            {
                _hoveredSceneObjects.Add(view.Id, view);

                for (int i = 0; i < view.RendererViews.Count; i++)
                {
                    _hoveredObjects.Add(view.RendererViews[i].GameObject);
                }
            }
            else if (!value && _hoveredSceneObjects.Remove(view.Id))
            {
                for (int i = 0; i < view.RendererViews.Count; i++)
                {
                    _hoveredObjects.Remove(view.RendererViews[i].GameObject);
                }
            }
        }

        void OnIsLaseredChanged(SceneObjectView view, bool value)
        {
            if (value && !_laseredSceneObjects.ContainsKey(view.Id))
            {
                _laseredSceneObjects.Add(view.Id, view);

                for (int i = 0; i < view.RendererViews.Count; i++)
                {
                    _laseredObjects.Add(view.RendererViews[i].GameObject);
                }
            }
            else if (!value && _laseredSceneObjects.Remove(view.Id))
            {
                for (int i = 0; i < view.RendererViews.Count; i++)
                {
                    _laseredObjects.Remove(view.RendererViews[i].GameObject);
                }
            }
        }

        /// <summary>
        /// Runs four passes in the order hovered, highlighted, selected, lasered, each reading the
        /// previous result, so later states draw over earlier ones: source to tempTex1, to
        /// tempTex2, to tempTex1, to destination.
        /// </summary>
        public void ApplyImageEffect(RenderTexture source, RenderTexture destination)
        {
            // When disabled, the image is copied unchanged, and stencils that OnPreRender
            // allocated before the disable are still released.
            if(!_isSupported || !_isEnabled || !_settings.IsEnabled)
            {
                Graphics.Blit(source, destination);
                ClearTempTextures();
                return;
            }

            // allocate a temp RenderTexture
            RenderTexture tempTex1 = _camera.AllocateTempTexture();
            RenderTexture tempTex2 = _camera.AllocateTempTexture();
            tempTex1.name = "HighlightTemp1";
            tempTex2.name = "HighlightTemp2";

            // compute the hovered pass
            RenderFinal(source, tempTex1, _isHoveredStencilTex, _settings.HoveredOutlineColor, _settings.HoveredFillColor);

            // compute the opaque pass
            RenderFinal(tempTex1, tempTex2, _isHighlightedStencilTex, _settings.HighlightedOutlineColor, _settings.HighlightedFillColor);

            // compute the selected pass
            RenderFinal(tempTex2, tempTex1, _isSelectedStencilTex, _settings.SelectedOutlineColor, _settings.SelectedFillColor);

            // compute the laser pass
            RenderFinal(tempTex1, destination, _isLaseredStencilTex, _settings.LaserOutlineColor, _settings.LaserFillColor);

            // release the temp RenderTexture
            RenderTexture.ReleaseTemporary(tempTex2);
            RenderTexture.ReleaseTemporary(tempTex1);

            // Releases the four stencils so the next OnPreRender finds them null.
            ClearTempTextures();
        }

        /// <summary>
        /// Each field is nulled after release, so a second call does nothing.
        /// </summary>
        void ClearTempTextures()
        {
            if (_isHoveredStencilTex != null)
            {
                RenderTexture.ReleaseTemporary(_isHoveredStencilTex);
                _isHoveredStencilTex = null;
            }

            if (_isHighlightedStencilTex != null)
            {
                RenderTexture.ReleaseTemporary(_isHighlightedStencilTex);
                _isHighlightedStencilTex = null;
            }

            if (_isSelectedStencilTex != null)
            {
                RenderTexture.ReleaseTemporary(_isSelectedStencilTex);
                _isSelectedStencilTex = null;
            }

            if (_isLaseredStencilTex != null)
            {
                RenderTexture.ReleaseTemporary(_isLaseredStencilTex);
                _isLaseredStencilTex = null;
            }
        }

        void RenderStencil(Camera refCamera, List<GameObject> objects, RenderTexture outputTexture)
        {
            // match camera properties
            _shaderCamera.CopyFrom(refCamera);
            // Only the highlight layer is visible; for example, layer 8 gives mask 1 << 8 = 256.
            // The render therefore contains just the objects moved onto that layer below.
            _shaderCamera.cullingMask = 1 << _highlightLayer;
            _shaderCamera.rect = new Rect(0, 0, 1, 1);
            _shaderCamera.allowHDR = false;
            _shaderCamera.useOcclusionCulling = false;
            // A transparent solid clear leaves every pixel not covered by a listed object at alpha
            // 0.
            _shaderCamera.backgroundColor = new Color(0, 0, 0, 0);
            _shaderCamera.clearFlags = CameraClearFlags.SolidColor;
            _shaderCamera.targetTexture = outputTexture;

            _restoreLayers.Clear();
            // Layers are saved and restored by index, so the list must not change between the two
            // loops; each object returns to its own layer after the render.
            foreach (GameObject go in objects)
            {
                _restoreLayers.Add(go.layer);
                go.layer = this._highlightLayer;
            }

            // render
            _shaderCamera.Render();

            for (int i = 0; i < objects.Count; i++)
            {
                objects[i].layer = this._restoreLayers[i];
            }
        }

        /// <summary>
        /// Sets the stencil and colors on the shared material and blits sourceTex through it into
        /// destinationTex; the property names must match those of the highlight shader.
        /// </summary>
        void RenderFinal(RenderTexture sourceTex, RenderTexture destinationTex, RenderTexture stencilTex, Color outlineColor, Color fillColor)
        {
            Assert.IsNotNull(stencilTex);

            Vector2 stencilStep;
            // Size of one stencil texel in UV units; for example, a 1920x1080 stencil gives
            // (1/1920, 1/1080), about (0.00052, 0.00093).
            stencilStep.x = 1.0f / stencilTex.width;
            stencilStep.y = 1.0f / stencilTex.height;

            // compute filter pass
            _highlightMaterial.SetVector("_StencilStep", stencilStep);
            _highlightMaterial.SetTexture("_StencilTex", stencilTex);
            _highlightMaterial.SetColor("_OutlineColor", outlineColor);
            _highlightMaterial.SetColor("_HighlightColor", fillColor);
            Graphics.Blit(sourceTex, destinationTex, _highlightMaterial);
        }

        /// <summary>
        /// Serialized configuration. IsEnabled is read at Initialize, on every frame and on every
        /// enable change, so turning it off stops drawing without disposing.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public Shader HighlightShader;

            public Color HighlightedFillColor;
            public Color HighlightedOutlineColor;
            public Color HoveredFillColor;
            public Color HoveredOutlineColor;
            public Color SelectedFillColor;
            public Color SelectedOutlineColor;
            public Color LaserFillColor;
            public Color LaserOutlineColor;

            public float QualityLevelPc;
            public float QualityLevelAndroid;
            public float QualityLevelIos;
            public float QualityLevelWebgl;
            public float QualityLevelWsa;

            public bool IsEnabled = true;
        }
    }
}
