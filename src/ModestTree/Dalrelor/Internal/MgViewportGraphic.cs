/*
 * Renders a camera into a RenderTexture sized to this UI rect and draws that texture as a maskable
 * graphic. On every LateUpdate it works out the target size from the rect and can fit it to a
 * requested size by letterbox or envelope. It recreates the texture only when that size changes,
 * then points the camera at it and publishes the new size on ViewportSizeStream. With no camera,
 * the texture is cleared to a fixed error color instead. Helpers turn screen or viewport points
 * into camera rays and world points, and map world points back into normalized rect coordinates
 * without a camera.
 */
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor.Internal
{
    /// <summary>
    /// Unity adds a CanvasRenderer next to this component, and the Graphic base needs one to submit
    /// its mesh.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public class MgViewportGraphic : MaskableGraphic
    {
        /// <summary>
        /// The ViewportCamera setter keeps this camera's targetTexture in step with the current
        /// render texture.
        /// </summary>
        [SerializeField]
        Camera _camera = null;

        RenderTexture _renderTexture;
        /// <summary>
        /// _viewportSize is null until the first size update with a nonzero size; after that it
        /// keeps the last published size, even when a later zero size clears the texture.
        /// </summary>
        IntVector2? _viewportSize;
        Vector2? _requestedViewportSize;

        readonly Subject<IntVector2> _viewportSizeStream = new Subject<IntVector2>();
        /// <summary>
        /// Reused buffer for GetWorldCorners on each size update; WorldToViewportPoint allocates
        /// its own array instead.
        /// </summary>
        readonly Vector3[] _worldCorners = new Vector3[4];

        /// <summary>
        /// White vertex color leaves the render texture untinted, because Graphic multiplies the
        /// color into its output.
        /// </summary>
        protected MgViewportGraphic()
        {
            useLegacyMeshGeneration = false;
            color = Color.white;
        }

        /// <summary>
        /// Viewport imagery will be cropped if requested size exceeds parent size.
        /// </summary>
        public Vector2? RequestedViewportSize
        {
            get { return _requestedViewportSize; }
            set { _requestedViewportSize = value; }
        }

        /// <summary>
        /// Only read when RequestedViewportSize has a value; any value other than EnvelopeParent
        /// falls through to letterboxing.
        /// </summary>
        ViewportRenderTextureSizingMode _renderTextureSizingMode;
        public ViewportRenderTextureSizingMode RenderTextureSizingMode
        {
            get { return _renderTextureSizingMode; }
            set { _renderTextureSizingMode = value; }
        }

        /// <summary>
        /// Needs a camera, as does ViewportToRay; the ray comes straight from the assigned camera.
        /// </summary>
        public Ray ScreenToRay(Vector2 screenPoint)
        {
            return _camera.ScreenPointToRay(screenPoint);
        }

        public Ray ViewportToRay(Vector2 normalizedPoint)
        {
            return _camera.ViewportPointToRay(normalizedPoint);
        }

        // value - x/y are screen space coords, z is distance from screen plane
        public Vector3 ScreenToWorldPoint(Vector3 value)
        {
            // z is a distance along the ray from its origin, so for points away from the centre it
            // differs from depth along the camera's forward axis.
            return ScreenToRay(new Vector3(value.x, value.y)).GetPoint(value.z);
        }

        // value - x/y are viewport space coords (0-1), z is distance from viewport plane
        public Vector3 ViewportToWorldPoint(Vector3 value)
        {
            return ViewportToRay(new Vector3(value.x, value.y)).GetPoint(value.z);
        }

        public IntVector2 ViewportSize
        {
            get
            {
                // Computes the size on demand when it is read before any LateUpdate has run.
                if (!_viewportSize.HasValue)
                {
                    UpdateRenderTextureSizeIfChanged();
                }

                // If it is still unset, the rect had zero width or height, so no texture exists
                // and zero is returned.
                if (!_viewportSize.HasValue)
                {
                    Log.Warn("Cannot calculate proper viewport size, assuming zero");
                    return IntVector2.Zero;
                }

                return _viewportSize.Value;
            }
        }

        public UniRx.IObservableRx<IntVector2> ViewportSizeStream
        {
            get
            {
                return _viewportSizeStream;
            }
        }

        public Camera ViewportCamera
        {
            get
            {
                return _camera;
            }
            set
            {
                // Takes the previous camera off the texture before switching; this is skipped when
                // the same camera is assigned again.
                if (_camera != null && _camera != value && _renderTexture != null)
                {
                    _camera.targetTexture = null;
                }

                _camera = value;

                if (_camera == null)
                {
                    // With no camera, the existing texture is painted with the error color, so it
                    // does not keep showing the last rendered frame.
                    FillRenderTextureWithErrorColor();
                }
                else
                {
                    // If no texture exists yet this assigns null; the next size update creates the
                    // texture and assigns it to the camera.
                    _camera.targetTexture = _renderTexture;
                }
            }
        }

        public override Texture mainTexture
        {
            get
            {
                // Before a texture exists, this falls back to the material's texture and then to
                // Unity's white texture, so the graphic still draws.
                if (_renderTexture == null)
                {
                    if (material != null && material.mainTexture != null)
                    {
                        return material.mainTexture;
                    }

                    return s_WhiteTexture;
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

        public Color Color
        {
            get
            {
                return base.color;
            }
            set
            {
                base.color = value;
            }
        }

        public Canvas Canvas
        {
            get
            {
                return this.canvas;
            }
        }

        // Doesn't use camera so this functionality is available when no camera is assigned 
        public Vector2 WorldToViewportPoint(Vector3 worldPos)
        {
            // Works in the parent's local space, so no camera is needed. The result spans 0..1
            // over the rect, measured from its bottom-left corner. Example: width 200 with the
            // left edge at local x 300 maps local x 300, 400 and 500 to 0, 0.5 and 1.
            Vector3 localPoint = this.transform.parent.InverseTransformPoint(worldPos);

            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[0]
            // and corners[2] are opposite corners.
            var corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);

            for (int i = 0; i < corners.Length; i++)
            {
                // The corners go through the same parent-local conversion as the point, so both
                // are in one space.
                corners[i] = this.transform.parent.InverseTransformPoint(corners[i]);
            }

            float width = corners[2].x - corners[0].x;
            float height = corners[2].y - corners[0].y;

            float x = localPoint.x - corners[0].x;
            float y = localPoint.y - corners[0].y;

            // A rect with zero width or height divides by zero and gives infinity or NaN.
            return new Vector2(x / width, y / height);
        }

        public static readonly Rect UvRect = new Rect(0f, 0f, 1f, 1f);

        /// <summary>
        /// Lets callers run the size check outside LateUpdate, for example right after a layout
        /// change.
        /// </summary>
        public void UpdateRenderTexture()
        {
            UpdateRenderTextureSizeIfChanged();
        }

        void UpdateRenderTextureSizeIfChanged()
        {
            IntVector2 parentSize;

            // Overlay canvases have no camera, and their world corners are already screen pixels,
            // so edge lengths give the pixel size. Example: a bottom edge 200.3 long gives width
            // 201, because the value is rounded up.
            if (canvas != null && canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                rectTransform.GetWorldCorners(_worldCorners);

                float height = (_worldCorners[1] - _worldCorners[0]).magnitude;
                float width = (_worldCorners[3] - _worldCorners[0]).magnitude;

                // Round up to avoid pixel mapping issues and ensure that the requested viewport size is fulfilled
                parentSize = new IntVector2(
                    Mathf.CeilToInt(width), Mathf.CeilToInt(height));
            }
            else
            {
                // Other render modes use Graphic's pixel-adjusted rect, rounded to the nearest
                // integer rather than up.
                parentSize = IntVector2.FromVector2Rounded(GetPixelAdjustedRect().size);
            }

            var viewportSize = parentSize;

            // The requested size is fitted to the parent by the chosen extension method and
            // rounded up, so it replaces the parent size as the texture size.
            if (_requestedViewportSize.HasValue)
            {
                switch (_renderTextureSizingMode)
                {
                    case ViewportRenderTextureSizingMode.EnvelopeParent:
                    {
                        viewportSize = IntVector2.FromVector2Ceil(_requestedViewportSize.Value.GetBestFitEnvelopeSize(new Vector2(parentSize.x, parentSize.y)));
                        break;
                    }
                    case ViewportRenderTextureSizingMode.Letterbox:
                    default:
                    {
                        viewportSize = IntVector2.FromVector2Ceil(_requestedViewportSize.Value.GetBestFitLetterboxSize(new Vector2(parentSize.x, parentSize.y)));
                        break;
                    }
                }
            }

            if (viewportSize.x <= 0 || viewportSize.y <= 0)
            {
                // If the parent size is zero then the viewport size will end up being zero
                // In that case, don't use the render texture because Unity doesn't like creating 0 sized textures
                ClearRenderTexture();
                // Returning here also skips the stream, so subscribers are not told about the zero
                // size.
                return;
            }

            // An unchanged size keeps the current texture, so frames with a steady size create
            // nothing.
            if (_renderTexture != null && _renderTexture.width == viewportSize.x && _renderTexture.height == viewportSize.y)
            {
                return;
            }

            ClearRenderTexture();

            // 24 is the depth buffer bit count, which gives the camera depth testing inside the
            // texture.
            _renderTexture = new RenderTexture(viewportSize.x, viewportSize.y, 24)
            {
                name = "MgViewportTexture",
            };
            // Clamp stops samples at the border from wrapping around to the opposite edge.
            _renderTexture.wrapMode = TextureWrapMode.Clamp;

            if (_camera == null)
            {
                FillRenderTextureWithErrorColor();
            }
            else
            {
                _camera.targetTexture = _renderTexture;
                // The aspect comes from the parent size, not the fitted texture size. Example: a
                // parent of 400x300 gives about 1.333 whatever shape the texture was fitted to.
                _camera.aspect = (float)parentSize.x / (float)parentSize.y;
            }

            // The size is recorded and published only after a new texture is made.
            _viewportSize = viewportSize;
            _viewportSizeStream.OnNext(viewportSize);
        }

        /// <summary>
        /// Makes the texture the active target, clears its color and depth to a fixed color, then
        /// restores the previously active target.
        /// </summary>
        void FillRenderTextureWithErrorColor()
        {
            var oldRenderTexture = RenderTexture.active;

            RenderTexture.active = _renderTexture;
            GL.Begin(GL.TRIANGLES);

            GL.Clear(true, true, new Color32(255, 105, 180, 255));

            GL.End();
            RenderTexture.active = oldRenderTexture;
        }

        /// <summary>
        /// Takes the texture off the camera before destroying it, so the camera is never left
        /// pointing at a destroyed target.
        /// </summary>
        void ClearRenderTexture()
        {
            if (_renderTexture != null)
            {
                if (_camera != null)
                {
                    _camera.targetTexture = null;
                }

                Destroy(_renderTexture);
                _renderTexture = null;
            }
        }

        /// <summary>
        /// Destroys the texture this component created before the base cleanup runs.
        /// </summary>
        protected override void OnDestroy()
        {
            ClearRenderTexture();
            base.OnDestroy();
        }

        /// <summary>
        /// Runs each frame after Update; marking the material dirty makes the graphic pick up the
        /// current texture from mainTexture.
        /// </summary>
        public void LateUpdate()
        {
            UpdateRenderTextureSizeIfChanged();
            SetMaterialDirty();
        }
    }
}
