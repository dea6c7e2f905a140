/*
 * Renders object outlines in two steps. RenderStencil draws only the given objects into a texture
 * through a hidden camera that copies a reference camera. RenderFinal then blits a source image
 * through the highlight shader's material, using that texture, the outline width and the colours.
 * Initialize runs on injection, checks platform support, and creates the hidden camera and
 * material only when the platform passes. When unsupported, both render methods return without
 * drawing. Dispose destroys the camera's GameObject and the material.
 */
using System;
using ModestTree;
using UnityEngine;
using System.Collections.Generic;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    // Lifted from MgGizmo
    public class HighLighter : IDisposable
    {
        readonly IInstantiator _gameObjectInstantiator;
        readonly Settings _settings;

        Camera _shaderCamera;
        bool _isSupported;
        Material _compMaterial;
        /// <summary>
        /// Objects are moved onto this layer for the duration of a stencil render, so the culling
        /// mask draws them alone. Anything already on layer 22 is drawn as well.
        /// </summary>
        int _tempLayer = 22;
        /// <summary>
        /// Holds the original layers of the non-null objects, in list order, for restoring after
        /// the render.
        /// </summary>
        List<int> _restoreLayers;

        [Inject]
        public HighLighter(
            IInstantiator gameObjectInstantiator,
            Settings settings)
        {
            _settings = settings;
            _gameObjectInstantiator = gameObjectInstantiator;
        }

        public bool IsSupported
        {
            get
            {
                return _isSupported;
            }
        }

        /// <summary>
        /// Runs after constructor injection, so _settings is already set when the shader is
        /// validated.
        /// </summary>
        [Inject]
        public void Initialize()
        {
            string errorMsg;

            if (ValidateConfig(out errorMsg))
            {
                _isSupported = true;

                // The camera is disabled so it renders only on explicit Render calls. DontSave
                // keeps its object out of saved scenes.
                _shaderCamera = _gameObjectInstantiator.CreateEmptyGameObject("HighlightingCamera").AddComponent<Camera>();
                _shaderCamera.enabled = false;
                _shaderCamera.gameObject.hideFlags = HideFlags.DontSave;

                _compMaterial = new Material(_settings.HighlightShader);
                _compMaterial.hideFlags = HideFlags.DontSave;
            }
            else
            {
                _isSupported = false;
                Log.Warn("Failed to initialize ViewportObjectHighlighter: {0}", errorMsg);
            }

            // The list is created on both branches, although only the supported path uses it.
            _restoreLayers = new List<int>();
        }

        public void Dispose()
        {
            if (_shaderCamera != null)
            {
                UnityEngine.Object.DestroyImmediate(_shaderCamera.gameObject);
            }

            if (_compMaterial != null)
            {
                UnityEngine.Object.DestroyImmediate(_compMaterial);
            }
        }

        bool ValidateConfig(out string errorMsg)
        {
            // The checks run in order, and the first one that fails supplies the message.
            if (!SystemInfo.supportsImageEffects)
            {
                errorMsg = "HighlightingSystem : Image effects is not supported on this platform! Disabling.";
                return false;
            }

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

        public void RenderStencil(Camera refCamera, List<GameObject> objects, RenderTexture outputTexture)
        {
            if (!_isSupported)
            {
                return;
            }

            _shaderCamera.CopyFrom(refCamera);

            // 1 << 22 equals 4194304, a mask containing only the temporary layer.
            int tempLayerMask = 1 << _tempLayer;
            _shaderCamera.cullingMask = tempLayerMask;
            _shaderCamera.rect = new Rect(0, 0, 1, 1);
            _shaderCamera.renderingPath = RenderingPath.VertexLit;
            _shaderCamera.allowHDR = false;
            _shaderCamera.useOcclusionCulling = false;
            _shaderCamera.backgroundColor = new Color(0, 0, 0, 0);
            // Clearing to transparent black leaves alpha at 0 wherever none of the objects cover
            // the stencil.
            _shaderCamera.clearFlags = CameraClearFlags.SolidColor;
            _shaderCamera.targetTexture = outputTexture;

            _restoreLayers.Clear();
            // Null entries are skipped both when saving and when restoring, which keeps
            // restoreIndex aligned. For [A, null, B], A is restored from index 0 and B from index
            // 1.
            foreach (var gameObject in objects)
            {
                if (gameObject != null)
                {
                    _restoreLayers.Add(gameObject.layer);
                    gameObject.layer = _tempLayer;
                }
            }

            _shaderCamera.Render();

            var restoreIndex = 0;
            for (var i = 0; i < objects.Count; i++)
            {
                if (objects[i] != null)
                {
                    objects[i].layer = _restoreLayers[restoreIndex++];
                }
            }
        }

        public void RenderFinal(RenderTexture sourceTex, RenderTexture destinationTex,
            RenderTexture stencilTex, Color outlineColor, Color fillColor)
        {
            Assert.IsNotNull(stencilTex);

            // When unsupported, destinationTex is left unwritten.
            if (!_isSupported)
            {
                return;
            }

            // Converts the outline width in pixels to texture coordinates. A width of 2 on a
            // 1920x1080 stencil gives about (0.00104, 0.00185).
            var outlineStep = new Vector2(_settings.OutlineWidth / stencilTex.width,
                _settings.OutlineWidth / stencilTex.height);

            // The division is integer division, done before the cast. 1920/1080 gives 1 and
            // 1080/1920 gives 0, raised to 1, so a 1920x1080 stencil gets (1, 1), while a
            // 2048x1024 stencil gets (2, 1).
            var textureCorrection = new Vector2(
                Mathf.Max((float)(stencilTex.width / stencilTex.height), 1.0f),
                Mathf.Max((float)(stencilTex.height / stencilTex.width), 1.0f));

            _compMaterial.SetVector("_StencilStep", outlineStep);
            _compMaterial.SetTexture("_StencilTex", stencilTex);
            _compMaterial.SetColor("_OutlineColor", outlineColor);
            _compMaterial.SetColor("_HighlightColor", fillColor);
            _compMaterial.SetVector("_HighlightCorrection", textureCorrection);

            Graphics.Blit(sourceTex, destinationTex, _compMaterial);
        }

        [Serializable]
        public class Settings
        {
            public Shader HighlightShader;
            /// <summary>
            /// Outline width in pixels, used in the UV step above.
            /// </summary>
            public float OutlineWidth = 2f;
        }
    }
}
