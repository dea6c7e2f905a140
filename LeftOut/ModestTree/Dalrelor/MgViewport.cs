/*
 * Shows a camera's output inside the UI as a textured quad, and passes pointer raycasts through
 * that quad into the camera's scene. Each LateUpdate measures the pixel-adjusted rect and, when
 * the rounded size changes, replaces the RenderTexture, points the camera at it and pushes the new
 * size to ViewportSizeStream. Assigning a different camera moves the texture from the old camera
 * to the new one. The coordinate helpers project viewport or screen points through the camera, and
 * WorldToViewportPoint maps a point on the panel to normalized 0..1 coordinates. Raycast hands
 * those coordinates to the camera's own ISubRaycaster.
 */
using ModestTree.Util;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Dalrelor
{
    [AddComponentMenu("MGUI/Viewport", 12)]
    public class MgViewport : MgMaskableGraphic, ISubRaycaster
    {
        /// <summary>
        /// Covers the whole texture, so the full camera image is stretched across the rect in
        /// OnPopulateMesh.
        /// </summary>
        static public readonly Rect UvRect = new Rect(0, 0, 1, 1);

        [SerializeField]
        Camera _camera;

        RenderTexture _renderTexture;
        /// <summary>
        /// Stays null until a texture with positive width and height has been created. It is not
        /// reset when the texture is later cleared.
        /// </summary>
        IntVector2? _viewportSize;

        /// <summary>
        /// Emits only when a new texture is created with a changed size, including the first
        /// creation.
        /// </summary>
        readonly Subject<IntVector2> _viewportSizeStream = new Subject<IntVector2>();

        protected MgViewport()
        {
            useLegacyMeshGeneration = false;
        }

        public Ray ScreenToRay(Vector2 screenPoint)
        {
            return _camera.ScreenPointToRay(screenPoint);
        }

        public Ray ViewportToRay(Vector2 normalizedPoint)
        {
            return _camera.ViewportPointToRay(normalizedPoint);
        }

        // Projects { screenPoint.x, screenPoint.y } to world space at distance 'screenPoint.z'
        public Vector3 ScreenToWorldPoint(Vector3 value)
        {
            // The point lies 'z' units along the ray itself. Off-centre this differs from Unity's
            // Camera.ScreenToWorldPoint, which measures z along the camera's forward axis.
            return ScreenToRay(new Vector2(value.x, value.y)).GetPoint(value.z);
        }

        // Projects { screenPoint.x, screenPoint.y } to world space at distance 'screenPoint.z'
        public Vector3 ViewportToWorldPoint(Vector3 value)
        {
            return ViewportToRay(new Vector2(value.x, value.y)).GetPoint(value.z);
        }

        public IntVector2 ViewportSize
        {
            get
            {
                // Lazily measures the rect when the size is read before the first LateUpdate.
                if (!_viewportSize.HasValue)
                {
                    UpdateRenderTextureSizeIfChanged();
                }

                // Still null when the rect has no positive size, because
                // UpdateRenderTextureSizeIfChanged then returns before caching anything.
                if (!_viewportSize.HasValue)
                {
                    Log.Warn("Cannot calculate proper viewport size, assuming zero");
                    return IntVector2.Zero;
                }

                return _viewportSize.Value;
            }
        }

        public IObservableRx<IntVector2> ViewportSizeStream
        {
            get
            {
                return _viewportSizeStream;
            }
        }

        public Camera ViewportCamera
        {
            set
            {
                // The old camera loses its target only if it still renders into this viewport's
                // texture, so a target set elsewhere is left alone.
                if (_camera != null && _camera != value && _camera.targetTexture == _renderTexture)
                {
                    _camera.targetTexture = null;
                }

                _camera = value;

                if (_camera == null)
                {
                    // Without a camera the texture, if any, is filled with a fixed color instead
                    // of showing stale output.
                    FillRenderTextureWithErrorColor();
                    return;
                }
                _camera.targetTexture = _renderTexture;
                if (_renderTexture != null)
                {
                    // Keeps the projection from stretching. Example: a 400x200 texture gives
                    // aspect 2.
                    _camera.aspect = ((float)_renderTexture.width) / _renderTexture.height;
                }
            }
            get
            {
                return _camera;
            }
        }

        // Required by UnityEngine.UI.Graphic
        public override Texture mainTexture
        {
            get
            {
                // With no texture yet, the material's texture or the shared white texture is drawn
                // instead.
                if (_renderTexture == null)
                {
                    if (material != null && material.mainTexture != null)
                    {
                        return material.mainTexture;
                    }

                    return MgGraphic.s_WhiteTexture;
                }

                return _renderTexture;
            }
        }

        public RenderTexture RenderTexture
        {
            get
            {
                return _renderTexture;
            }
        }

        public void Raycast(
            Vector2 viewportPos, Vector3? worldPos,
            MgRaycastCanvasContext canvasContext,
            MgRaycastCameraContext cameraContext,
            MgRaycastHit parentHit, List<MgRaycastHit> buffer)
        {
            if (_camera == null)
            {
                return;
            }

            // Only the camera's own ISubRaycaster (for example an MgCameraRaycaster on it) is
            // used. The viewport position is passed on unchanged, so it must already be normalized
            // to this rect.
            var subRaycaster = _camera.GetComponent<ISubRaycaster>();

            if (subRaycaster != null)
            {
                using (ProfileBlock.Start("Raycasting camera '{0}'", _camera.name))
                {
                    subRaycaster.Raycast(viewportPos, worldPos, canvasContext, cameraContext, parentHit, buffer);
                }
            }
        }

        /// <summary>
        /// Works in the parent's local space, so it relies on the transform having a parent.
        /// </summary>
        public Vector2 WorldToViewportPoint(Vector3 worldPos)
        {
            // Get the local position of a vertex, so this works when MgViewport is on a world canvas
            // at any depth
            var localPosInParent = transform.parent.InverseTransformPoint(worldPos);

            // Find the viewport size
            var corners = new Vector3[4];
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[0]
            // and corners[2] span the rect.
            RectTransform.GetWorldCorners(corners);

            // Get the corners in local space
            for (int i = 0; i < corners.Length; i++)
            {
                corners[i] = transform.parent.InverseTransformPoint(corners[i]);
            }

            // The viewport width and height
            float viewportWidth = corners[2].x - corners[0].x;
            // Both sizes are measured in the parent's space, the same space as localPosInParent.
            float viewportHeight = corners[2].y - corners[0].y;

            // The position of the vertex in the new local frame
            float newLocalPosX = localPosInParent.x - corners[0].x;
            // Example: a 200-wide panel with its left edge at x = -100, point at x = 50 gives
            // (50 + 100) / 200 = 0.75.
            float newLocalPosY = localPosInParent.y - corners[0].y;

            // Return the normalized viewport coordinates
            return new Vector2(newLocalPosX / viewportWidth, newLocalPosY / viewportHeight);
        }

        void UpdateRenderTextureSizeIfChanged()
        {
            // Example: a 199.6 x 100.4 rect rounds to a 200 x 100 texture.
            var rectToUse = GetPixelAdjustedRect();

            var newViewportSize = new IntVector2(
                Mathf.RoundToInt(rectToUse.width), Mathf.RoundToInt(rectToUse.height));

            // A collapsed or hidden rect frees the texture rather than allocating a zero-sized
            // one.
            if (newViewportSize.x <= 0 || newViewportSize.y <= 0)
            {
                ClearRenderTexture();
                return;
            }

            // Unchanged size keeps the existing texture, so this per-frame check is cheap.
            if (_renderTexture != null
                && _renderTexture.width == newViewportSize.x
                && _renderTexture.height == newViewportSize.y)
            {
                return;
            }

            // Detaches and releases the old texture before the new one replaces the reference.
            ClearRenderTexture();

            // Uses a 24-bit depth buffer so the camera can depth-test its scene. Clamp stops edge
            // pixels from wrapping.
            _renderTexture = new RenderTexture(
                newViewportSize.x, newViewportSize.y, 24);
            _renderTexture.wrapMode = TextureWrapMode.Clamp;

            // With no camera, the new texture is filled with the fixed color.
            if (_camera == null)
            {
                FillRenderTextureWithErrorColor();
            }
            else
            {
                _camera.targetTexture = _renderTexture;
                _camera.aspect = ((float)newViewportSize.x) / newViewportSize.y;
            }

            // The size is cached and published only after the texture and camera agree on it.
            _viewportSize = newViewportSize;

            _viewportSizeStream.OnNext(newViewportSize);
        }

        void FillRenderTextureWithErrorColor()
        {
            // http://stackoverflow.com/questions/4961355/how-to-programmatically-clear-unity-render-textures
            var previouslyActiveTexture = RenderTexture.active;

            // GL.Clear acts on the active render target, so this texture is made active briefly
            // and the previous target is restored afterwards.
            RenderTexture.active = _renderTexture;

            GL.Begin(GL.TRIANGLES);
            GL.Clear(true, true, new Color32(255, 105, 180, 255));
            GL.End();

            RenderTexture.active = previouslyActiveTexture;
        }

        void ClearRenderTexture()
        {
            if (_renderTexture != null)
            {
                // The camera is detached first so it is never left targeting a released texture.
                if (_camera != null)
                {
                    _camera.targetTexture = null;
                }
                _renderTexture.Release();
                _renderTexture = null;
            }
        }

        // Note: We're using late update here in order to allow users to resize the viewport
        // (using the anchors for example) and have them automatically resize to match the viewport size
        public void LateUpdate()
        {
            // Running after Update lets anchor or layout changes made this frame be measured.
            // SetMaterialDirty then makes the graphic pick up a replaced mainTexture.
            UpdateRenderTextureSizeIfChanged();
            SetMaterialDirty();
        }

        protected override void OnPopulateMesh(MgVertexHelper vh)
        {
            // Builds one quad from the pixel-adjusted rect, tinted by the graphic's color.
            var texture = mainTexture;
            vh.Clear();
            if (texture != null)
            {
                var r = GetPixelAdjustedRect();
                var v = new Vector4(r.x, r.y, r.x + r.width, r.y + r.height);

                Color32 color32 = color;
                // Vertices go bottom-left, top-left, top-right, bottom-right, matched to UV
                // corners so the image stays upright.
                vh.AddVert(new Vector3(v.x, v.y), color32, new Vector2(UvRect.xMin, UvRect.yMin));
                vh.AddVert(new Vector3(v.x, v.w), color32, new Vector2(UvRect.xMin, UvRect.yMax));
                vh.AddVert(new Vector3(v.z, v.w), color32, new Vector2(UvRect.xMax, UvRect.yMax));
                vh.AddVert(new Vector3(v.z, v.y), color32, new Vector2(UvRect.xMax, UvRect.yMin));

                // The two triangles 0-1-2 and 2-3-0 split the quad along its diagonal.
                vh.AddTriangle(0, 1, 2);
                vh.AddTriangle(2, 3, 0);
            }
        }
    }
}
