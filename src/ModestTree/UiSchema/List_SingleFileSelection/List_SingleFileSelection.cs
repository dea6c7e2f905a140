/*
 * Names the List_SingleFileSelection root and its SingleSelectRow, each keyed
 * List_SingleFileSelection@<GlobalId>.
 */
namespace ModestTree.UiSchema.List_SingleFileSelection
{
	public static class List_SingleFileSelection
	{
		public const string GlobalId = @"List_SingleFileSelection";
		public const string UiKey = @"List_SingleFileSelection@List_SingleFileSelection";
	}

	public static class SingleSelectRow
	{
		public const string GlobalId = @"SingleSelectRow";
		public const string UiKey = @"List_SingleFileSelection@SingleSelectRow";
		/// <summary>
		/// Unlike MultipleSelectRow, the icon and label names here carry img_ and txt_ prefixes.
		/// The row also declares both clrs_selectedcolors and clrs_unselectedcolors.
		/// </summary>
		public const string img_FileIcon = @"img_FileIcon";
		public const string img_FolderIcon = @"img_FolderIcon";
		public const string txt_Label = @"txt_Label";
		public const string clrs_selectedcolors = @"clrs_selectedcolors";
		public const string clrs_unselectedcolors = @"clrs_unselectedcolors";
	}
}
