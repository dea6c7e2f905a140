/*
 * Names the parts of two MobileJoystick variants, 1D and 2D, keyed MobileJoystick@<GlobalId>. Both
 * variants declare Bounds.
 */
namespace ModestTree.UiSchema.MobileJoystick
{
	public static class MobileJoystick1D
	{
		public const string GlobalId = @"MobileJoystick1D";
		public const string UiKey = @"MobileJoystick@MobileJoystick1D";
		public const string Bounds = @"Bounds";
		/// <summary>
		/// The 1D variant has an Active and a Neutral version of both circle and background, four
		/// names in all. The 2D variant instead has Collapsed and Expanded backgrounds and a Stick.
		/// </summary>
		public const string ActiveCircle = @"ActiveCircle";
		public const string NeutralCircle = @"NeutralCircle";
		public const string ActiveBackground = @"ActiveBackground";
		public const string NeutralBackground = @"NeutralBackground";
	}

	public static class MobileJoystick2D
	{
		public const string GlobalId = @"MobileJoystick2D";
		public const string UiKey = @"MobileJoystick@MobileJoystick2D";
		public const string Bounds = @"Bounds";
		public const string CollapsedBackground = @"CollapsedBackground";
		public const string ExpandedBackground = @"ExpandedBackground";
		public const string Stick = @"Stick";
	}
}
