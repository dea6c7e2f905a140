/*
 * Wraps one Renderer so material properties can be overridden without editing its shared original
 * materials. The constructor snapshots the original materials and lightmap index and keeps one
 * property list per material slot. SetMaterialProperty and SetSourceMaterial only record changes;
 * ApplyMaterials turns them into cached palette materials, returns the previous ones to
 * MaterialCache and assigns the result. Tick moves the object to a hidden, lit or unlit layer
 * based on its enabled and lightmap state.
 */
namespace ModestTree.Mellevo.Explorer
{
    using System.Collections.Generic;
    using ModestTree.Dalrelor;
    using UnityEngine;
    using Zenject;

    public class RendererView
    {
        private readonly MaterialCache _materialCache;
        private readonly IInstantiator _instantiator;
        private readonly SceneManager _sceneManager;
        private readonly Renderer _renderer;
        private Material[] _originalMaterials;
        private Material[] _currentMaterials;
        private SortedList<string, object>[] _materialProperties;
        private Material _sourceMaterial;
        private GameObject _gameObject;
        private MgMonoControl _control;
        private bool _useRealTimeLighting;
        private int _originalLightmapIndex;
        private int _currentLayer;

        public RendererView(MaterialCache materialCache, IInstantiator instantiator,
            SceneManager sceneManager, Renderer renderer)
        {
            _materialCache = materialCache;
            _instantiator = instantiator;
            _sceneManager = sceneManager;
            _renderer = renderer;
            // Saved so ResetMaterials and ResetLightmapIndex can restore it.
            _originalLightmapIndex = _renderer.lightmapIndex;

            _gameObject = _renderer.gameObject;
            _control = _gameObject.GetOrAddComp<MgMonoControl>();
            _originalMaterials = _renderer.sharedMaterials;
            _currentMaterials = new Material[_originalMaterials.Length];
            // One property list per slot; SetMaterialProperty writes the same key to each of them.
            _materialProperties = new SortedList<string, object>[_originalMaterials.Length];
            for (var i = 0; i < _originalMaterials.Length; i++)
            {
                _currentMaterials[i] = _originalMaterials[i];
                _materialProperties[i] = new SortedList<string, object>();
            }
        }

        public GameObject GameObject
        {
            get { return _gameObject; }
        }

        public MgMonoControl Control
        {
            get { return _control; }
        }

        public Bounds Bounds
        {
            get { return _renderer.bounds; }
        }

        public bool Enabled
        {
            get { return _renderer.enabled; }
            set { _renderer.enabled = value; }
        }

        /// <summary>
        /// A lightmap index of -1 means no baked lightmap, so the object uses the lit layer; baked
        /// objects use the unlit layer. The layer is written only when it changes.
        /// </summary>
        public void Tick()
        {
            if (_renderer.enabled)
            {
                if (_renderer.lightmapIndex == -1)
                {
                    _currentLayer = _sceneManager.VisibleLitLayer;
                }
                else
                {
                    _currentLayer = _sceneManager.VisibleUnlitLayer;
                }
            }
            else
            {
                _currentLayer = _sceneManager.HiddenLayer;
            }

            if (_gameObject.layer != _currentLayer)
            {
                _gameObject.layer = _currentLayer;
            }
        }

        public void SetSourceMaterial(Material sourceMaterial)
        {
            _sourceMaterial = sourceMaterial;
        }

        /// <summary>
        /// For each slot, the material set by the previous call is returned if it was not the
        /// original. The slot then gets a palette when it has properties, or else the original, and
        /// a new non-original material is registered. Each material registered here is therefore
        /// returned on the next call. Null original slots stay null.
        /// </summary>
        public void ApplyMaterials()
        {
            for (var i = 0; i < _currentMaterials.Length; i++)
            {
                if (_currentMaterials[i] != null && _currentMaterials[i] != _originalMaterials[i])
                {
                    _materialCache.ReturnMaterial(_currentMaterials[i]);
                }

                _currentMaterials[i] = null;

                if (_originalMaterials[i] != null)
                {
                    if (_materialProperties[i].Count > 0)
                    {
                        _currentMaterials[i] = _materialCache.GetPalette(_originalMaterials[i], _materialProperties[i], _sourceMaterial);
                    }
                    else
                    {
                        _currentMaterials[i] = _originalMaterials[i];
                    }
                }

                if (_currentMaterials[i] != null && _currentMaterials[i] != _originalMaterials[i])
                {
                    _materialCache.UseMaterial(_currentMaterials[i]);
                }
            }

            _renderer.sharedMaterials = _currentMaterials;
        }

        /// <summary>
        /// Clears recorded overrides and restores the lightmap; the renderer keeps its current
        /// materials until ApplyMaterials runs again.
        /// </summary>
        public void ResetMaterials()
        {
            _sourceMaterial = null;

            foreach (var props in _materialProperties)
            {
                props.Clear();
            }

            _renderer.lightmapIndex = _originalLightmapIndex;
        }

        public void SetLightmapIndex(int index)
        {
            // -1 marks the renderer as using real-time lighting.
            _useRealTimeLighting = index == -1;
            _renderer.lightmapIndex = index;
        }

        public void ResetLightmapIndex()
        {
            _useRealTimeLighting = false;
            _renderer.lightmapIndex = _originalLightmapIndex;
        }

        public void SetMaterialProperty(string key, object value)
        {
            for (var i = 0; i < _materialProperties.Length; i++)
            {
                // An existing key is replaced, e.g. setting a key twice keeps only the second
                // value.
                _materialProperties[i][key] = value;
            }
        }

        /// <summary>
        /// Zenject factory that builds a view for a given Renderer.
        /// </summary>
        public class Factory : PlaceholderFactory<Renderer, RendererView>
        {
        }
    }
}
