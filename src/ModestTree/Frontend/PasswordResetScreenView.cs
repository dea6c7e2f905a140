/*
 * References for a password reset screen: one email field with border and background images, reset
 * and return buttons, and status and email-sent texts. It also holds colors for the field's
 * default and focused look and for normal and error status.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Frontend
{
    public class PasswordResetScreenView : UiView
    {
        [UiTagRoot]
        public MgControl Root;

        public MgImage Logo;

        public MgText Status;
        public MgText EmailSentText;

        public MgControl EmailFieldPanel;
        public MgInputField EmailField;
        public MgImage EmailBorder;
        public MgImage EmailBg;

        public MgButton ResetPasswordButton;
        public MgButton ReturnButton;

        public Sprite XplorerLogoSprite;

        /// <summary>
        /// Border and background colors come in default and focused pairs, matching EmailBorder and
        /// EmailBg.
        /// </summary>
        public Color DefaultBorderColor;
        public Color FocusedBorderColor;
        public Color DefaultBgColor;
        public Color FocusedBgColor;
        public Color StatusDefaultColor;
        public Color StatusErrorColor;
    }
}
