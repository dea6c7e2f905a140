/*
 * Builds MgText labels from UI object descriptions. InitProperties sets fixed defaults, and
 * ApplyProperties layers on text, wrapping, colour, size, font, style and alignment. The font size
 * is clamped to the Settings range, with a warning when it is out of range. The font family is
 * resolved by trying several Resources paths in turn and then a built-in resource. Alignment is
 * one TextAnchor combining row and column; the two ApplyAnchor overloads each replace one axis and
 * keep the other, so Align and VTextAlign can be given separately.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using Log = ModestTree.Log;

namespace ModestTree.Util
{
    public class UiTextBuilder : UiControlBuilderBase<MgText>
    {
        readonly ILocalizer _localizer;
        readonly Settings _settings;

        [Inject]
        public UiTextBuilder(
            [InjectOptional]
            Settings settings,
            ILocalizer localizer)
        {
            _localizer = localizer;
            // Settings are injected optionally; without a binding, the defaults of 5 and 80 apply.
            _settings = settings ?? new Settings();
        }

        public static class PropertyNames
        {
            public const string BestFit = "BestFit";
            public const string ExpandRectWidth = "ExpandRectWidth";
            public const string ExpandRectHeight = "ExpandRectHeight";
            public const string VTextAlign = "VTextAlign";
            public const string HWrap = "HWrap";
            public const string VWrap = "VWrap";
            public const string LocText = "LocText";
            public const string Text = "Text";
            public const string Color = "Color";
            public const string Align = "Align";
            public const string FontSize = "FontSize";
            public const string FontStyle = "FontStyle";
            public const string FontFamily = "FontFamily";
        }

        /// <summary>
        /// Values of the Align property; ApplyAnchor maps each one to the column of a TextAnchor.
        /// </summary>
        public enum HorizontalAlignments
        {
            Left,
            Right,
            Center,
        }

        /// <summary>
        /// Values of the VTextAlign property; ApplyAnchor maps each one to the row of a TextAnchor.
        /// </summary>
        public enum VerticalAlignments
        {
            Upper,
            Lower,
            Middle,
        }

        protected override void GetValidProperties(HashSet<string> properties)
        {
            base.GetValidProperties(properties);

            properties.Add(PropertyNames.BestFit);
            properties.Add(PropertyNames.Text);
            properties.Add(PropertyNames.FontSize);
            properties.Add(PropertyNames.FontStyle);
            properties.Add(PropertyNames.FontFamily);
            properties.Add(PropertyNames.Color);
            properties.Add(PropertyNames.Align);
            properties.Add(PropertyNames.VTextAlign);
            properties.Add(PropertyNames.HWrap);
            properties.Add(PropertyNames.VWrap);
            properties.Add(PropertyNames.LocText);
        }

        protected override void InitProperties(MgText text, UiObjectInfo item, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.InitProperties(text, item, rootKeyPair, objectRegistry);

            // Defaults set before any property is read: best fit off with a 10 to 300 range,
            // horizontal wrap, vertical truncate, upper-left alignment and black text.
            text.resizeTextForBestFit = false;
            text.resizeTextMinSize = 10;
            text.resizeTextMaxSize = 300;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.alignment = TextAnchor.UpperLeft;
            text.color = Color.black;
            // A label with no FontSize keeps MinFontSize, which is 5 by default.
            text.fontSize = _settings.MinFontSize;
        }

        protected override void ApplyProperties(MgText text, UiObjectInfo item, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.ApplyProperties(text, item, rootKeyPair, objectRegistry);

            // Text and LocText both write text.text. LocText is applied second, so when both are
            // given the localized string wins.
            item.ApplyProperty<string>(PropertyNames.Text, value => text.text = value);
            item.ApplyProperty<string>(PropertyNames.LocText, value => text.text = _localizer.Localize(value));

            item.ApplyProperty<bool>(PropertyNames.BestFit, value => text.resizeTextForBestFit = value);

            item.ApplyProperty<bool>(PropertyNames.ExpandRectWidth, value => text.AutoSetWidth = value);
            item.ApplyProperty<bool>(PropertyNames.ExpandRectHeight, value => text.AutoSetHeight = value);

            // BestFit has already been applied at this point. Best-fit labels default to Truncate
            // and others to Overflow.
            var defaultVerticalOverflow = text.resizeTextForBestFit ? VerticalWrapMode.Truncate : VerticalWrapMode.Overflow;

            item.ApplyProperty<HorizontalWrapMode>(PropertyNames.HWrap, value => text.horizontalOverflow = value);
            // This always assigns, so the Truncate set in InitProperties is replaced by VWrap or
            // by the default computed above.
            text.verticalOverflow = item.GetProperty<VerticalWrapMode>(PropertyNames.VWrap, defaultVerticalOverflow);

            item.ApplyProperty<Color>(PropertyNames.Color, value => text.color = value);

            // With the default settings, a FontSize of 3 warns and becomes 5, 120 warns and
            // becomes 80, and 12 is kept.
            if (item.HasProperty(PropertyNames.FontSize))
            {
                var size = item.GetProperty<int>(PropertyNames.FontSize);

                if (size < _settings.MinFontSize)
                {
                    Log.Warn("Font size '{0}' is less than minimum allowed size '{1}'", size, _settings.MinFontSize);
                    size = _settings.MinFontSize;
                }

                if (size > _settings.MaxFontSize)
                {
                    Log.Warn("Font size '{0}' is greater than the maximum allowed size '{1}'", size, _settings.MaxFontSize);
                    size = _settings.MaxFontSize;
                }

                text.fontSize = size;
            }

            if (item.HasProperty(PropertyNames.FontFamily))
            {
                // Lookup order for family F, style S and size N: "F/F", then "F/F-S" if a style is
                // given, then "F/F (N)", then the built-in "F.ttf". The first font found is used.
                var fontFamilyName = item.GetProperty<string>(PropertyNames.FontFamily);

                // Try to load the font without a style
                Font font = Resources.Load<Font>("{0}/{0}".Fmt(fontFamilyName));

                if (font == null && item.HasProperty(PropertyNames.FontStyle))
                {
                    // Try again with the style attached
                    var fontStyle = item.GetProperty<string>(PropertyNames.FontStyle);

                    font = Resources.Load<Font>("{0}/{0}-{1}".Fmt(fontFamilyName, fontStyle));
                }

                if (font == null)
                {
                    // Try again with size
                    font = Resources.Load<Font>("{0}/{0} ({1})".Fmt(fontFamilyName, text.fontSize));
                }

                if (font == null)
                {
                    // Try again trying to find a built-in font
                    font = Resources.GetBuiltinResource<Font>("{0}.ttf".Fmt(fontFamilyName));
                }

                if (font != null)
                {
                    text.font = font;
                }
                else
                {
                    // When no font is found, the label keeps whatever font it already had.
                    Log.Warn("Could not find font with name '{0}' of size {1} in resources while loading label '{2}', Use unity default font instead", fontFamilyName, text.fontSize, item.Name);
                }
            }

            // Only the exact strings "Bold", "Italic" and "Bold Italic" change fontStyle; any
            // other value leaves it as it was, though it was still used for the font path above.
            if (item.HasProperty(PropertyNames.FontStyle))
            {
                var style = item.GetProperty<string>(PropertyNames.FontStyle);

                if (style == "Bold")
                {
                    text.fontStyle = FontStyle.Bold;
                }
                else if (style == "Italic")
                {
                    text.fontStyle = FontStyle.Italic;
                }
                else if (style == "Bold Italic")
                {
                    text.fontStyle = FontStyle.BoldAndItalic;
                }
            }

            // Align is applied before VTextAlign, and each starts from the current anchor. From
            // the default UpperLeft, Align Center gives UpperCenter, and VTextAlign Lower then
            // gives LowerCenter.
            item.ApplyProperty<HorizontalAlignments>(PropertyNames.Align,
                value => text.alignment = ApplyAnchor(text, value));

            item.ApplyProperty<VerticalAlignments>(PropertyNames.VTextAlign, value => text.alignment = ApplyAnchor(text, value));
        }

        /// <summary>
        /// Keeps the row (upper, middle or lower) of the current anchor and sets the column; for
        /// example, MiddleLeft with Right gives MiddleRight. An anchor or enum value outside the
        /// cases listed throws.
        /// </summary>
        TextAnchor ApplyAnchor(MgText text, HorizontalAlignments hor)
        {
            switch (text.alignment)
            {
                case TextAnchor.UpperLeft:
                case TextAnchor.UpperCenter:
                case TextAnchor.UpperRight:
                    switch (hor)
                    {
                        case HorizontalAlignments.Left:
                            return TextAnchor.UpperLeft;
                        case HorizontalAlignments.Center:
                            return TextAnchor.UpperCenter;
                        case HorizontalAlignments.Right:
                            return TextAnchor.UpperRight;
                        default:
                            throw Assert.CreateException();
                    }
                case TextAnchor.MiddleLeft:
                case TextAnchor.MiddleCenter:
                case TextAnchor.MiddleRight:
                    switch (hor)
                    {
                        case HorizontalAlignments.Left:
                            return TextAnchor.MiddleLeft;
                        case HorizontalAlignments.Center:
                            return TextAnchor.MiddleCenter;
                        case HorizontalAlignments.Right:
                            return TextAnchor.MiddleRight;
                        default:
                            throw Assert.CreateException();
                    }
                case TextAnchor.LowerLeft:
                case TextAnchor.LowerCenter:
                case TextAnchor.LowerRight:
                    switch (hor)
                    {
                        case HorizontalAlignments.Left:
                            return TextAnchor.LowerLeft;
                        case HorizontalAlignments.Center:
                            return TextAnchor.LowerCenter;
                        case HorizontalAlignments.Right:
                            return TextAnchor.LowerRight;
                        default:
                            throw Assert.CreateException();
                    }
                default:
                    throw Assert.CreateException();
            }
        }

        /// <summary>
        /// Keeps the column of the current anchor and sets the row; for example, MiddleRight with
        /// Upper gives UpperRight. Values outside the cases listed throw.
        /// </summary>
        TextAnchor ApplyAnchor(MgText text, VerticalAlignments vert)
        {
            switch (text.alignment)
            {
                case TextAnchor.UpperLeft:
                case TextAnchor.MiddleLeft:
                case TextAnchor.LowerLeft:
                    switch (vert)
                    {
                        case VerticalAlignments.Upper:
                            return TextAnchor.UpperLeft;
                        case VerticalAlignments.Middle:
                            return TextAnchor.MiddleLeft;
                        case VerticalAlignments.Lower:
                            return TextAnchor.LowerLeft;
                        default:
                            throw Assert.CreateException();
                    }
                case TextAnchor.UpperCenter:
                case TextAnchor.MiddleCenter:
                case TextAnchor.LowerCenter:
                    switch (vert)
                    {
                        case VerticalAlignments.Upper:
                            return TextAnchor.UpperCenter;
                        case VerticalAlignments.Middle:
                            return TextAnchor.MiddleCenter;
                        case VerticalAlignments.Lower:
                            return TextAnchor.LowerCenter;
                        default:
                            throw Assert.CreateException();
                    }
                case TextAnchor.UpperRight:
                case TextAnchor.MiddleRight:
                case TextAnchor.LowerRight:
                    switch (vert)
                    {
                        case VerticalAlignments.Upper:
                            return TextAnchor.UpperRight;
                        case VerticalAlignments.Middle:
                            return TextAnchor.MiddleRight;
                        case VerticalAlignments.Lower:
                            return TextAnchor.LowerRight;
                        default:
                            throw Assert.CreateException();
                    }
                default:
                    throw Assert.CreateException();
            }
        }

        /// <summary>
        /// Bounds for clamping FontSize; MinFontSize is also the starting size of every label.
        /// </summary>
        public class Settings
        {
            public int MinFontSize = 5;
            public int MaxFontSize = 80;
        }
    }
}
