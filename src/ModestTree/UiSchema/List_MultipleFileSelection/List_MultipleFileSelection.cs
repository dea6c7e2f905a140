/*
 * Names the List_MultipleFileSelection root and its MultipleSelectRow, both keyed with the schema
 * name and @.
 */
namespace ModestTree.UiSchema.List_MultipleFileSelection
{
	public static class List_MultipleFileSelection
	{
		public const string GlobalId = @"List_MultipleFileSelection";
		public const string UiKey = @"List_MultipleFileSelection@List_MultipleFileSelection";
	}

	public static class MultipleSelectRow
	{
		public const string GlobalId = @"MultipleSelectRow";
		public const string UiKey = @"List_MultipleFileSelection@MultipleSelectRow";
		/// <summary>
		/// Select and Unselected form a pair, as do FileIcon and FolderIcon. None of the five row
		/// names carries a prefix.
		/// </summary>
		public const string Select = @"Select";
		public const string Unselected = @"Unselected";
		public const string FileIcon = @"FileIcon";
		public const string FolderIcon = @"FolderIcon";
		public const string Label = @"Label";
	}
}
