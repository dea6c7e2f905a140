/*
 * Provides name constants for the ModestRibbon schema: Ribbon_Root with its ribbon, file,
 * file-name, read-only and mini-button names, and Status_Bar with a single Error_Log name. Both
 * are keyed ModestRibbon@<GlobalId>.
 */
namespace ModestTree.UiSchema.ModestRibbon
{
	public static class Ribbon_Root
	{
		public const string GlobalId = @"Ribbon_Root";
		public const string UiKey = @"ModestRibbon@Ribbon_Root";
		public const string Ribbon = @"Ribbon";
		public const string FileButton = @"FileButton";
		public const string HideRibbon = @"HideRibbon";
		public const string CurrentFileName = @"CurrentFileName";
		public const string IsReadOnly = @"IsReadOnly";
		public const string pnl_MiniButtons = @"pnl_MiniButtons";
		/// <summary>
		/// togglebackground is all lower case, in its value as in its identifier.
		/// </summary>
		public const string togglebackground = @"togglebackground";
	}

	public static class Status_Bar
	{
		public const string GlobalId = @"Status_Bar";
		public const string UiKey = @"ModestRibbon@Status_Bar";
		public const string Error_Log = @"Error_Log";
	}
}
