/*
 * Implements a UI Text component that routes every assigned string through an ellipsis handler,
 * can size its RectTransform to its preferred width or height, and reports size changes on a
 * stream. Assigning text, or calling SetText or SetTextWithEllipsis, stores the raw string in
 * TextEllipsisHandler. UpdateText then writes the handler's result to base.text and, if
 * AutoSetWidth or AutoSetHeight is on, resizes the rect. Enabling the component or resizing its
 * rect runs UpdateVisuals, which reruns UpdateText so truncation matches the current size. While
 * the auto-size flags are on, a DrivenRectTransformTracker marks the matching size axes as driven
 * by this component.
 */
using ModestTree.Dalrelor.Internal;
using System;
using System.Text;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    [AddComponentMenu("MGUI/Mg Text", 10)]
    public class MgText : Text, IMgText, IMgControlBase
    {
        /// <summary>
        /// Fires from OnRectTransformDimensionsChange before the text is recomputed.
        /// </summary>
        private readonly Subject _rectTransformDimensionsChanged = new Subject();

        /// <summary>
        /// Holds the raw string and the ellipsis settings. base.text holds only the displayed,
        /// possibly truncated, result.
        /// </summary>
        private readonly TextEllipsisHandler _ellipsisHandler;
        /// <summary>
        /// Marks the sizeDelta axes that AutoSetWidth and AutoSetHeight control. It is rebuilt in
        /// OnEnable and cleared in OnDisable.
        /// </summary>
        private DrivenRectTransformTracker _tracker;
        /// <summary>
        /// Set by UpdateVisuals(true). It is cleared only after UpdateText has run while the
        /// component is active.
        /// </summary>
        private bool _isDirty;

        [SerializeField]
        private bool _autoSetWidth;

        [SerializeField]
        private bool _autoSetHeight;

        [SerializeField]
        private MgControlImpl _impl;

        protected MgText()
        {
            _impl = new MgControlImpl(this);
            _ellipsisHandler = new TextEllipsisHandler(this);
            useLegacyMeshGeneration = false;
        }

        public RectTransform RectTransform
        {
            get
            {
                return _impl.RectTransform;
            }
        }

        public IMgControlEvents Events
        {
            get
            {
                return _impl.Events;
            }
        }

        public new string Text
        {
            get
            {
                return text;
            }

            set
            {
                text = value;
            }
        }

        public TextAnchor Alignment
        {
            get
            {
                return alignment;
            }

            set
            {
                alignment = value;
            }
        }

        public int FontSize
        {
            get
            {
                return fontSize;
            }

            set
            {
                fontSize = value;
            }
        }

        public HorizontalWrapMode HorizontalOverflow
        {
            get
            {
                return horizontalOverflow;
            }

            set
            {
                horizontalOverflow = value;
            }
        }

        public VerticalWrapMode VerticalOverflow
        {
            get
            {
                return verticalOverflow;
            }

            set
            {
                verticalOverflow = value;
            }
        }

        public FontStyle FontStyle
        {
            get
            {
                return fontStyle;
            }

            set
            {
                fontStyle = value;
            }
        }

        public bool ResizeTextForBestFit
        {
            get
            {
                return resizeTextForBestFit;
            }

            set
            {
                resizeTextForBestFit = value;
            }
        }

        public int ResizeTextMinSize
        {
            get
            {
                return resizeTextMinSize;
            }

            set
            {
                resizeTextMinSize = value;
            }
        }

        public int ResizeTextMaxSize
        {
            get
            {
                return resizeTextMaxSize;
            }

            set
            {
                resizeTextMaxSize = value;
            }
        }

        public float PreferredHeight
        {
            get
            {
                return preferredHeight;
            }
        }

        public float PreferredWidth
        {
            get
            {
                return preferredWidth;
            }
        }

        public bool SupportsRichText
        {
            get
            {
                return supportRichText;
            }

            set
            {
                supportRichText = value;
            }
        }

        public Font Font
        {
            get
            {
                return font;
            }

            set
            {
                font = value;
            }
        }

        public bool AutoSetHeight
        {
            get
            {
                return _autoSetHeight;
            }

            set
            {
                _autoSetHeight = value;
            }
        }

        public bool AutoSetWidth
        {
            get
            {
                return _autoSetWidth;
            }

            set
            {
                _autoSetWidth = value;
            }
        }

        /// <summary>
        /// The older name of AutoSetWidth: the text sets its own width to its preferred width.
        /// </summary>
        public bool SetTransformWidth
        {
            get => AutoSetWidth;
            set => AutoSetWidth = value;
        }

        /// <summary>
        /// Alias for PreferredHeight.
        /// </summary>
        public float TextPreferredHeight => PreferredHeight;

        /// <summary>
        /// Whether the text catches pointer rays, as a raycast target.
        /// </summary>
        public bool UseRaycastEvent
        {
            get => raycastTarget;
            set => raycastTarget = value;
        }

        public IObservableRx<Unit> RectTransformDimensionsChanged
        {
            get
            {
                return _rectTransformDimensionsChanged;
            }
        }

        public Color Color
        {
            get
            {
                return color;
            }

            set
            {
                color = value;
            }
        }

        public Canvas Canvas
        {
            get
            {
                return canvas;
            }
        }

        public override string text
        {
            get
            {
                // Returns the displayed string, which may be truncated, not the raw string that
                // was assigned.
                return base.text;
            }

            set
            {
                // Clear resets the mode to None and the prefix and postfix to null. A plain
                // assignment therefore drops any ellipsis mode chosen through SetText.
                _ellipsisHandler.Clear();
                _ellipsisHandler.Text = value;
                UpdateText();
            }
        }

        public float GetPreferredHeightForText(String text, float? width = null)
        {
            if (width == null)
            {
                // Without an explicit width, the current rect width is used. The height passed to
                // the generator is 0, so the wrapped height is not limited.
                width = rectTransform.rect.width;
            }

            var settings = GetGenerationSettings(new Vector2(width.Value, 0.0f));
            // The generator measures in pixels, so dividing by pixelsPerUnit converts to rect
            // units. For example, 40 px at pixelsPerUnit 2 gives 20.
            return cachedTextGeneratorForLayout.GetPreferredHeight(text, settings) / pixelsPerUnit;
        }

        public float GetPreferredWidthForText(String text, float? height = null)
        {
            if (height == null)
            {
                // Height defaults to 0 and the width extent is 0, so this measures the text's
                // natural single-run width.
                height = 0.0f;
            }

            var settings = GetGenerationSettings(new Vector2(0.0f, height.Value));
            return cachedTextGeneratorForLayout.GetPreferredWidth(text, settings) / pixelsPerUnit;
        }

        public void SetText(string text, EllipsisMode ellipsisMode = EllipsisMode.None)
        {
            _ellipsisHandler.Text = text;
            // Empty prefix and postfix make RefillStringBuilder add only the ellipsis around the
            // text. Unlike the text setter, this keeps the requested mode.
            _ellipsisHandler.Prefix = String.Empty;
            _ellipsisHandler.Postfix = String.Empty;
            _ellipsisHandler.Mode = ellipsisMode;
            UpdateText();
        }

        public void SetTextWithEllipsis(string text)
        {
            _ellipsisHandler.Text = text;
            _ellipsisHandler.Prefix = String.Empty;
            _ellipsisHandler.Postfix = String.Empty;
            // Same as SetText with mode HorizontalEnd, which truncates at the end to fit the rect
            // width.
            _ellipsisHandler.Mode = EllipsisMode.HorizontalEnd;
            UpdateText();
        }

        protected override void OnEnable()
        {
            // Feeds the current display string back through the setter. This re-seeds the handler
            // with mode None before the first UpdateVisuals.
            text = base.text;
            base.OnEnable();
            UpdateVisuals(true);
            // Clearing and re-adding the driven axes means a change to AutoSetHeight or
            // AutoSetWidth takes effect on the next enable.
            _tracker.Clear();

            if (AutoSetHeight)
            {
                _tracker.Add(this, rectTransform, DrivenTransformProperties.SizeDeltaY);
            }

            if (AutoSetWidth)
            {
                _tracker.Add(this, rectTransform, DrivenTransformProperties.SizeDeltaX);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _impl.FlushDisposables();
        }

        protected override void OnDisable()
        {
            // Releases the driven sizeDelta axes so they can be edited again while disabled.
            _tracker.Clear();
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            // Notifies subscribers first, then re-fits the text to the new size.
            _rectTransformDimensionsChanged.OnNext(UniRx.Unit.Default);
            UpdateVisuals(true);
        }

        private void UpdateText()
        {
            // Recomputes truncation against the current rect before any auto-sizing.
            base.text = _ellipsisHandler.GetText();

            if (_autoSetHeight)
            {
                // PreferredHeight here reflects the string just assigned to base.text.
                rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, PreferredHeight);
            }

            if (_autoSetWidth)
            {
                rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, PreferredWidth);
            }
        }

        private void UpdateVisuals(bool makeDirty)
        {
            // Requesting dirty also marks the Graphic's layout, vertices and material dirty.
            if (makeDirty)
            {
                _isDirty = true;
                SetAllDirty();
            }

            // When the component is inactive, the flag stays set and no text is recomputed.
            if (!_isDirty || !IsActive())
            {
                return;
            }

            UpdateText();

            _isDirty = false;
        }

        string IMgElementBase.name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }

        GameObject IMgElementBase.gameObject
        {
            get
            {
                return gameObject;
            }
        }

        Transform IMgElementBase.transform
        {
            get
            {
                return transform;
            }
        }

        bool IMgElementBase.enabled
        {
            get
            {
                return enabled;
            }

            set
            {
                enabled = value;
            }
        }

        MgControlImpl IMgControlBase.Impl
        {
            get
            {
                return _impl;
            }
        }

        /// <summary>
        /// Turns the raw text, prefix, postfix and mode into the string to display. It measures
        /// candidates through its owner's preferred-size helpers and sets the owner's tooltip to
        /// the full text when it truncates.
        /// </summary>
        protected class TextEllipsisHandler
        {
            private static readonly String Ellipsis = "...";

            private readonly StringBuilder _stringBuilder = new StringBuilder();

            private readonly MgText _owner;

            public TextEllipsisHandler(MgText owner)
            {
                _owner = owner;
            }

            public String Text
            {
                get;
                set;
            }

            public String Prefix
            {
                get;
                set;
            }

            public String Postfix
            {
                get;
                set;
            }

            public EllipsisMode Mode
            {
                get;
                set;
            }

            public String GetText()
            {
                if (Mode == EllipsisMode.None)
                {
                    return Text;
                }

                return GetTextWithEllipsis();
            }

            private String GetTextWithEllipsis()
            {
                // The rect is the limit. Width is measured unwrapped, while height is measured
                // wrapped at the pixel-adjusted width.
                var rect = _owner.RectTransform.rect;
                var currentWidth = _owner.GetPreferredWidthForText(Text);
                var currentHeight = _owner.GetPreferredHeightForText(Text, _owner.GetPixelAdjustedRect().size.x);

                // Clears the tooltip on every ellipsis pass. It is set to the full text again only
                // when truncation happens.
                _owner.SetTooltip(String.Empty);

                // End truncation runs only for a positive rect width that the full text exceeds.
                // Otherwise it falls through to the vertical check.
                if (Mode == EllipsisMode.HorizontalEnd && rect.width > 0f && currentWidth > rect.width)
                {
                    // Counts the characters left. The loop stops at 1, so at most Length - 1
                    // characters are removed. For example, "Hello" shrinks no further than "H...".
                    var lastValidLength = Text.Length;
                    RefillStringBuilder();

                    while (currentWidth > rect.width && lastValidLength > 1)
                    {
                        lastValidLength--;

                        // Removes the last character of Text, which sits just before the ellipsis
                        // and postfix. For example, with an empty prefix and postfix, "Hello..."
                        // has length 8, so index 8 - 0 - 3 - 1 = 4 removes 'o' and leaves
                        // "Hell...".
                        _stringBuilder.Remove(_stringBuilder.Length - Postfix.Length - Ellipsis.Length - 1, 1);
                        // Re-measures the whole candidate, including prefix, ellipsis and postfix.
                        currentWidth = _owner.GetPreferredWidthForText(_stringBuilder.ToString());
                    }

                    _owner.SetTooltip(Text);
                    return _stringBuilder.ToString();
                }

                // Vertical truncation wraps the text at the current width and trims characters
                // until the wrapped height fits the rect height.
                if (Mode == EllipsisMode.HorizontalAndVertical
                    && rect.width > 0f && rect.height > 0f && currentHeight > rect.height)
                {
                    var lastValidLength = Text.Length;
                    RefillStringBuilder();

                    while (currentHeight > rect.height && lastValidLength > 1)
                    {
                        lastValidLength--;

                        _stringBuilder.Remove(_stringBuilder.Length - Postfix.Length - Ellipsis.Length - 1, 1);
                        currentHeight = _owner.GetPreferredHeightForText(
                            _stringBuilder.ToString(), _owner.GetPixelAdjustedRect().size.x);
                    }

                    _owner.SetTooltip(Text);
                    return _stringBuilder.ToString();
                }

                // Returned when the text fits or the mode matched neither branch. No ellipsis is
                // added and the tooltip stays empty.
                return Text;
            }

            private void RefillStringBuilder()
            {
                // Builds Prefix + Text + "..." + Postfix, so the trimming loops always cut from
                // the end of Text.
                _stringBuilder.Clear();
                _stringBuilder.Append(Prefix);
                _stringBuilder.Append(Text);
                _stringBuilder.Append(Ellipsis);
                _stringBuilder.Append(Postfix);
            }

            public void Clear()
            {
                // Resets everything to the plain-text state used by the text setter.
                Text = null;
                Prefix = null;
                Postfix = null;
                Mode = EllipsisMode.None;
            }
        }

        public string Tooltip
        {
            // Backed by the GetTooltip and SetTooltip extension methods. Any ellipsis pass
            // overwrites a tooltip set here.
            get { return this.GetTooltip(); }
            set { this.SetTooltip(value); }
        }
    }
}
