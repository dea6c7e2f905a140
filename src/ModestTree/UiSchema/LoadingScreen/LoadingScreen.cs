/*
 * Holds the LoadingScreen names: a logo panel, five img_ names and a loading text. The UiKey is
 * LoadingScreen@LoadingScreen.
 */
namespace ModestTree.UiSchema.LoadingScreen
{
	public static class LoadingScreen
	{
		public const string GlobalId = @"LoadingScreen";
		public const string UiKey = @"LoadingScreen@LoadingScreen";
		public const string pnl_ProductLogo = @"pnl_ProductLogo";
		public const string img_Xplorer = @"img_Xplorer";
		public const string img_Barc = @"img_Barc";
		public const string img_Designer = @"img_Designer";
		public const string img_TechCompanion = @"img_TechCompanion";
		public const string img_Editor = @"img_Editor";
		public const string txt_loading = @"txt_loading";
	}
}
