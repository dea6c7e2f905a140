/*
 * References for a server selection screen with URL, API and port inputs, each having a panel and
 * a border image. It has an expand button and icon for the advanced fields, and a status image
 * with sprites for no-connection, insecure and secure states. Colors and color blocks cover the
 * default, focused and selected looks.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Frontend
{
    public class ServerSelectScreenView : UiView
    {
        [UiTagRoot]
        public MgControl Root;

        /// <summary>
        /// The tag spelling (Options) differs from the field name (Option) here and in the next
        /// field; the third tag is OptionsPanel.
        /// </summary>
        [UiTag("OptionsPosition1Panel")]
        public MgControl OptionPosition1Panel;
        [UiTag("OptionsPosition2Panel")]
        public MgControl OptionPosition2Panel;
        [UiTag("OptionsPanel")]
        public MgControl OptionPanel;

        public MgControl ServerUrlPanel;
        public MgControl ServerApiPanel;
        public MgControl ServerPortPanel;

        public MgInputField ServerUrlField;
        public MgImage ServerUrlBorder;
        public MgImage ServerStatusImage;

        public MgInputField ServerApiField;
        public MgImage ServerApiBorder;

        public MgInputField ServerPortField;
        public MgImage ServerPortBorder;

        /// <summary>
        /// The tags say Expand while the fields say Advanced.
        /// </summary>
        [UiTag("ExpandFieldButton")]
        public MgButton AdvancedFieldButton;
        [UiTag("ExpandFieldIcon")]
        public MgImage AdvancedFieldIcon;

        public MgButton ResetServerButton;
        public MgButton ContinueButton;
        public MgButton ProxyButton;

        public MgText Status;

        public MgImage Logo;

        public MgText VersionInfo;

        public Color DefaultBorderColor;
        public Color FocusedBorderColor;

        public Color DefaultIconColor;
        public Color SelectedIconColor;

        public Color StatusDefaultColor;
        public Color StatusErrorColor;

        /// <summary>
        /// Two MgColorBlock values found by tag, default and selected, held beside the plain Color
        /// pairs above.
        /// </summary>
        [UiTag("DefaultColors")]
        public MgColorBlock DefaultColorBlock;
        [UiTag("SelectedColors")]
        public MgColorBlock SelectedColorBlock;

        /// <summary>
        /// Tagged NoInternetSprite; the other three sprites are untagged.
        /// </summary>
        [UiTag("NoInternetSprite")]
        public Sprite NoConnectionSprite;
        public Sprite UnsecureConnectionSprite;
        public Sprite SecureConnectionSprite;
        public Sprite XplorerLogoSprite;

    }
}
