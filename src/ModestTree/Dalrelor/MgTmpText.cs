/*
 * Adapts a TextMeshPro UI text component to the IMgText control interface by mapping Unity UI
 * Text-style settings (TextAnchor alignment, wrap modes, best-fit sizing, FontStyle) onto their
 * TMP equivalents. Control plumbing such as events and the RectTransform is handed to an
 * MgControlImpl built in the constructor, and that object's disposables are flushed when the
 * component is destroyed. Size changes of the rect are republished as an observable stream. The
 * VerticalOverflow setter and SetText share a remembered overflow mode, so turning ellipsis off
 * brings back the mode last chosen through VerticalOverflow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using TMPro;
using UniRx;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MgTmpText : TextMeshProUGUI, IMgText, IMgControlBase
    {
        /// <summary>
        /// Two-way lookup between legacy TextAnchor values and TMP alignments; only the nine pairs
        /// added in the constructor convert, and any other value throws.
        /// </summary>
        readonly ValueMap<TextAnchor, TextAlignmentOptions> _alignmentsMap;
        /// <summary>
        /// Emits once per OnRectTransformDimensionsChange call, before the base class handles the
        /// change.
        /// </summary>
        readonly Subject _rectTransformDimensionsChanged = new Subject();

        [SerializeField]
        MgControlImpl _impl;

        /// <summary>
        /// Overflow mode restored by SetText with EllipsisMode.None; it starts as Overflow and only
        /// the VerticalOverflow setter changes it.
        /// </summary>
        TextOverflowModes _currentOverflowMode = TextOverflowModes.Overflow;

        public MgTmpText()
        {
            // The implementation object is built around this instance, so events and RectTransform
            // come from it.
            _impl = new MgControlImpl(this);

            _alignmentsMap = new ValueMap<TextAnchor, TextAlignmentOptions>()
            {
                { TextAnchor.LowerLeft, TextAlignmentOptions.BottomLeft },
                { TextAnchor.LowerCenter, TextAlignmentOptions.Bottom },
                { TextAnchor.LowerRight, TextAlignmentOptions.BottomRight },
                { TextAnchor.MiddleLeft, TextAlignmentOptions.Left },
                { TextAnchor.MiddleCenter, TextAlignmentOptions.Center },
                { TextAnchor.MiddleRight, TextAlignmentOptions.Right },
                { TextAnchor.UpperLeft, TextAlignmentOptions.TopLeft },
                { TextAnchor.UpperCenter, TextAlignmentOptions.Top },
                { TextAnchor.UpperRight, TextAlignmentOptions.TopRight },
            };
        }

        public IMgControlEvents Events
        {
            get { return _impl.Events; }
        }

        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        public bool ResizeTextForBestFit
        {
            get { return autoSizeTextContainer; }
            set { autoSizeTextContainer = value; }
        }

        public int ResizeTextMinSize
        {
            // TMP stores sizes as floats and the getters truncate them, so fontSizeMin 12.7 reads
            // back as 12.
            get { return (int)fontSizeMin; }
            set { fontSizeMin = value; }
        }

        public int ResizeTextMaxSize
        {
            get { return (int)fontSizeMax; }
            set { fontSizeMax = value; }
        }

        public Font Font
        {
            get { return font.sourceFontFile; }
            // Each set creates a new TMP font asset from the Font, and the getter returns the
            // source font file of whatever asset is current.
            set { font = TMP_FontAsset.CreateFontAsset(value); }
        }

        public int FontSize
        {
            get { return (int)fontSize; }
            set { fontSize = value; }
        }

        public FontStyle FontStyle
        {
            get
            {
                // Only Normal, Italic, Bold and Bold|Italic are handled; any other flag
                // combination, such as one that includes Underline, throws. The direct cast
                // depends on these members having the same numbers in both enums (Bold 1, Italic
                // 2, together 3).
                switch(fontStyle)
                {
                    case FontStyles.Normal:
                    case FontStyles.Italic:
                    case FontStyles.Bold:
                    {
                        return (FontStyle)fontStyle;
                    }
                    case FontStyles.Bold | FontStyles.Italic:
                    {
                        return FontStyle.BoldAndItalic;
                    }
                }

                throw Assert.CreateException("Unhandled font style");
            }
            set
            {
                if (value == FontStyle.BoldAndItalic)
                {
                    fontStyle = FontStyles.Bold | FontStyles.Italic;
                }

                fontStyle = (FontStyles)value;
            }
        }

        public float PreferredHeight
        {
            get { return GetPreferredHeight(); }
        }

        public float PreferredWidth
        {
            get { return GetPreferredWidth(); }
        }

        public float GetPreferredHeightForText(string text, float? width = null)
        {
            // With no width given, the current rect width is used, so the height reflects wrapping
            // at the control's present size.
            if (width == null)
            {
                width = rectTransform.rect.width;
            }

            return GetPreferredValues(text, width.Value, 0).y;
        }

        public float GetPreferredWidthForText(string text, float? height = null)
        {
            if (height == null)
            {
                height = 0f;
            }

            return GetPreferredValues(text, 0, height.Value).x;
        }

        public void SetText(string text, EllipsisMode ellipsisMode = EllipsisMode.HorizontalEnd)
        {
            // None restores the remembered mode; every other ellipsis mode maps to TMP's single
            // Ellipsis mode, so the variants behave the same here.
            if (ellipsisMode == EllipsisMode.None)
            {
                overflowMode = _currentOverflowMode;
            }
            else
            {
                overflowMode = TextOverflowModes.Ellipsis;
            }

            base.SetText(text);
        }

        public void SetTextWithEllipsis(string text)
        {
            // Unlike the VerticalOverflow setter, this leaves _currentOverflowMode alone, so a
            // later SetText with EllipsisMode.None undoes the ellipsis.
            overflowMode = TextOverflowModes.Ellipsis;
            base.SetText(text);
        }

        public IObservableRx<Unit> RectTransformDimensionsChanged
        {
            get { return _rectTransformDimensionsChanged; }
        }

        public bool SupportsRichText
        {
            get { return richText; }
            set { richText = value; }
        }

        public TextAnchor Alignment
        {
            get { return _alignmentsMap.Convert(alignment); }
            set { alignment = _alignmentsMap.Convert(value); }
        }

        public VerticalWrapMode VerticalOverflow
        {
            get
            {
                // Any mode other than Overflow, including Ellipsis set by SetText, reports as
                // Truncate.
                if (overflowMode == TextOverflowModes.Overflow)
                {
                    return VerticalWrapMode.Overflow;
                }

                return VerticalWrapMode.Truncate;
            }
            set
            {
                if (value == VerticalWrapMode.Truncate)
                {
                    overflowMode = TextOverflowModes.Truncate;
                }
                else
                {
                    overflowMode = TextOverflowModes.Overflow;
                }

                // Recorded here so SetText can return to this mode after an ellipsis call.
                _currentOverflowMode = overflowMode;
            }
        }

        public HorizontalWrapMode HorizontalOverflow
        {
            get
            {
                if (enableWordWrapping)
                {
                    return HorizontalWrapMode.Wrap;
                }

                return HorizontalWrapMode.Overflow;
            }
            set
            {
                // Any value other than Wrap, not only Overflow, turns word wrapping off.
                enableWordWrapping = (value == HorizontalWrapMode.Wrap);
            }
        }

        MgControlImpl IMgControlBase.Impl
        {
            get { return _impl; }
        }

        public Color Color
        {
            get { return this.color; }
            set { this.color = value; }
        }

        public Canvas Canvas
        {
            get { return canvas; }
        }

        public RectTransform RectTransform
        {
            get { return _impl.RectTransform; }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Flushed after the base teardown, so subscriptions held by the implementation are
            // released when the component goes away.
            _impl.FlushDisposables();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            // Subscribers are notified before the base class reacts to the new size.
            _rectTransformDimensionsChanged.OnNext(Unit.Default);
            base.OnRectTransformDimensionsChange();
        }

        // See IMgControlBase for docs
        string IMgElementBase.name
        {
            get { return name; }
            set  { name = value; }
        }

        // See IMgControlBase for docs
        GameObject IMgElementBase.gameObject
        {
            get { return gameObject; }
        }

        // See IMgControlBase for docs
        Transform IMgElementBase.transform
        {
            get { return transform; }
        }

        // See IMgControlBase for docs
        bool IMgElementBase.enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        /// <summary>
        /// List-backed map scanned in insertion order, returning the first match. Add together with
        /// IEnumerable lets the collection-initializer syntax in the constructor build it. A value
        /// absent on the side being searched throws.
        /// </summary>
        class ValueMap<T1, T2>
            : IEnumerable
            where T1 : Enum
        {
            readonly List<MapItem<T1, T2>> _items = new List<MapItem<T1, T2>>();

            public void Add(T1 value1, T2 value2)
            {
                _items.Add(new MapItem<T1, T2>() { Value1 = value1, Value2 = value2 });
            }

            public T2 Convert(T1 value)
            {
                foreach(var item in _items)
                {
                    // Compares through object Equals, so an enum key matches only a value of the
                    // same enum type and number.
                    if (item.Value1.Equals(value))
                    {
                        return item.Value2;
                    }
                }

                throw Assert.CreateException(
                    string.Format("Could not find value '{0}' to convert", value));
            }

            public T1 Convert(T2 value)
            {
                foreach(var item in _items)
                {
                    // Reverse lookup; if two keys shared one target value, the earlier key would
                    // win.
                    if (item.Value2.Equals(value))
                    {
                        return item.Value1;
                    }
                }

                throw Assert.CreateException(
                    string.Format("Could not find value '{0}' to convert", value));
            }

            /// <summary>
            /// Exists to satisfy collection-initializer syntax; it yields the raw MapItem entries.
            /// </summary>
            IEnumerator IEnumerable.GetEnumerator()
            {
                return _items.GetEnumerator();
            }
        }

        class MapItem<T1, T2>
        {
            public T1 Value1;
            public T2 Value2;
        }
    }
}
