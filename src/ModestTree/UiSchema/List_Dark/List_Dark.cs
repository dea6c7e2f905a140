/*
 * Defines name constants for the List_Dark schema: the list root and two row variants, all keyed
 * List_Dark@<GlobalId>.
 */
namespace ModestTree.UiSchema.List_Dark
{
	public static class ListRow_Dark
	{
		public const string GlobalId = @"ListRow_Dark";
		public const string UiKey = @"List_Dark@ListRow_Dark";
		public const string txt_label = @"txt_label";
		public const string clrs_selectedcolors = @"clrs_selectedcolors";
	}

	/// <summary>
	/// This class carries the same txt_label and clrs_selectedcolors strings as ListRow_Dark, plus
	/// two names that start with kebab_.
	/// </summary>
	public static class ListRow_Dark_Kebab
	{
		public const string GlobalId = @"ListRow_Dark_Kebab";
		public const string UiKey = @"List_Dark@ListRow_Dark_Kebab";
		public const string kebab_Text = @"kebab_Text";
		public const string kebab_Background = @"kebab_Background";
		public const string txt_label = @"txt_label";
		public const string clrs_selectedcolors = @"clrs_selectedcolors";
	}

	public static class List_Dark
	{
		public const string GlobalId = @"List_Dark";
		public const string UiKey = @"List_Dark@List_Dark";
	}
}
