// Stand-in of the game engine's UI graphics (Graphic, MaskableGraphic, Image, RawImage, Text):
// keeps the values set on them and draws nothing.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    /// <summary>Rebuilds the registered elements at once: nothing waits for a render pass here.</summary>
    public static class CanvasUpdateRegistry
    {
        public static bool RegisterCanvasElementForGraphicRebuild(ICanvasElement element)
        {
            if (element == null) return false;
            element.Rebuild(CanvasUpdate.PreRender);
            element.GraphicUpdateComplete();
            return true;
        }
    }

    // As in the engine, a graphic lives on a UI element (RectTransform).
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : EventSystems.UIBehaviour, ICanvasElement
    {
        static Material s_DefaultUI;
        protected static Texture2D s_WhiteTexture = null;

        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        RectTransform m_RectTransform;
        CanvasRenderer m_CanvasRenderer;
        Canvas m_Canvas;

        public static Material defaultGraphicMaterial => s_DefaultUI ?? (s_DefaultUI = new Material(Shader.Find("UI/Default")));

        public virtual Color color
        {
            get => m_Color;
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }

        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }

        protected bool useLegacyMeshGeneration { get; set; } = true;

        public RectTransform rectTransform => m_RectTransform ?? (m_RectTransform = GetComponent<RectTransform>());

        public Canvas canvas => m_Canvas != null ? m_Canvas : (m_Canvas = GetComponentInParent<Canvas>());

        public CanvasRenderer canvasRenderer => m_CanvasRenderer ?? (m_CanvasRenderer = GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>());

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); }
        }

        public virtual Material materialForRendering => material;

        /// <summary>
        /// Null in this stub, whereas Unity's Graphic falls back to a white texture.
        /// </summary>
        public virtual Texture mainTexture => null;

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        /// <summary>
        /// The three dirty methods have empty bodies here. Unity's versions queue the graphic for a
        /// layout or graphic rebuild and fire its dirty callbacks. So a changed color, sprite or
        /// text never leads to Rebuild in this stub.
        /// </summary>
        public virtual void SetLayoutDirty() { }

        public virtual void SetVerticesDirty() { }

        public virtual void SetMaterialDirty() { }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        /// <summary>
        /// The order the graphic is drawn in within its canvas (its place in the canvas hierarchy,
        /// depth first); -1 while it is not drawn (inactive, or outside any canvas).
        /// </summary>
        public int depth
        {
            get
            {
                if (!IsActive() || canvas == null)
                    return -1;
                var order = 0;
                return FindDrawOrder(canvas.transform, transform, ref order) ? order : -1;
            }
        }

        static bool FindDrawOrder(Transform node, Transform target, ref int order)
        {
            if (node == target)
                return true;
            if (node.TryGetComponent<Graphic>(out _))
                order++;
            for (var i = 0; i < node.childCount; i++)
            {
                if (FindDrawOrder(node.GetChild(i), target, ref order))
                    return true;
            }
            return false;
        }

        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            m_Canvas = null;
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
            if (update != CanvasUpdate.PreRender) return;
            UpdateGeometry();
            UpdateMaterial();
        }

        public virtual void LayoutComplete() { }

        public virtual void GraphicUpdateComplete() { }

        protected virtual void UpdateMaterial()
        {
            canvasRenderer.materialCount = 1;
            canvasRenderer.SetMaterial(materialForRendering, 0);
            canvasRenderer.SetTexture(mainTexture);
        }

        /// <summary>Fills the vertex helper from OnPopulateMesh; the mesh is kept, not drawn.</summary>
        protected virtual void UpdateGeometry()
        {
            using (var vh = new VertexHelper())
            {
                OnPopulateMesh(vh);
            }
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            var c = (Color32)color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default(Rect);

        /// <summary>
        /// Unity also asks each ICanvasRaycastFilter and CanvasGroup up the hierarchy before
        /// accepting a hit. This stub decides on the active and enabled state and raycastTarget
        /// alone.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => isActiveAndEnabled && raycastTarget;

        /// <summary>
        /// Sets the colour at once and ignores duration, ignoreTimeScale and useAlpha. Unity tweens
        /// toward the target over the duration and leaves the alpha alone when useAlpha is false.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            canvasRenderer.SetColor(targetColor);
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            canvasRenderer.SetAlpha(alpha);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField] bool m_Maskable = true;

        public bool maskable { get => m_Maskable; set => m_Maskable = value; }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type;
        [SerializeField] bool m_PreserveAspect;
        [SerializeField] float m_FillAmount = 1f;
        Sprite m_OverrideSprite;

        public Sprite sprite
        {
            get => m_Sprite;
            set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); }
        }

        public Type type { get => m_Type; set { m_Type = value; SetVerticesDirty(); } }

        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : sprite; set { m_OverrideSprite = value; SetAllDirty(); } }

        public bool preserveAspect { get => m_PreserveAspect; set { m_PreserveAspect = value; SetVerticesDirty(); } }

        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;

        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }

        public bool fillCenter { get; set; } = true;

        public float pixelsPerUnit => sprite != null ? sprite.pixelsPerUnit / 100f : 1f;

        /// <summary>
        /// Reads sprite rather than overrideSprite and gives null without one. Unity uses the
        /// override sprite and, lacking any sprite, the material's texture or a white texture.
        /// </summary>
        public override Texture mainTexture => sprite != null ? sprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => m_Texture;
            set { if (m_Texture == value) return; m_Texture = value; SetMaterialDirty(); }
        }

        public Rect uvRect { get => m_UVRect; set { m_UVRect = value; SetVerticesDirty(); } }

        public override Texture mainTexture => m_Texture;
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] Font m_Font;
        [SerializeField] int m_FontSize = 14;
        [SerializeField] FontStyle m_FontStyle;
        [SerializeField] TextAnchor m_Alignment;
        [SerializeField] HorizontalWrapMode m_HorizontalOverflow;
        [SerializeField] VerticalWrapMode m_VerticalOverflow;
        [SerializeField] float m_LineSpacing = 1f;
        [SerializeField] bool m_ResizeTextForBestFit;
        [SerializeField] int m_ResizeTextMinSize = 10;
        [SerializeField] int m_ResizeTextMaxSize = 40;

        public virtual string text
        {
            get => m_Text;
            set
            {
                value = value ?? string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public Font font { get => m_Font; set { m_Font = value; SetAllDirty(); } }
        public int fontSize { get => m_FontSize; set { m_FontSize = value; SetVerticesDirty(); } }
        public FontStyle fontStyle { get => m_FontStyle; set { m_FontStyle = value; SetVerticesDirty(); } }
        public TextAnchor alignment { get => m_Alignment; set { m_Alignment = value; SetVerticesDirty(); } }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set { m_HorizontalOverflow = value; SetVerticesDirty(); } }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set { m_VerticalOverflow = value; SetVerticesDirty(); } }
        public float lineSpacing { get => m_LineSpacing; set { m_LineSpacing = value; SetVerticesDirty(); } }
        public int resizeTextMinSize { get => m_ResizeTextMinSize; set { m_ResizeTextMinSize = value; SetVerticesDirty(); } }
        public int resizeTextMaxSize { get => m_ResizeTextMaxSize; set { m_ResizeTextMaxSize = value; SetVerticesDirty(); } }
        public bool resizeTextForBestFit { get => m_ResizeTextForBestFit; set { m_ResizeTextForBestFit = value; SetVerticesDirty(); } }

        [SerializeField] bool m_RichText = true;
        readonly TextGenerator m_LayoutGenerator = new TextGenerator();

        public bool supportRichText { get => m_RichText; set { m_RichText = value; SetVerticesDirty(); } }
        /// <summary>
        /// Fixed at 1, whereas Unity's Text derives it from the canvas scale factor and, for a
        /// dynamic font, the font's size.
        /// </summary>
        public float pixelsPerUnit => 1f;
        public TextGenerator cachedTextGeneratorForLayout => m_LayoutGenerator;
        public virtual float preferredWidth => m_LayoutGenerator.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero));
        public virtual float preferredHeight => m_LayoutGenerator.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(rectTransform != null ? rectTransform.rect.width : 0f, 0f)));

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings
            {
                font = font, color = color, fontSize = fontSize, lineSpacing = lineSpacing, richText = supportRichText,
                scaleFactor = 1f, fontStyle = fontStyle, textAnchor = alignment, resizeTextForBestFit = resizeTextForBestFit,
                resizeTextMinSize = resizeTextMinSize, resizeTextMaxSize = resizeTextMaxSize,
                verticalOverflow = verticalOverflow, horizontalOverflow = horizontalOverflow, generationExtents = extents,
            };
        }

        public override Texture mainTexture => font != null ? font.material?.mainTexture : null;
    }
}
