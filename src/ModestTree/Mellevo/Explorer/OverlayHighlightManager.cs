/*
 * Draws coloured overlays over scene object views that are highlighted, selected, hovered or hit
 * by the laser. Initialize builds one material per state from a shared shader and follows both the
 * scene camera and the global highlights switch. Reinitialize subscribes to each current view's
 * four change streams, and the handlers keep one Pid-keyed dictionary per state in step with those
 * flags. After each camera render the sets are drawn in turn, with the selected set drawn only
 * when IsSelectionHighlightEnabled is true. Drawing and subscribing both require _isEnabled and
 * Settings.IsEnabled to be true.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ModestTree.Util.Debugging;
using UniRx;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;
using Zenject;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class OverlayHighlightManager : DisposableCollectorBase, IInitializable, IHighlightManager
    {
        /// <summary>
        /// Each of these four maps holds the views whose matching flag is currently true, keyed by
        /// view id so that a view appears at most once per state.
        /// </summary>
        readonly Dictionary<Pid, SceneObjectView> _highlightedSceneObjects = new Dictionary<Pid, SceneObjectView>();
        readonly Dictionary<Pid, SceneObjectView> _selectedSceneObjects = new Dictionary<Pid, SceneObjectView>();
        readonly Dictionary<Pid, SceneObjectView> _hoveredSceneObjects = new Dictionary<Pid, SceneObjectView>();
        readonly Dictionary<Pid, SceneObjectView> _laseredSceneObjects = new Dictionary<Pid, SceneObjectView>();

        /// <summary>
        /// Holds only the per-view stream subscriptions made in Reinitialize, and Cleanup clears it
        /// while the camera and highlights-enabled subscriptions stay alive.
        /// </summary>
        readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        readonly IInstantiator _instantiator;
        readonly SceneManager _sceneManager;
        readonly Settings _settings;

        Material _highlightedRenderMaterial;
        Material _selectedRenderMaterial;
        Material _hoveredRenderMaterial;
        Material _laseredRenderMaterial;

        IMtCamera _camera;
        /// <summary>
        /// Mirrors SceneManager.HighlightsEnabled and starts true, so an initial true value changes
        /// nothing.
        /// </summary>
        bool _isEnabled = true;

        public bool IsSelectionHighlightEnabled { get; set; }

        public OverlayHighlightManager(IInstantiator instantiator, SceneManager sceneManager, Settings settings)
        {
            _instantiator = instantiator;
            _sceneManager = sceneManager;
            _settings = settings;
        }

        public void Initialize()
        {
            _highlightedRenderMaterial = new Material(_settings.HighlightRenderShader);
            // DontSave keeps the material out of the scene and out of automatic unloading, which
            // is why Dispose destroys each material explicitly.
            _highlightedRenderMaterial.hideFlags = HideFlags.DontSave;
            _highlightedRenderMaterial.color = _settings.HighlightedFillColor;

            _selectedRenderMaterial = new Material(_settings.HighlightRenderShader);
            _selectedRenderMaterial.hideFlags = HideFlags.DontSave;
            _selectedRenderMaterial.color = _settings.SelectedFillColor;

            _hoveredRenderMaterial = new Material(_settings.HighlightRenderShader);
            _hoveredRenderMaterial.hideFlags = HideFlags.DontSave;
            _hoveredRenderMaterial.color = _settings.HoveredFillColor;

            _laseredRenderMaterial = new Material(_settings.HighlightRenderShader);
            _laseredRenderMaterial.hideFlags = HideFlags.DontSave;
            _laseredRenderMaterial.color = _settings.LaserFillColor;

            // Both subscriptions are tied to this object through AddTo rather than _subscriptions,
            // so Cleanup and Reinitialize leave them in place.
            _sceneManager.SceneCamera.Subscribe(OnSceneCameraChanged).AddTo(this);
            _sceneManager.HighlightsEnabled.Subscribe(OnHighlightsEnabledChanged).AddTo(this);
        }

        public override void Dispose()
        {
            Cleanup();

            // Unhooks from the camera's event before dropping the reference, so OnAfterRender is
            // not called once the materials are destroyed.
            if (_camera != null)
            {
                _camera.AfterRender -= OnAfterRender;
                _camera = null;
            }

            if (_highlightedRenderMaterial != null)
            {
                GameObject.Destroy(_highlightedRenderMaterial);
                _highlightedRenderMaterial = null;
            }

            if (_selectedRenderMaterial != null)
            {
                GameObject.Destroy(_selectedRenderMaterial);
                _selectedRenderMaterial = null;
            }

            if (_hoveredRenderMaterial != null)
            {
                GameObject.Destroy(_hoveredRenderMaterial);
                _hoveredRenderMaterial = null;
            }

            if (_laseredRenderMaterial != null)
            {
                GameObject.Destroy(_laseredRenderMaterial);
                _laseredRenderMaterial = null;
            }

            base.Dispose();
        }

        public void Reinitialize()
        {
            // Cleanup runs first, so repeated calls don't stack duplicate subscriptions on the
            // same views.
            Cleanup();

            if (!_isEnabled || !_settings.IsEnabled)
            {
                return;
            }

            // Only views present in SceneObjectViews at this moment are followed, and views added
            // later get no overlay until the next Reinitialize.
            for (int i = 0; i < _sceneManager.SceneObjectViews.Count; ++i)
            {
                var view = _sceneManager.SceneObjectViews[i];

                _subscriptions.Add(view.IsHighlightedChangedStream.Subscribe((bool value) => OnIsHighlightedChanged(view, value)));
                _subscriptions.Add(view.IsSelectedChangedStream.Subscribe((bool value) => OnIsSelectedChanged(view, value)));
                _subscriptions.Add(view.IsHoveredChangedStream.Subscribe((bool value) => OnIsHoveredChanged(view, value)));
                _subscriptions.Add(view.IsLaseredChangedStream.Subscribe((bool value) => OnIsLaseredChanged(view, value)));
            }
        }

        public void Cleanup()
        {
            _subscriptions.Clear();

            _highlightedSceneObjects.Clear();
            _selectedSceneObjects.Clear();
            _hoveredSceneObjects.Clear();
            _laseredSceneObjects.Clear();
        }

        private void OnAfterRender()
        {
            if (!_isEnabled || !_settings.IsEnabled)
            {
                return;
            }

            // Hovered views are drawn first and lasered views last, and a view in several sets is
            // drawn once per set.
            RenderStencil(_hoveredSceneObjects, _hoveredRenderMaterial);
            RenderStencil(_highlightedSceneObjects, _highlightedRenderMaterial);

            if (IsSelectionHighlightEnabled)
            {
                RenderStencil(_selectedSceneObjects, _selectedRenderMaterial);
            }

            RenderStencil(_laseredSceneObjects, _laseredRenderMaterial);
        }

        private void RenderStencil(Dictionary<Pid, SceneObjectView> views, Material renderMaterial)
        {
            // The pass is set once and then used by every DrawMeshNow call in the loop, so all
            // renderers in the set share this material.
            renderMaterial.SetPass(0);

            foreach (var view in views.Values)
            {
                // Views that are in a set but not visible are skipped without being removed, so
                // they are drawn again once visible.
                if (!view.IsVisible)
                {
                    continue;
                }

                foreach (var rendererView in view.RendererViews)
                {
                    rendererView.DrawMeshNow();
                }
            }
        }

        private void OnSceneCameraChanged(IMtCamera camera)
        {
            // Detaches from the old camera before attaching to the new one, so only one camera
            // drives rendering, and a null camera leaves nothing attached.
            if (_camera != null)
            {
                _camera.AfterRender -= OnAfterRender;
            }

            _camera = camera;

            if (_camera != null)
            {
                _camera.AfterRender += OnAfterRender;
            }
        }

        private void OnHighlightsEnabledChanged(bool enabled)
        {
            if (enabled == _isEnabled)
            {
                return;
            }

            // Turning on is ignored while Settings.IsEnabled is false, so _isEnabled stays false
            // and a later true from the stream still counts as a change.
            if (enabled && !_settings.IsEnabled)
            {
                return;
            }

            _isEnabled = enabled;

            // Enabling rebuilds the subscriptions from the current views, while disabling drops
            // them and empties every set so nothing is drawn.
            if (_isEnabled)
            {
                Reinitialize();
            }
            else
            {
                Cleanup();
            }
        }

        private void OnIsHighlightedChanged(SceneObjectView view, bool value)
        {
            // The ContainsKey check keeps a repeated true from throwing on a duplicate key in
            // Dictionary.Add, and a false for an absent view removes nothing.
            if (value && !_highlightedSceneObjects.ContainsKey(view.Id))
            {
                _highlightedSceneObjects.Add(view.Id, view);
            }
            else if (!value)
            {
                _highlightedSceneObjects.Remove(view.Id);
            }
        }

        private void OnIsSelectedChanged(SceneObjectView view, bool value)
        {
            if (value && !_selectedSceneObjects.ContainsKey(view.Id))
            {
                _selectedSceneObjects.Add(view.Id, view);
            }
            else if (!value)
            {
                _selectedSceneObjects.Remove(view.Id);
            }
        }

        private void OnIsHoveredChanged(SceneObjectView view, bool value)
        {
            if (value && !_hoveredSceneObjects.ContainsKey(view.Id))
            {
                _hoveredSceneObjects.Add(view.Id, view);
            }
            else if (!value)
            {
                _hoveredSceneObjects.Remove(view.Id);
            }
        }

        private void OnIsLaseredChanged(SceneObjectView view, bool value)
        {
            if (value && !_laseredSceneObjects.ContainsKey(view.Id))
            {
                _laseredSceneObjects.Add(view.Id, view);
            }
            else if (!value)
            {
                if (_laseredSceneObjects.Remove(view.Id))
                {
                    _laseredSceneObjects.Remove(view.Id);
                }
            }
        }

        [Serializable]
        public class Settings
        {
            public Shader HighlightRenderShader;

            public Color HighlightedFillColor;
            public Color HighlightedOutlineColor;

            public Color HoveredFillColor;
            public Color HoveredOutlineColor;

            public Color SelectedFillColor;
            public Color SelectedOutlineColor;

            public Color LaserFillColor;
            public Color LaserOutlineColor;

            public bool IsEnabled = true;
        }
    }
}
