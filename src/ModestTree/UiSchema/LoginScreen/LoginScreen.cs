/*
 * Defines every LoginScreen name in a single static class keyed LoginScreen@LoginScreen. It covers
 * status colors and text, logos, username and password fields with background and focus variants,
 * remember-me and QR controls, and register, forgot-password and server-change controls. Every
 * value repeats its identifier.
 */
namespace ModestTree.UiSchema.LoginScreen
{
	public static class LoginScreen
	{
		public const string GlobalId = @"LoginScreen";
		public const string UiKey = @"LoginScreen@LoginScreen";
		public const string InputClickblocker = @"InputClickblocker";
		/// <summary>
		/// There are two status colors, default and error, plus a disabled-text color, and all
		/// three are separate from the Status name.
		/// </summary>
		public const string StatusDefaultColor = @"StatusDefaultColor";
		public const string StatusErrorColor = @"StatusErrorColor";
		public const string DisabledTextColor = @"DisabledTextColor";
		public const string Status = @"Status";
		/// <summary>
		/// There are five logo names: four product-specific ones and one plain Logo.
		/// </summary>
		public const string TechCompanionLogo = @"TechCompanionLogo";
		public const string XplorerLogo = @"XplorerLogo";
		public const string BarcLogo = @"BarcLogo";
		public const string EditorLogo = @"EditorLogo";
		public const string Logo = @"Logo";
		/// <summary>
		/// Username and Password each have a Background name and a BackgroundFocus name. Password
		/// also gets a show button with hide and show icons.
		/// </summary>
		public const string Username = @"Username";
		public const string UsernameBackgroundFocus = @"UsernameBackgroundFocus";
		public const string UsernameBackground = @"UsernameBackground";
		public const string Password = @"Password";
		public const string ShowPasswordButton = @"ShowPasswordButton";
		public const string PasswordHideIcon = @"PasswordHideIcon";
		public const string PasswordShowIcon = @"PasswordShowIcon";
		public const string PasswordBackgroundFocus = @"PasswordBackgroundFocus";
		public const string PasswordBackground = @"PasswordBackground";
		public const string LoginPanel = @"LoginPanel";
		public const string LoginButton = @"LoginButton";
		public const string RememberMeAndQrCodePanel = @"RememberMeAndQrCodePanel";
		public const string BackButton = @"BackButton";
		public const string RememberMeButton = @"RememberMeButton";
		public const string RememberMeCheck = @"RememberMeCheck";
		public const string RememberMeCheckmark = @"RememberMeCheckmark";
		public const string CheckBackground = @"CheckBackground";
		public const string ScanQrButton = @"ScanQrButton";
		public const string ScanQrCode = @"ScanQrCode";
		public const string QrCodeIcon = @"QrCodeIcon";
		/// <summary>
		/// ForgotPasswordSplit and ForgotPasswordSplit2 are distinct strings, so each needs its own
		/// constant.
		/// </summary>
		public const string RegisterAndForgotPasswordPanel = @"RegisterAndForgotPasswordPanel";
		public const string ForgotPasswordButton = @"ForgotPasswordButton";
		public const string ForgotPasswordSplit = @"ForgotPasswordSplit";
		public const string RegisterButton = @"RegisterButton";
		public const string ForgotPasswordSplit2 = @"ForgotPasswordSplit2";
		public const string ChangeServerButton = @"ChangeServerButton";
		public const string CurrentApiUrlImage = @"CurrentApiUrlImage";
		public const string CurrentApiUrlLabel = @"CurrentApiUrlLabel";
		public const string FmodLogo = @"FmodLogo";
	}
}
