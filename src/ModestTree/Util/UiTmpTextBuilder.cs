/*
 * Configures MgTmpText controls from UI object descriptions. InitProperties puts each text into a
 * baseline: no best fit, horizontal wrap, vertical overflow, middle-centre alignment, black, and
 * the smallest allowed font size. ApplyProperties then applies the declared text, localized text,
 * best fit, wrapping, colour, alignment and font size over that baseline. Font sizes are clamped
 * to the range in Settings, which is injected optionally and otherwise falls back to 5 to 80.
 * Alignment is formed by adding the vertical and horizontal enum values into a TextAnchor.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;
using ModestTree;
using ModestTree.Dalrelor;

namespace ModestTree.Util
{
    public class UiTmpTextBuilder : UiControlBuilderBase<MgTmpText>
    {
        /// <summary>
        /// Never null: the constructor replaces a missing injection with a default Settings.
        /// </summary>
        readonly Settings _settings;
        /// <summary>
        /// LocText values are passed through this before being shown.
        /// </summary>
        readonly ILocalizer _localizer;

        [Inject]
        public UiTmpTextBuilder(
            [InjectOptional] Settings settings,
            ILocalizer localizer)
        {
            _localizer = localizer;
            _settings = settings ?? new Settings();
        }

        public static class PropertyNames
        {
            public const string FontFamily = "FontFamily";
            public const string FontStyle = "FontStyle";
            public const string FontSize = "FontSize";
            public const string AutoSize = "AutoSize";
            public const string VTextAlign = "VTextAlign";
            public const string HWrap = "HWrap";
            public const string WrappingMode = "Wrapping";
            public const string LocText = "LocText";
            public const string Text = "Text";
            public const string Color = "Color";
            public const string Align = "Align";
        }

        /// <summary>
        /// Values 0 to 2 give the column within a TextAnchor row.
        /// </summary>
        public enum HorizontalAlignments
        {
            Left = 0,
            Center = 1,
            Right = 2,
        }

        /// <summary>
        /// Values step by 3, the first TextAnchor of each row, so adding a HorizontalAlignments
        /// value lands on the matching anchor.
        /// </summary>
        public enum VerticalAlignments
        {
            Upper = 0,
            Middle = 3,
            Lower = 6
        }

        /// <summary>
        /// Inclusive bounds that clamp FontSize in ApplyProperties; MinFontSize is also the initial
        /// size set in InitProperties.
        /// </summary>
        public class Settings
        {
            public int MinFontSize = 5;
            public int MaxFontSize = 80;
        }

        protected override void GetValidProperties(HashSet<string> properties)
        {
            base.GetValidProperties(properties);

            properties.Add(PropertyNames.AutoSize);
            properties.Add(PropertyNames.FontSize);
            properties.Add(PropertyNames.FontStyle);
            properties.Add(PropertyNames.FontFamily);
            properties.Add(PropertyNames.Text);
            properties.Add(PropertyNames.Color);
            properties.Add(PropertyNames.Align);
            properties.Add(PropertyNames.VTextAlign);
            properties.Add(PropertyNames.HWrap);
            properties.Add(PropertyNames.WrappingMode);
            properties.Add(PropertyNames.LocText);
        }

        protected override void InitProperties(
            MgTmpText text, UiObjectInfo item, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.InitProperties(text, item, rootKeyPair, objectRegistry);

            // ResizeTextMinSize and ResizeTextMaxSize are fixed at 10 and 300 here, separately
            // from the Settings bounds that clamp FontSize.
            text.ResizeTextForBestFit = false;
            text.ResizeTextMinSize = 10;
            text.ResizeTextMaxSize = 300;

            text.HorizontalOverflow = HorizontalWrapMode.Wrap;
            text.VerticalOverflow = VerticalWrapMode.Overflow;

            text.Alignment = TextAnchor.MiddleCenter;
            text.Color = Color.black;
            text.FontSize = _settings.MinFontSize;
        }

        protected override void ApplyProperties(
            MgTmpText text, UiObjectInfo item, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.ApplyProperties(text, item, rootKeyPair, objectRegistry);

            // Text and LocText both write text.Text. LocText is applied after Text, so when both
            // are declared the localized value is the one left.
            item.ApplyProperty(PropertyNames.Text, (string value) => { text.Text = value; });
            item.ApplyProperty(
                PropertyNames.LocText, (string value) => { text.Text = _localizer.Localize(value); });
            item.ApplyProperty(
                PropertyNames.AutoSize, (bool value) => { text.ResizeTextForBestFit = value; });

            // This must follow the AutoSize line because it reads the result: with best fit on the
            // default is Truncate, otherwise Overflow.
            var verticalOverflowDefault = text.ResizeTextForBestFit ? VerticalWrapMode.Truncate : VerticalWrapMode.Overflow;

            item.ApplyProperty(
                PropertyNames.HWrap, (HorizontalWrapMode value) => { text.HorizontalOverflow = value; });

            // Unlike HWrap, the vertical overflow is always written, either from Wrapping or from
            // the default above.
            text.VerticalOverflow = item.GetProperty(PropertyNames.WrappingMode, verticalOverflowDefault);
            item.ApplyProperty(PropertyNames.Color, (Color value) => { text.Color = value; });

            // Align and VTextAlign fall back to the middle-center default when not declared.
            var horizAlignment = item.GetProperty(PropertyNames.Align, HorizontalAlignments.Center);
            var vertAlignment = item.GetProperty(PropertyNames.VTextAlign, VerticalAlignments.Middle);
            // For example, Lower (6) plus Right (2) gives 8, which is TextAnchor.LowerRight. The
            // defaults Middle (3) plus Center (1) give 4, which is MiddleCenter.
            text.Alignment = GetTextAnchor(vertAlignment, horizAlignment);

            if (item.HasProperty(PropertyNames.FontSize))
            {
                // A declared size is clamped to Settings. With the defaults, 3 becomes 5 and 120
                // becomes 80, each with a warning. Without FontSize, the MinFontSize set in
                // InitProperties stays.
                int fontSize = item.GetProperty<int>(PropertyNames.FontSize);

                if (fontSize < _settings.MinFontSize)
                {
                    Log.Warn("Font size '{0}' is less than minimum allowed size '{1}'", fontSize, _settings.MinFontSize);
                    fontSize = _settings.MinFontSize;
                }

                if (fontSize > _settings.MaxFontSize)
                {
                    Log.Warn("Font size '{0}' is greater than the maximum allowed size '{1}'", fontSize, _settings.MaxFontSize);
                    fontSize = _settings.MaxFontSize;
                }

                text.FontSize = fontSize;
            }
        }

        private TextAnchor GetTextAnchor(VerticalAlignments vAlign, HorizontalAlignments hAlign)
        {
            // Vertical values are 0, 3 or 6 and horizontal values are 0 to 2, so each of the nine
            // sums is a distinct TextAnchor from 0 to 8.
            return (TextAnchor)((int)vAlign + (int)hAlign);
        }
    }
}
