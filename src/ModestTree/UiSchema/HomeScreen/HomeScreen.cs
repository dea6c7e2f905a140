/*
 * Names the HomeScreen root and its five child elements. The UiKey repeats HomeScreen on both
 * sides of @ because the class and the schema share that name.
 */
namespace ModestTree.UiSchema.HomeScreen
{
	public static class HomeScreen
	{
		public const string GlobalId = @"HomeScreen";
		public const string UiKey = @"HomeScreen@HomeScreen";
		public const string ProjectsButton = @"ProjectsButton";
		public const string InvitesButton = @"InvitesButton";
		public const string InvitesNumberPanel = @"InvitesNumberPanel";
		public const string InvitesNumber = @"InvitesNumber";
		public const string SettingsButton = @"SettingsButton";
	}
}
