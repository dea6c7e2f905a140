/*
 * Collects the string names of the password reset screen: default, focused and status color
 * entries, logos, the email field parts and two buttons. Every value is identical to its
 * identifier. Because all of them are const, code compiled against them carries the text itself,
 * so a changed value reaches callers only when they are rebuilt.
 */
namespace ModestTree.UiSchema.PasswordResetScreen
{
    public static class PasswordResetScreen
    {
        public const string  GlobalId =  "PasswordResetScreen";
        public const string  UiKey =  "PasswordResetScreen@PasswordResetScreen";
        /// <summary>
        /// Border and background colors each come as a Default and Focused pair, and the status
        /// colors as a Default and Error pair.
        /// </summary>
        public const string  DefaultBorderColor =  "DefaultBorderColor";
        public const string  FocusedBorderColor =  "FocusedBorderColor";
        public const string  DefaultBgColor =  "DefaultBgColor";
        public const string  FocusedBgColor =  "FocusedBgColor";
        public const string  StatusDefaultColor =  "StatusDefaultColor";
        public const string  StatusErrorColor =  "StatusErrorColor";
        public const string  Status =  "Status";
        /// <summary>
        /// Four named logo entries come before the generic Logo entry, and this class gives no rule
        /// for choosing among them.
        /// </summary>
        public const string  TechCompanionLogo =  "TechCompanionLogo";
        public const string  XplorerLogo =  "XplorerLogo";
        public const string  BarcLogo =  "BarcLogo";
        public const string  EditorLogo =  "EditorLogo";
        public const string  Logo =  "Logo";
        public const string  EmailSentText =  "EmailSentText";
        public const string  EmailFieldPanel =  "EmailFieldPanel";
        public const string  EmailField =  "EmailField";
        public const string  EmailBorder =  "EmailBorder";
        public const string  EmailBg =  "EmailBg";
        public const string  ResetPasswordButton =  "ResetPasswordButton";
        public const string  ReturnButton =  "ReturnButton";

    }
}
