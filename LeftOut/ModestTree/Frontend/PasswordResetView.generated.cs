/*
 * Declares the tagged members of PasswordResetView that PopulateView assigns during Construct.
 * They include the root control, four colours for the email field's two looks, the status texts
 * and colours, the email field with its border and background images, both buttons, and the logo
 * whose sprite Construct may replace.
 */
#pragma warning disable 435

#pragma warning restore 435

namespace ModestTree.Frontend
{
    public partial class PasswordResetView
    {
        [ModestTree.Util.UiTagRoot]
        public ModestTree.Dalrelor.IMgControl Root { get; private set; }

        /// <summary>
        /// These four colours are values rather than controls. Construct and the focus handlers
        /// copy them onto EmailBorder and EmailBg, so changing them in the layout changes both
        /// looks.
        /// </summary>
        [ModestTree.Util.UiTag("DefaultBorderColor")]
        public UnityEngine.Color DefaultBorderColor { get; private set; }

        [ModestTree.Util.UiTag("FocusedBorderColor")]
        public UnityEngine.Color FocusedBorderColor { get; private set; }

        [ModestTree.Util.UiTag("DefaultBgColor")]
        public UnityEngine.Color DefaultBgColor { get; private set; }

        [ModestTree.Util.UiTag("FocusedBgColor")]
        public UnityEngine.Color FocusedBgColor { get; private set; }

        [ModestTree.Util.UiTag("Status")]
        public ModestTree.Dalrelor.IMgText Status { get; private set; }

        [ModestTree.Util.UiTag("StatusDefaultColor")]
        public UnityEngine.Color StatusDefaultColor { get; private set; }

        [ModestTree.Util.UiTag("StatusErrorColor")]
        public UnityEngine.Color StatusErrorColor { get; private set; }

        [ModestTree.Util.UiTag("EmailSentText")]
        public ModestTree.Dalrelor.IMgText EmailSentText { get; private set; }

        [ModestTree.Util.UiTag("EmailFieldPanel")]
        public ModestTree.Dalrelor.IMgControl EmailFieldPanel { get; private set; }

        [ModestTree.Util.UiTag("EmailField")]
        public ModestTree.Dalrelor.IMgInputField EmailField { get; private set; }

        [ModestTree.Util.UiTag("EmailBorder")]
        public ModestTree.Dalrelor.IMgImage EmailBorder { get; private set; }

        [ModestTree.Util.UiTag("EmailBg")]
        public ModestTree.Dalrelor.IMgImage EmailBg { get; private set; }

        [ModestTree.Util.UiTag("ResetPasswordButton")]
        public ModestTree.Dalrelor.IMgButton ResetPasswordButton { get; private set; }

        [ModestTree.Util.UiTag("ReturnButton")]
        public ModestTree.Dalrelor.IMgButton ReturnButton { get; private set; }

        /// <summary>
        /// Construct replaces this image's sprite only when a non-empty product logo key was
        /// injected.
        /// </summary>
        [ModestTree.Util.UiTag("Logo")]
        public ModestTree.Dalrelor.IMgImage Logo { get; private set; }
    }
}
