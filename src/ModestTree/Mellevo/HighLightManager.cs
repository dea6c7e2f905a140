/*
 * Draws selection and mouse-over outlines on a camera as an image effect, with HighLighter doing
 * the actual rendering. Callers set the selected and highlighted object lists. Before each render,
 * OnPreRender draws one stencil texture per list, and ApplyImageEffect then composites the
 * selection first and the mouse-over on top of it. The mouse-over colours depend on whether any
 * highlighted object is also selected. The stencil textures live only from OnPreRender to the end
 * of ApplyImageEffect. When the highlighter is unsupported no camera hooks are added, and when
 * IsEnabled is false the image is copied through unchanged.
 */
using System;
using System.Linq;
using ModestTree;
using UnityEngine;
using System.Collections.Generic;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public class HighLightManager : DisposableCollectorBase, IInitializable, ICameraImageEffect
    {
        readonly Settings _settings;
        readonly HighLighter _highlighter;
        readonly IMtCamera _camera;
        readonly EventManager _eventManager;

        RenderTexture _selectionStencilTex;
        RenderTexture _mouseOverStencilTex;
        /// <summary>
        /// Set to true when at least one highlighted object is also selected. It is recomputed on
        /// every list update.
        /// </summary>
        bool _isHighLightSelected;

        List<GameObject> _selectedObjects = new List<GameObject>();
        List<GameObject> _highLightObjects = new List<GameObject>();

        /// <summary>
        /// When false, OnPreRender allocates nothing and ApplyImageEffect does a plain copy.
        /// </summary>
        public bool IsEnabled = true;

        public HighLightManager(
            IMtCamera camera ,HighLighter highlighter, EventManager eventManager,
            Settings settings)
        {
            _settings = settings;
            _highlighter = highlighter;
            _camera = camera;
            _eventManager = eventManager;
        }

        public void Initialize()
        {
            if (_highlighter.IsSupported)
            {
                // The handler is registered through _eventManager, and Dispose removes it the same
                // way before disposing _eventManager.
                _camera.BeforeRender += _eventManager.Add(OnPreRender);
                _camera.AddImageEffect(this);
            }
        }

        public override void Dispose()
        {
            if (_highlighter.IsSupported)
            {
                _camera.BeforeRender -= _eventManager.Remove(OnPreRender);
                _camera.RemoveImageEffect(this);
            }

            // Releases any stencil textures still held if a frame allocated them but the effect
            // never ran.
            ClearTempTextures();
            _eventManager.Dispose();

            base.Dispose();
        }

        public void UpdateSelectObjects(IEnumerable<GameObject> selected)
        {
            // The caller's sequence is copied into the list, so later changes to it don't reach
            // rendering until the next update.
            _selectedObjects.Clear();
            _selectedObjects.AddRange(selected);
            CheckHighLightSelected();
        }

        public void ClearHighLightObjects()
        {
            UpdateHighLightObjects(Enumerable.Empty<GameObject>());
        }

        public void UpdateHighLightObjects(IEnumerable<GameObject> highLighted)
        {
            _highLightObjects.Clear();
            _highLightObjects.AddRange(highLighted);
            CheckHighLightSelected();
        }

        private void CheckHighLightSelected()
        {
            // Skips the intersection when either list is empty. For example, 3 selected and 0
            // highlighted gives false straight away.
            if (_highLightObjects.Count == 0 || _selectedObjects.Count == 0)
            {
                _isHighLightSelected = false;
                return;
            }

            if (_selectedObjects.Intersect(_highLightObjects).IsEmpty())
            {
                _isHighLightSelected = false;
                return;
            }
            _isHighLightSelected = true;
        }

        void OnPreRender()
        {
            if (_highlighter.IsSupported && IsEnabled)
            {
                // The previous frame's textures must already have been released by
                // ApplyImageEffect. Two pre-renders without the effect in between trip these
                // asserts.
                Assert.IsNull(_selectionStencilTex);
                Assert.IsNull(_mouseOverStencilTex);

                _selectionStencilTex = _camera.AllocateTempTexture();
                _mouseOverStencilTex = _camera.AllocateTempTexture();

                // The Unity Camera on the same GameObject serves as the reference whose settings
                // the stencil camera copies.
                var attachedCamera = _camera.GameObject.GetComponent<Camera>();

                _highlighter.RenderStencil(attachedCamera, _selectedObjects, _selectionStencilTex);
                _highlighter.RenderStencil(attachedCamera, _highLightObjects, _mouseOverStencilTex);
            }
        }

        public void ApplyImageEffect(RenderTexture source, RenderTexture destination)
        {
            if (!_highlighter.IsSupported || !IsEnabled)
            {
                Graphics.Blit(source, destination);
            }
            else
            {
                // Uses two passes: source to a temp texture with the selection outline, then temp
                // to destination with the mouse-over outline, so the mouse-over outline is drawn
                // over the selection.
                RenderTexture tempTex = _camera.AllocateTempTexture();
                _highlighter.RenderFinal(source, tempTex, _selectionStencilTex,
                    _settings.SelectedOutlineColor, _settings.SelectedFillColor);

                if (_isHighLightSelected)
                {
                    _highlighter.RenderFinal(tempTex, destination, _mouseOverStencilTex,
                        _settings.MouseOverSelectedOutlineColor, _settings.MouseOverSelectedFillColor);
                }
                else
                {
                    _highlighter.RenderFinal(tempTex, destination, _mouseOverStencilTex,
                        _settings.MouseOverOutlineColor, _settings.MouseOverFillColor);
                }

                RenderTexture.ReleaseTemporary(tempTex);
            }

            // Runs on both paths, so the textures from OnPreRender are freed even if IsEnabled
            // changed between pre-render and the effect.
            ClearTempTextures();
        }

        void ClearTempTextures()
        {
            if (_mouseOverStencilTex != null)
            {
                RenderTexture.ReleaseTemporary(_mouseOverStencilTex);
                _mouseOverStencilTex = null;
            }

            if (_selectionStencilTex != null)
            {
                RenderTexture.ReleaseTemporary(_selectionStencilTex);
                _selectionStencilTex = null;
            }
        }

        /// <summary>
        /// Holds the fill and outline colours for three states: plain mouse-over, selected, and
        /// mouse-over of an object that is also selected.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public Color MouseOverFillColor;
            public Color MouseOverOutlineColor;
            public Color SelectedFillColor;
            public Color SelectedOutlineColor;
            public Color MouseOverSelectedFillColor;
            public Color MouseOverSelectedOutlineColor;
        }
    }
}
