/*
 * Draws colored outlines and fills over scene objects that are highlighted, selected, hovered or
 * lasered, as an image effect on whichever camera the scene controller currently exposes.
 * Initialize subscribes to camera changes and, when the platform passes ValidateConfig, creates a
 * disabled helper camera and the highlight material. Before each render, OnPreRender collects the
 * renderer objects for each of the four states, moves them briefly onto the "Highlighter" layer
 * and renders them with the helper camera into four temporary stencil textures. ApplyImageEffect
 * then blits the frame through the material once per stencil with that state's colors and releases
 * the stencils, so the stencil fields are handed from the pre-render step to the effect within
 * each frame.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    // Camera image effect that draws outline and fill colors around highlighted, selected,
    // hovered and lasered scene objects.
    public class HighlightManager: DisposableCollectorBase, IInitializable, ICameraImageEffect
    {
        private readonly ExplorerSceneController _sceneController;
        private readonly IInstantiator _instantiator;
        private readonly EventManager _eventManager;
        private readonly Settings _settings;
        private readonly SceneManager _sceneManager;

        private Material _highlightMaterial;
        private bool _isSupported;
        /// <summary>
        /// Original layers of the objects being stenciled, stored in the same order as the object
        /// list so RenderStencil can put each one back by index after rendering.
        /// </summary>
        private List<int> _restoreLayers = new List<int>();
        private int _highlightLayer;
        /// <summary>
        /// The four stencil textures are allocated in OnPreRender and released by
        /// ClearTempTextures, so outside a frame they are null.
        /// </summary>
        private RenderTexture _isHighlightedStencilTex = null;
        private RenderTexture _isSelectedStencilTex = null;
        private RenderTexture _isHoveredStencilTex = null;
        private RenderTexture _isLaseredStencilTex = null;
        private Camera _shaderCamera;
        /// <summary>
        /// Current render camera; null until the first camera notification arrives, and replaced on
        /// each later one.
        /// </summary>
        private IMtCamera _camera = null;

        public HighlightManager(
            ExplorerSceneController sceneController,
            IInstantiator instantiator,
            EventManager eventManager,
            SceneManager sceneManager,
            Settings settings)
        {
            _sceneController = sceneController;
            _instantiator = instantiator;
            _eventManager = eventManager;
            _sceneManager = sceneManager;
            _settings = settings;
        }

        public void Initialize()
        {
            _highlightLayer = LayerMask.NameToLayer("Highlighter");
            // AddTo(this) registers the subscription with this collector, so base.Dispose ends it.
            _sceneController.Camera.Subscribe(OnCameraChanged)
                .AddTo(this);

            string configErrorMsg;
            // On failure only _isSupported stays false; the camera subscription above still
            // attaches the effect, and ApplyImageEffect then just copies source to destination.
            if (ValidateConfig(out configErrorMsg))
            {
                _isSupported = true;

                _shaderCamera = _instantiator.CreateEmptyGameObject("HighlightingCamera").AddComponent<Camera>();
                // Disabled so it renders only when RenderStencil calls Render itself; DontSave
                // keeps it out of saved scenes.
                _shaderCamera.enabled = false;
                _shaderCamera.gameObject.hideFlags = HideFlags.DontSave;

                _highlightMaterial = new Material(_settings.HighlightShader);
                _highlightMaterial.hideFlags = HideFlags.DontSave;
            }
            else
            {
                _isSupported = false;
                Log.Warn("Failed to initialize HighlightManager: {0}", configErrorMsg);
            }
        }

        /// <summary>
        /// Ends the camera subscription first, then detaches from the current camera, destroys the
        /// helper camera and material, and releases any stencils left from a frame whose image
        /// effect never ran.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            if (_camera != null)
            {
                // Remove is paired with the Add in OnCameraChanged, giving back the handler that
                // was attached so -= detaches the same delegate.
                _camera.BeforeRender -= _eventManager.Remove(OnPreRender);
                _camera.RemoveImageEffect(this);
            }

            if (_shaderCamera != null)
            {
                GameObject.Destroy(_shaderCamera.gameObject);
                _shaderCamera = null;
            }

            if (_highlightMaterial != null)
            {
                GameObject.Destroy(_highlightMaterial);
                _highlightMaterial = null;
            }

            ClearTempTextures();

            _eventManager.Dispose();
        }

        /// <summary>
        /// Returns true with a null message only when both ARGB32 render textures and the
        /// configured shader are supported; otherwise it returns the message of the first check
        /// that fails.
        /// </summary>
        bool ValidateConfig(out string errorMsg)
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
            errorMsg = null;
            return true;
        }

        /// <summary>
        /// Moves the pre-render hook and the image effect from the old camera to the new one; a
        /// null camera just detaches.
        /// </summary>
        void OnCameraChanged(IMtCamera camera)
        {
            if (_camera != null)
            {
                _camera.BeforeRender -= _eventManager.Remove(OnPreRender);
                _camera.RemoveImageEffect(this);
                // Stencils allocated for the old camera are released here, so OnPreRender on the
                // new camera starts with null fields.
                ClearTempTextures();
            }

            _camera = camera;

            if (_camera != null)
            {
                _camera.BeforeRender += _eventManager.Add(OnPreRender);
                _camera.AddImageEffect(this, 0);
            }
        }

        void OnPreRender()
        {
            if (_isSupported && _settings.IsEnabled)
            {
                // These hold only if the previous frame's ApplyImageEffect, or a camera change,
                // has already released the stencils.
                Assert.IsNull(_isHighlightedStencilTex);
                Assert.IsNull(_isSelectedStencilTex);
                Assert.IsNull(_isHoveredStencilTex);
                Assert.IsNull(_isLaseredStencilTex);

                _isHighlightedStencilTex = _camera.AllocateTempTexture();
                _isSelectedStencilTex = _camera.AllocateTempTexture();
                _isHoveredStencilTex = _camera.AllocateTempTexture();
                _isLaseredStencilTex = _camera.AllocateTempTexture();

                // Pooled lists avoid allocating four new lists every frame; each is returned to
                // the pool once its stencil is rendered.
                var highlightedRenderObjects = ListPool<GameObject>.Instance.Spawn();
                var selectedRenderObjects = ListPool<GameObject>.Instance.Spawn();
                var hoveredRenderObjects = ListPool<GameObject>.Instance.Spawn();
                var laseredRenderObjects = ListPool<GameObject>.Instance.Spawn();

                GetHighlightedObjects(highlightedRenderObjects);
                GetSelectedObjects(selectedRenderObjects);
                GetHoveredObjects(hoveredRenderObjects);
                GetLaseredObjects(laseredRenderObjects);

                // The real Unity camera whose settings RenderStencil copies, so each stencil
                // matches the on-screen view.
                Camera refCamera = _camera.GameObject.GetComponent<Camera>();
                RenderStencil(refCamera, highlightedRenderObjects, _isHighlightedStencilTex);
                RenderStencil(refCamera, selectedRenderObjects, _isSelectedStencilTex);
                RenderStencil(refCamera, hoveredRenderObjects, _isHoveredStencilTex);
                RenderStencil(refCamera, laseredRenderObjects, _isLaseredStencilTex);

                ListPool<GameObject>.Instance.Despawn(highlightedRenderObjects);
                ListPool<GameObject>.Instance.Despawn(selectedRenderObjects);
                ListPool<GameObject>.Instance.Despawn(hoveredRenderObjects);
                ListPool<GameObject>.Instance.Despawn(laseredRenderObjects);
            }
        }

        /// <summary>
        /// Chains four passes: source to T1 with hovered colors, T1 to T2 highlighted, T2 to T3
        /// selected, T3 to destination lasered, so a later state is drawn over an earlier one and
        /// lasered ends up on top.
        /// </summary>
        public void ApplyImageEffect(RenderTexture source, RenderTexture destination)
        {
            if (!_isSupported || !_settings.IsEnabled)
            {
                Graphics.Blit(source, destination);
                // If IsEnabled was switched off after OnPreRender ran, its stencils still exist
                // and are released here.
                ClearTempTextures();
                return;
            }

            // Intermediate targets for the chain; they are released in reverse order once the last
            // pass has written destination.
            var TempTexture1 = _camera.AllocateTempTexture();
            var TempTexture2 = _camera.AllocateTempTexture();
            var TempTexture3 = _camera.AllocateTempTexture();

            RenderFinal(source, TempTexture1, _isHoveredStencilTex, _settings.HoveredOutlineColor, _settings.HoveredFillColor);
            RenderFinal(TempTexture1, TempTexture2, _isHighlightedStencilTex, _settings.HighlightedOutlineColor, _settings.HighlightedFillColor);
            RenderFinal(TempTexture2, TempTexture3, _isSelectedStencilTex, _settings.SelectedOutlineColor, _settings.SelectedFillColor);
            RenderFinal(TempTexture3, destination, _isLaseredStencilTex, _settings.LaserOutlineColor, _settings.LaserFillColor);

            RenderTexture.ReleaseTemporary(TempTexture3);
            RenderTexture.ReleaseTemporary(TempTexture2);
            RenderTexture.ReleaseTemporary(TempTexture1);

            // Releasing the stencils every frame keeps the null asserts in the next OnPreRender
            // true.
            ClearTempTextures();
        }

        /// <summary>
        /// Can be called whether or not stencils are held; null fields are skipped.
        /// </summary>
        private void ClearTempTextures()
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

        /// <summary>
        /// Adds the GameObject of every renderer view of each hovered scene object; an object with
        /// several flags set appears in each matching list, and the three getters below work the
        /// same way for their flags.
        /// </summary>
        private void GetHoveredObjects(List<GameObject> list)
        {
            foreach (SceneObjectView sceneObject in _sceneManager.SceneObjectViews)
            {
                if (sceneObject.IsHovered)
                {
                    for (int i = 0; i < sceneObject.RendererViews.Count; i++)
                    {
                        list.Add(sceneObject.RendererViews[i].GameObject);
                    }
                }
            }
        }

        private void GetSelectedObjects(List<GameObject> list)
        {
            foreach (SceneObjectView sceneObject in _sceneManager.SceneObjectViews)
            {
                if (sceneObject.IsSelected)
                {
                    for (int i = 0; i < sceneObject.RendererViews.Count; i++)
                    {
                        list.Add(sceneObject.RendererViews[i].GameObject);
                    }
                }
            }
        }

        private void GetHighlightedObjects(List<GameObject> list)
        {
            foreach (SceneObjectView sceneObject in _sceneManager.SceneObjectViews)
            {
                if (sceneObject.IsHighlighted)
                {
                    for (int i = 0; i < sceneObject.RendererViews.Count; i++)
                    {
                        list.Add(sceneObject.RendererViews[i].GameObject);
                    }
                }
            }
        }

        private void GetLaseredObjects(List<GameObject> list)
        {
            foreach (SceneObjectView sceneObject in _sceneManager.SceneObjectViews)
            {
                if (sceneObject.IsLasered)
                {
                    for (int i = 0; i < sceneObject.RendererViews.Count; i++)
                    {
                        list.Add(sceneObject.RendererViews[i].GameObject);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the reference camera so the stencil lines up with the view, then limits culling
        /// to the highlight layer and clears to transparent black, so the texture is non-black only
        /// where the listed objects draw.
        /// </summary>
        private void RenderStencil(Camera refCamera, List<GameObject> objects, RenderTexture outputTexture)
        {
            _shaderCamera.CopyFrom(refCamera);
            _shaderCamera.cullingMask = 1 << _highlightLayer;
            // Full viewport, because the copied rect may cover only part of the screen while the
            // target is a whole texture.
            _shaderCamera.rect = new Rect(0, 0, 1, 1);
            _shaderCamera.allowHDR = false;
            _shaderCamera.useOcclusionCulling = false;
            _shaderCamera.backgroundColor = new Color(0, 0, 0, 0);
            _shaderCamera.clearFlags = CameraClearFlags.SolidColor;
            _shaderCamera.targetTexture = outputTexture;

            // Layers are swapped just for this render and put back right after, so the objects'
            // gameplay layers are unchanged when the method returns.
            _restoreLayers.Clear();
            foreach (GameObject obj in objects)
            {
                _restoreLayers.Add(obj.layer);
                obj.layer = _highlightLayer;
            }

            _shaderCamera.Render();

            // Restores by index, matching the order in which _restoreLayers was filled from the
            // same list.
            for (int i = 0; i < objects.Count; i++)
            {
                objects[i].layer = _restoreLayers[i];
            }
        }

        /// <summary>
        /// Sets one full-screen blit: _StencilStep is one stencil texel in UV units, e.g. a
        /// 1920x1080 stencil gives (1/1920, 1/1080) ≈ (0.00052, 0.00093); the fill color goes to
        /// _HighlightColor.
        /// </summary>
        private void RenderFinal(RenderTexture sourceTex, RenderTexture destinationTex, RenderTexture stencilTex, Color outlineColor, Color fillColor)
        {
            // A null stencil means OnPreRender did not allocate textures in this frame.
            Assert.IsNotNull(stencilTex);

            Vector2 size;
            size.x = 1f / (float)stencilTex.width;
            size.y = 1f / (float)stencilTex.height;
            _highlightMaterial.SetVector("_StencilStep", size);
            _highlightMaterial.SetTexture("_StencilTex", stencilTex);
            _highlightMaterial.SetColor("_OutlineColor", outlineColor);
            _highlightMaterial.SetColor("_HighlightColor", fillColor);
            Graphics.Blit(sourceTex, destinationTex, _highlightMaterial);
        }

        /// <summary>
        /// IsEnabled is read in both OnPreRender and ApplyImageEffect, so toggling it takes effect
        /// on the next frame.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public bool IsEnabled = true;
            public Shader HighlightShader;
            public Color HighlightedFillColor;
            public Color HighlightedOutlineColor;
            public Color HoveredFillColor;
            public Color HoveredOutlineColor;
            public Color SelectedFillColor;
            public Color SelectedOutlineColor;
            public Color LaserFillColor;
            public Color LaserOutlineColor;
        }
    }
}
