/*
 * Names the UI template file, the selectable layouts and color themes along with their defaults,
 * and the string IDs used to find UI elements.
 */
using UnityEngine;


namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Constants for our UI layouts and themes. See <see cref="UiTemplateManager"> for usage.</see>
    /// </summary>
    public static class UiTemplateConstant
    {
        /// <summary>
        /// Name of the template asset, given without a file extension.
        /// </summary>
        public const string TemplateFileName = "Modest_Template_Panels";
        /// <summary>
        /// The defaults refer to entries of the Layouts and Themes arrays, so they are always among
        /// the listed choices.
        /// </summary>
        public const string DefaultLayout = Template_6;
        public const string DefaultTheme = Light_Theme;

        // Template layout names
        public const string Template_1 = "Template_1";
        public const string Template_6 = "Template_6";

        /// <summary>
        /// Layouts and Themes are static readonly arrays: the references are fixed, but their
        /// entries can still be changed at runtime.
        /// </summary>
        public static readonly string[] Layouts = new string[]
        {
            Template_1,
            Template_6
        };

        // Color theme names
        public const string Light_Theme = "LightTheme";
        public const string Dark_Theme = "DarkTheme";

        public static readonly string[] Themes = new string[]
        {
            Light_Theme,
            Dark_Theme
        };

        public static class Ui
        {
            // before we had path based UI selectors, but I realized it would be better to have an ID that we can 
            // consistently search for, even if the hierarchy changes

            //next slide button for guided mode
            public const string NextSlide = "NextSlide";
            public const string PrevSlide = "PrevSlide";
            public const string Description = "Description";

            /// <summary>
            /// Most values match their constant names; FreePlayPanel, SlideRowTitle, PartRowTitle
            /// and the three mode buttons use different strings.
            /// </summary>
            public const string Parts = "Parts";
            public const string PartFilter = "PartFilter";
            public const string Slides = "Slides";
            public const string Viewport = "Viewport";
            public const string ImageButton = "ImageButton";
            public const string VideoButton = "VideoButton";
            public const string QuestionButton = "QuestionButton";
            public const string ColorButton = "ColorButton";
            public const string MenuList = "MenuList";
            public const string MenuWindow = "MenuWindow";
            public const string SlideTitle = "SlideTitle";
            public const string SlideDescription = "SlideDescription";
            public const string PartList = "PartList";
            public const string SlideList = "SlideList";
            /// <summary>
            /// SlideRowTitle holds the same string as SlideTitle, so a search by either ID matches
            /// the same elements.
            /// </summary>
            public const string SlideRowTitle = "SlideTitle";
            public const string PartRowTitle = "PartTitle";
            public const string FreePlayPanel = "FreePlay";
            public const string FreePlayToggle = "FreePlayToggle";

            // Animation Id
            public const string AnimationMode = "AnimationModeButton";
            /// <summary>
            /// Mode button IDs carry a Button suffix in their values, so ExpandMode is found as
            /// ExpandModeButton.
            /// </summary>
            public const string ExpandMode = "ExpandModeButton";
            public const string FreeMode = "FreeModeButton";
            public const string AnimationPanel = "AnimationPanel";
            public const string AnimationDropdown = "AnimationDropdown";
            public const string AnimationPlayModeDropdown = "AnimationPlayModeDropdown";
            public const string AnimationPlaySpeedDropdown = "AnimationPlaySpeedDropdown";
            public const string AnimationTimeSlider = "AnimationTimeSlider";

            // ExpandMode Id
            public const string ExpandPanel = "ExpandPanel";
            /// <summary>
            /// The percent slider and method dropdown are the controls inside the expand panel.
            /// </summary>
            public const string ExpandPercentSlider = "ExpandPercentSlider";
            public const string ExpandMethodDropdown = "ExpandMethodDropdown";

            public const string XrayButton = "XrayButton";
            public const string SolidColorButton = "SolidColorButton";
            public const string RemoveEffectButton = "RemoveEffectButton";
            public const string VisibilityToggle = "VisibilityToggle";
            public const string HighlightToggle = "HighlightToggle";


        }
    }
}
