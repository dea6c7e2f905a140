// Stand-in of the game engine's canvas and text layout types (Canvas, CanvasGroup, CanvasRenderer,
// Font, TextGenerator and their enums): keeps the values set on them and draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases willRenderCanvases;

        static bool s_Rendering;
        static readonly List<Canvas> s_Enabled = new List<Canvas>();

        /// <summary>Once a canvas is enabled, willRenderCanvases is raised every frame, as before a render,
        /// after the enabled root overlay canvases are laid over the screen.</summary>
        internal override void CallMessage(string message)
        {
            if (message == "OnDisable") s_Enabled.Remove(this);
            if (message != "OnEnable") return;
            s_Enabled.Add(this);
            if (s_Rendering) return;
            s_Rendering = true;
            PlayerLoop.AddPending(() =>
            {
                foreach (var canvas in s_Enabled.ToArray()) canvas.FitScreen();
                willRenderCanvases?.Invoke();
                return false;
            });
        }

        // The engine drives a root (no canvas above) screen-space overlay canvas's rect: the screen's
        // size over its scale factor, centred on the screen, scaled by that factor (a world point is
        // then a screen point).
        void FitScreen()
        {
            if (renderMode != RenderMode.ScreenSpaceOverlay || transform.parent?.GetComponentInParent<Canvas>() != null
                || !(transform is RectTransform rect)) return;
            var screen = new Vector2(Screen.width, Screen.height);
            if (rect.sizeDelta != screen / scaleFactor) rect.sizeDelta = screen / scaleFactor;
            if (rect.anchoredPosition != screen / 2) rect.anchoredPosition = screen / 2;
            if (rect.localScale != Vector3.one * scaleFactor) rect.localScale = Vector3.one * scaleFactor;
        }

        // Serialized, as the engine's: a copy of a prefab has the prefab's render mode.
        [field: SerializeField] public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;

        public Canvas rootCanvas
        {
            get
            {
                var canvas = this;
                var parent = transform.parent;
                while (parent != null)
                {
                    var above = parent.GetComponentInParent<Canvas>();
                    if (above == null) break;
                    canvas = above;
                    parent = above.transform.parent;
                }
                return canvas;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;
        readonly List<Material> m_Materials = new List<Material>();

        public bool cull { get; set; }
        public int materialCount
        {
            get => m_Materials.Count;
            set { while (m_Materials.Count < value) m_Materials.Add(null); if (m_Materials.Count > value) m_Materials.RemoveRange(value, m_Materials.Count - value); }
        }

        public Texture texture { get; private set; }

        public void SetColor(Color color) { m_Color = color; }
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) { m_Color.a = alpha; }
        public float GetAlpha() => m_Color.a;
        public void SetMaterial(Material material, int index) { m_Materials[index] = material; }
        public Material GetMaterial(int index) => m_Materials[index];
        public void SetTexture(Texture texture) { this.texture = texture; }
        public void Clear() { m_Materials.Clear(); texture = null; }
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        public Material material { get; set; }
        public int fontSize { get; set; }
        /// <summary>
        /// Always true in this stub, whereas Unity's reports whether the font was imported as a
        /// dynamic font.
        /// </summary>
        public bool dynamic => true;
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
    }

    /// <summary>Lays no glyphs out: no font is rasterised here, so the vertex list stays empty.</summary>
    public sealed class TextGenerator
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();

        public TextGenerator() { }
        public TextGenerator(int initialCapacity) { m_Verts.Capacity = initialCapacity * 4; }

        public IList<UIVertex> verts => m_Verts;

        public void Invalidate() { m_Verts.Clear(); }

        public bool Populate(string str, TextGenerationSettings settings)
        {
            m_Verts.Clear();
            return true;
        }

        /// <summary>
        /// Estimates width as characters × font size × 0.6 instead of measuring glyphs as Unity
        /// does. For example, "abc" at size 14 gives 3 × 14 × 0.6 = 25.2, and a null string gives
        /// 0.
        /// </summary>
        public float GetPreferredWidth(string str, TextGenerationSettings settings) => (str?.Length ?? 0) * settings.fontSize * 0.6f;

        /// <summary>
        /// Ignores the string, its line breaks and the wrap extents, unlike Unity, so the result is
        /// always one line's height. For example, size 14 with line spacing 1 gives 14 × 1 × 1.2 =
        /// 16.8 for any text.
        /// </summary>
        public float GetPreferredHeight(string str, TextGenerationSettings settings) => settings.fontSize * settings.lineSpacing * 1.2f;
    }

    public struct DrivenRectTransformTracker
    {
        List<RectTransform> m_Tracked;

        public void Add(Object driver, RectTransform rectTransform, DrivenTransformProperties drivenProperties)
        {
            (m_Tracked ?? (m_Tracked = new List<RectTransform>())).Add(rectTransform);
        }

        public void Clear() { m_Tracked?.Clear(); }
    }

    [Flags]
    public enum DrivenTransformProperties
    {
        None = 0,
        AnchoredPositionX = 2,
        AnchoredPositionY = 4,
        AnchorMinX = 256,
        AnchorMinY = 512,
        AnchorMaxX = 1024,
        AnchorMaxY = 2048,
        SizeDeltaX = 4096,
        SizeDeltaY = 8192,
        PivotX = 16384,
        PivotY = 32768,
    }
}
