/*
 * Holds the controls of a loading screen settings panel. It has background and logo images with
 * their clear buttons and panels, an accent color button, four hint toggles, and two matching
 * groups for a hint title and a hint content. Both groups have the same layout: a root panel, a
 * StringContent part with an input field and a toggle, and an IdContent part with an input field.
 * Every UiTag2 in a group starts with that group's private constant, so the group's root name is
 * set in one place.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class LoadingScreenSettingsView : UiView
    {
        /// <summary>
        /// These constants are used only as the first UiTag2 argument below. They must be const
        /// because attribute arguments have to be compile-time constants.
        /// </summary>
        private const string HintTitleRoot = "HintTitlePanel";
        private const string HintContentRoot = "HintContentPanel";

        public MgControl BackgroundPanel;
        public MgButton ClearBgButton;
        [UiTag("LoadingBgImage")]
        public MgImage BackgroundImage;
        public MgControl LogoPanel;
        public MgControl SelectLogoPanel;
        public MgControl SelectBackgroundPanel;
        public MgImage BackgroundLogoImage;
        public MgImage Background2Image;
        public MgButton ClearLogoButton;
        [UiTag("LoadingLogoImage")]
        public MgImage LogoImage;
        public MgButton AccentColorButton;

        public MgToggle HintToggle1;
        public MgToggle HintToggle2;
        public MgToggle HintToggle3;
        public MgToggle HintToggle4;

        /// <summary>
        /// A one-argument UiTag2 names only the group root. The two-argument and three-argument
        /// tags below add StringContent or IdContent and then the control name.
        /// </summary>
        [UiTag2(HintTitleRoot)]
        public MgControl HintTitlePanel;
        [UiTag2(HintTitleRoot, "StringContent")]
        public MgControl TitleTextFieldPanel;
        [UiTag2(HintTitleRoot, "StringContent", "InputField_Input")]
        public MgInputField TitleTextField;
        [UiTag2(HintTitleRoot, "StringContent", "Toggle")]
        public MgToggle TitleToggle;
        [UiTag2(HintTitleRoot, "IdContent")]
        public MgControl TitleIdFieldPanel;
        [UiTag2(HintTitleRoot, "IdContent", "InputField_Input")]
        public MgInputField TitleIdField;

        /// <summary>
        /// Mirrors the hint title group field for field, with HintContentRoot in place of
        /// HintTitleRoot.
        /// </summary>
        [UiTag2(HintContentRoot)]
        public MgControl HintContentPanel;
        [UiTag2(HintContentRoot, "StringContent")]
        public MgControl ContentTextFieldPanel;
        [UiTag2(HintContentRoot, "StringContent", "InputField_Input")]
        public MgInputField ContentTextField;
        [UiTag2(HintContentRoot, "StringContent", "Toggle")]
        public MgToggle ContentToggle;
        [UiTag2(HintContentRoot, "IdContent")]
        public MgControl ContentIdFieldPanel;
        [UiTag2(HintContentRoot, "IdContent", "InputField_Input")]
        public MgInputField ContentIdField;
    }
}
