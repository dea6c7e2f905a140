using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using Zenject;

namespace ModestTree.Dalrelor
{
    [AddComponentMenu("MGUI/Text", 10)]
    public class MgText
        : MgMaskableGraphic
    {
        [SerializeField]
        bool _setTransformWidth = false;
        [SerializeField]
        bool _setTransformHeight = false;

        DrivenRectTransformTracker _tracker = new DrivenRectTransformTracker();

        // We use this flag instead of Unregistering/Registering the callback to avoid allocation.
        [System.NonSerialized]
        protected bool _disableFontTextureRebuiltCallback;

        TextGenerator _textCache;
        TextGenerator _textCacheForLayout;
        [SerializeField]
        MgFontData _fontData = MgFontData.defaultFontData;

#if UNITY_EDITOR
        protected override void Reset()
        {
            _fontData = MgFontData.defaultFontData;
            _fontData.font = Resources.FindObjectsOfTypeAll<Font>()[0];
            _text = "New Text";
            raycastTarget = false;
            _setTransformHeight = true;
            _setTransformWidth = true;
            ApplyAddComponentMenuItem();
        }
#endif

        protected MgText()
        {
            useLegacyMeshGeneration = false;
        }

        // We use a different input field for the editor (multiline)
        // As we don't want to show the standard overflow arrows when LanleTra text is chosen
        [TextArea(3, 10)][SerializeField] protected string _text = string.Empty;
        readonly UIVertex[] _tempVerts = new UIVertex[4];

        public bool SetTransformHeight
        {
            get
            {
                return _setTransformHeight;
            }
            set
            {
                _setTransformHeight = value;
            }
        }

        public bool SetTransformWidth
        {
            get
            {
                return _setTransformWidth;
            }
            set
            {
                _setTransformWidth = value;
            }
        }

        public TextGenerator cachedTextGenerator
        {
            get { return _textCache ?? (_textCache = _text.Length != 0 ? new TextGenerator(_text.Length) : new TextGenerator()); }
        }

        public TextGenerator cachedTextGeneratorForLayout
        {
            get { return _textCacheForLayout ?? (_textCacheForLayout = new TextGenerator()); }
        }

        public override Texture mainTexture
        {
            get
            {
                if (font != null && font.material != null && font.material.mainTexture != null)
                    return font.material.mainTexture;

                if (_material != null)
                    return _material.mainTexture;

                return base.mainTexture;
            }
        }

        public override void Rebuild(MgCanvasUpdate update)
        {
            base.Rebuild(update);

            switch (update)
            {
                case MgCanvasUpdate.Prelayout:

                    _tracker.Clear();
                    break;

                case MgCanvasUpdate.LayoutTopDownVertical:

                    if (IsActive && _setTransformHeight)
                    {
                        _tracker.Add(this, RectTransform, DrivenTransformProperties.SizeDeltaY);
                        RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, TextPreferredHeight);
                    }

                    break;

                // Intentionally does the same thing, just to add case handling
                case MgCanvasUpdate.LayoutLeftRightHorizontal:
                case MgCanvasUpdate.LayoutRightLeftHorizontal:

                    if (IsActive && _setTransformWidth)
                    {
                        _tracker.Add(this, RectTransform, DrivenTransformProperties.SizeDeltaX);
                        RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, TextPreferredWidth);
                    }

                    break;
            }
        }

        public void FontTextureChanged()
        {
            // Only invoke if we are not destroyed.
            if (!this)
            {
                MgFontUpdateTracker.UntrackText(this);
                return;
            }

            if (_disableFontTextureRebuiltCallback)
                return;

            cachedTextGenerator.Invalidate();

            if (!IsActive)
                return;

            // this is a bit hacky, but it is currently the
            // cleanest solution....
            // if we detect the font texture has changed and are in a rebuild loop
            // we just regenerate the verts for the new UV's
            if (MgCanvasUpdateRegistry.IsRebuildingGraphics() || MgCanvasUpdateRegistry.IsRebuildingLayout())
                UpdateGeometry();
            else
                SetAllDirty();
        }

        public Font font
        {
            get
            {
                return _fontData.font;
            }
            set
            {
                if (_fontData.font == value)
                    return;

                MgFontUpdateTracker.UntrackText(this);

                _fontData.font = value;

                MgFontUpdateTracker.TrackText(this);

                SetAllDirty();
            }
        }

        /// <summary>
        /// Text that's used to display the content. Given value is automatically parsed for whitespaces, tabs and new
        /// lines, see Unicode (Chapter 5.8).
        /// </summary>
        public virtual string text
        {
            get
            {
                return _text;
            }
            set
            {
                var newText = string.IsNullOrEmpty(value) ? string.Empty : value;

                if (_text != newText)
                {
                    _text = newText;
                    SetVerticesDirty();
                    SetLayoutDirty();
                }
            }
        }


        public bool supportRichText
        {
            get
            {
                return _fontData.richText;
            }
            set
            {
                if (_fontData.richText == value)
                    return;

                _fontData.richText = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public bool resizeTextForBestFit
        {
            get
            {
                return _fontData.bestFit;
            }
            set
            {
                if (_fontData.bestFit == value)
                    return;

                _fontData.bestFit = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public int resizeTextMinSize
        {
            get
            {
                return _fontData.minSize;
            }
            set
            {
                if (_fontData.minSize == value)
                    return;

                _fontData.minSize = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public int resizeTextMaxSize
        {
            get
            {
                return _fontData.maxSize;
            }
            set
            {
                if (_fontData.maxSize == value)
                    return;

                _fontData.maxSize = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public TextAnchor alignment
        {
            get
            {
                return _fontData.alignment;
            }
            set
            {
                if (_fontData.alignment == value)
                    return;

                _fontData.alignment = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public int fontSize
        {
            get
            {
                return _fontData.fontSize;
            }
            set
            {
                if (_fontData.fontSize == value)
                    return;

                _fontData.fontSize = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public HorizontalWrapMode horizontalOverflow
        {
            get
            {
                return _fontData.horizontalOverflow;
            }
            set
            {
                if (_fontData.horizontalOverflow == value)
                    return;

                _fontData.horizontalOverflow = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public VerticalWrapMode verticalOverflow
        {
            get
            {
                return _fontData.verticalOverflow;
            }
            set
            {
                if (_fontData.verticalOverflow == value)
                    return;

                _fontData.verticalOverflow = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public float lineSpacing
        {
            get
            {
                return _fontData.lineSpacing;
            }
            set
            {
                if (_fontData.lineSpacing == value)
                    return;

                _fontData.lineSpacing = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public FontStyle fontStyle
        {
            get
            {
                return _fontData.fontStyle;
            }
            set
            {
                if (_fontData.fontStyle == value)
                    return;

                _fontData.fontStyle = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public float pixelsPerUnit
        {
            get
            {
                var localCanvas = canvas;

                if (!localCanvas)
                    return 1;

                // For dynamic fonts, ensure we use one pixel per pixel on the screen.
                if (!font || font.dynamic)
                    return localCanvas.scaleFactor;

                // For non-dynamic fonts, calculate pixels per unit based on specified font size relative to font object's own font size.
                if (_fontData.fontSize <= 0 || font.fontSize <= 0)
                    return 1;

                return font.fontSize / (float)_fontData.fontSize;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            cachedTextGenerator.Invalidate();
            MgFontUpdateTracker.TrackText(this);
        }

        protected override void OnDisable()
        {
            _tracker.Clear();
            MgFontUpdateTracker.UntrackText(this);

            base.OnDisable();
        }

        protected override void UpdateGeometry()
        {
            if (font != null)
                base.UpdateGeometry();
        }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            var settings = new TextGenerationSettings();

            settings.generationExtents = extents;

            if (font != null && font.dynamic)
            {
                settings.fontSize = _fontData.fontSize;
                settings.resizeTextMinSize = _fontData.minSize;
                settings.resizeTextMaxSize = _fontData.maxSize;
            }

            // Other settings
            settings.textAnchor = _fontData.alignment;
            settings.scaleFactor = pixelsPerUnit;
            settings.color = color;
            settings.font = font;
            settings.pivot = RectTransform.pivot;
            settings.richText = _fontData.richText;
            settings.lineSpacing = _fontData.lineSpacing;
            settings.fontStyle = _fontData.fontStyle;
            settings.resizeTextForBestFit = _fontData.bestFit;
            settings.updateBounds = false;
            settings.horizontalOverflow = _fontData.horizontalOverflow;
            settings.verticalOverflow = _fontData.verticalOverflow;

            return settings;
        }

        static public Vector2 GetTextAnchorPivot(TextAnchor anchor)
        {
            switch (anchor)
            {
                case TextAnchor.LowerLeft:
                    return new Vector2(0, 0);

                case TextAnchor.LowerCenter:
                    return new Vector2(0.5f, 0);

                case TextAnchor.LowerRight:
                    return new Vector2(1, 0);

                case TextAnchor.MiddleLeft:
                    return new Vector2(0, 0.5f);

                case TextAnchor.MiddleCenter:
                    return new Vector2(0.5f, 0.5f);

                case TextAnchor.MiddleRight:
                    return new Vector2(1, 0.5f);

                case TextAnchor.UpperLeft:
                    return new Vector2(0, 1);

                case TextAnchor.UpperCenter:
                    return new Vector2(0.5f, 1);

                case TextAnchor.UpperRight:
                    return new Vector2(1, 1);
            }

            return Vector2.zero;
        }

        protected override void OnPopulateMesh(MgVertexHelper toFill)
        {
            if (font == null)
                return;

            _disableFontTextureRebuiltCallback = true;

            Vector2 extents = RectTransform.rect.size;

            var settings = GetGenerationSettings(extents);
            cachedTextGenerator.Populate(text, settings);

            Rect drawRect = RectTransform.rect;

            var textAnchorPivot = GetTextAnchorPivot(_fontData.alignment);

            var verticesOffset = new Vector2();
            verticesOffset.x = drawRect.xMin + (textAnchorPivot.x == 1f ? drawRect.width : 0);
            verticesOffset.y = drawRect.yMin + (textAnchorPivot.y == 0f ? 0 : drawRect.height);

            Vector2 actualVerticesOffset = PixelAdjustPoint(verticesOffset) - verticesOffset;

            IList<UIVertex> verts = cachedTextGenerator.verts;

            // Last 4 verts are always a new line...
            float unitsPerPixel = 1 / pixelsPerUnit;

            int vertCount = verts.Count;

            toFill.Clear();

            if (actualVerticesOffset != Vector2.zero)
            {
                for (int i = 0; i < vertCount; i++)
                {
                    int tempVertsIndex = i & 3;
                    _tempVerts[tempVertsIndex] = verts[i];
                    _tempVerts[tempVertsIndex].position *= unitsPerPixel;
                    _tempVerts[tempVertsIndex].position.x += actualVerticesOffset.x;
                    _tempVerts[tempVertsIndex].position.y += actualVerticesOffset.y;

                    if (tempVertsIndex == 3)
                        toFill.AddUIVertexQuad(_tempVerts);
                }
            }
            else
            {
                for (int i = 0; i < vertCount; i++)
                {
                    int tempVertsIndex = i & 3;
                    _tempVerts[tempVertsIndex] = verts[i];
                    _tempVerts[tempVertsIndex].position *= unitsPerPixel;

                    if (tempVertsIndex == 3)
                        toFill.AddUIVertexQuad(_tempVerts);
                }
            }

            _disableFontTextureRebuiltCallback = false;
        }

        public float TextPreferredWidth
        {
            get { return PreferredWidthForGivenText(_text); }
        }

        public float TextPreferredHeight
        {
            get { return PreferredHeightForGivenText(_text); }
        }

        // The previous version of the method cast the preferred values to integers, which was a bug
        // Unfortunately I can't set flags inside the new font systems preferred value code to make
        // it not round..  it just always rounds
        // This method exists mainly to make it easier with mapping the old UnityEngine.UI calls to the
        // new Mgui calls
        public float PreferredWidthForGivenText(string text)
        {
            var settings = GetGenerationSettings(new Vector2());
            return cachedTextGeneratorForLayout.GetPreferredWidth(text, settings) / pixelsPerUnit;
        }

        public float PreferredHeightForGivenText(string text)
        {
            var settings = GetGenerationSettings(new Vector2(RectTransform.rect.size.x, 0));
            return cachedTextGeneratorForLayout.GetPreferredHeight(text, settings) / pixelsPerUnit;
        }
    }
}
